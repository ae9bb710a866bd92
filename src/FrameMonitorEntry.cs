/*
 * One captured frame as FrameMonitorDecoder decodes it: the copied bytes, the decoded field rows,
 * the summaries and the Modbus/MC context that pairs a reply with its request. Number is given by
 * the monitor in arrival order; DirectionText follows Direction.
 */
namespace Communications_tool;

public sealed class FrameMonitorEntry
{
    public int Number { get; set; }
    public DateTime Timestamp { get; set; }
    public string Protocol { get; set; } = "";
    public FrameDirection Direction { get; set; }
    public string DirectionText => Direction == FrameDirection.Transmit ? "송신" : "수신";
    public string Transport { get; set; } = "";
    public byte[] Data { get; set; } = [];
    public List<FrameMonitorField> Fields { get; } = new();
    public string Summary { get; set; } = "";
    public string DataSummary { get; set; } = "";
    public string Status { get; set; } = "정상";
    public string? Error { get; set; }

    public ushort? ModbusTransaction { get; set; }
    public byte? ModbusFunction { get; set; }
    public ushort? ModbusStartAddress { get; set; }
    public ushort? ModbusQuantity { get; set; }
    public List<ushort> ModbusValues { get; } = new();

    public ushort? McCommand { get; set; }
    public uint? McHeadDevice { get; set; }
    public ushort? McPoints { get; set; }
    public ushort? McEndCode { get; set; }
    public List<ushort> McWords { get; } = new();
}

/// <summary>One decoded field of a frame; Offset is into the whole frame.</summary>
public sealed class FrameMonitorField
{
    public string Name { get; set; } = "";
    public int Offset { get; set; }
    public int Length { get; set; }
    public string RawValue { get; set; } = "";
    public string Value { get; set; } = "";
    public string Meaning { get; set; } = "";
    public string Category { get; set; } = "";
}
