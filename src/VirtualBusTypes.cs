/*
 * Small data types of the Virtual Bus tab: a remote I/O mapping entry from the OLP hello, an
 * input-address choice for the label picker, and the robot and model names a hello carries.
 */
using System.Text.Json;

namespace Communications_tool;

internal sealed class VirtualBusRemoteIoMapping
{
    public int IoType { get; set; }
    public int FuncId { get; set; }
    public int MemAddr { get; set; }
    public int Length { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Command { get; set; } = "";
    public bool Mapped { get; set; }
}

internal sealed class VirtualBusAddressChoice
{
    public VirtualBusAddressChoice(string label, string address)
    {
        Label = label ?? "";
        Address = address ?? "";
    }

    public string Label { get; }
    public string Address { get; }

    public override string ToString() => $"{Label} ({Address})";
}

internal sealed class VirtualBusIoDescriptor
{
    public string RobotName { get; private set; } = "";
    public string ModelName { get; private set; } = "";

    /// <summary>
    /// Runs in an async void handler, so a missing or non-string name gives "" instead of throwing.
    /// </summary>
    public static VirtualBusIoDescriptor FromHello(JsonElement hello)
    {
        return new VirtualBusIoDescriptor
        {
            RobotName = ReadString(hello, "robotName"),
            ModelName = ReadString(hello, "modelName")
        };
    }

    private static string ReadString(JsonElement hello, string name)
    {
        return hello.ValueKind == JsonValueKind.Object &&
               hello.TryGetProperty(name, out JsonElement value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }
}
