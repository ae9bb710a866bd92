/*
 * Issue 2 tests of the frame monitor's classes through their own code: a frame of each protocol
 * decoded (replies with their request's context), the frame guides, the byte map and the detail
 * table, then the error paths of malformed frames and of hex input.
 */
using System.Text;

namespace Communications_tool.Tests;

/// <summary>
/// Turns hex or JSON text into bytes and decodes them with FrameMonitorDecoder as one protocol and
/// direction, then checks the entry's summary, data summary, status, fields and word-data offset. A
/// reply is decoded on its own and then handed its request through AttachModbusResponseContext or
/// AttachMcResponseContext, which is where its address labels come from. The same decoded entries
/// feed the byte map control and the detail form, which run under Ui.Run. FrameFormatGuideCatalog,
/// malformed frames and ParseHex are checked directly.
/// </summary>
public class DecoderTests
{
    /// <summary>
    /// Text that starts with "{" is sent as UTF-8 JSON. Anything else goes through ParseHex, so a
    /// bad hex string throws here, before Decode is reached.
    /// </summary>
    private static byte[] Bytes(string frame)
        => frame.StartsWith("{") ? Encoding.UTF8.GetBytes(frame) : FrameMonitorDecoder.ParseHex(frame);

    /// <summary>
    /// The transport text is passed through to the entry. The socket tests pass "TCP 수신" and expect
    /// it at the start of the summary.
    /// </summary>
    private static FrameMonitorEntry Decode(string protocol, FrameDirection direction, string frame, string transport = "TCP")
        => FrameMonitorDecoder.Decode(protocol, direction, Bytes(frame), transport);

    /// <summary>
    /// An MC 3E binary batch write: command bytes 01 14 (0x1401), start device 64 00 00 with code
    /// A8 (D100), 02 00 points, then the values 0A 00 and 14 00, giving D100=10 and D101=20.
    /// </summary>
    private const string McWriteRequest = "50 00 00 FF FF 03 00 10 00 10 00 01 14 00 00 64 00 00 A8 02 00 0A 00 14 00";

    /// <summary>
    /// Worked cases: FC 03 from 0x002D reads addresses 45~46, and the reply bytes 00 64 and 00 C8
    /// are 100 and 200. The coil byte 05 (binary 101) reads LSB first as ON, OFF, ON. FC 0x10
    /// writes from 0x87F0, which is 34800. In the last row the reply's transaction 9 differs from
    /// the request's 1, so its values keep the index labels R0 and R1.
    /// </summary>
    [Theory]
    // Read registers, read bits, write registers, and a reply of another transaction left alone.
    [InlineData("00 01 00 00 00 06 01 03 00 2D 00 02", "00 01 00 00 00 07 01 03 04 00 64 00 C8",
        "레지스터 주소 45~46 (2점)", "주소45=100, 주소46=200")]
    [InlineData("00 02 00 00 00 06 01 02 00 00 00 03", "00 02 00 00 00 04 01 02 01 05",
        "코일 주소 0~2 (3점)", "주소0=ON, 주소1=OFF, 주소2=ON")]
    [InlineData("00 03 00 00 00 0B 01 10 87 F0 00 02 04 00 0A 00 14", "00 03 00 00 00 06 01 10 87 F0 00 02",
        "쓰기 주소 34800~34801 (2점) · 주소34800=10, 주소34801=20", "쓰기 확인: 레지스터 주소 34800~34801 (2점)")]
    [InlineData("00 01 00 00 00 06 01 03 00 2D 00 02", "00 09 00 00 00 07 01 03 04 00 64 00 C8",
        "레지스터 주소 45~46 (2점)", "R0=100, R1=200")]
    public void ModbusReplyGetsItsRequestsContext(string request, string reply, string requestData, string replyData)
    {
        var sent = Decode("Modbus TCP", FrameDirection.Transmit, request);
        var received = Decode("Modbus TCP", FrameDirection.Receive, reply);
        // The reply comes first and the request second; the reply takes its address labels from
        // the request's function and start address.
        FrameMonitorDecoder.AttachModbusResponseContext(received, sent);

        Assert.Equal(requestData, sent.DataSummary);
        Assert.Equal(replyData, received.DataSummary);
        Assert.Equal("정상", received.Status);
    }

    /// <summary>
    /// For the first frame, the 0x00B1 item's data starts after 14 bytes of item headers, 4 bytes
    /// of B1 type and length, 2 bytes of sequence count and 4 bytes of Run/Idle header, which gives
    /// 24. The received frame has no Run/Idle header, so it gives 20. Command 0x0065 with a 4-byte
    /// body has no word data, so its offset is null.
    /// </summary>
    [Theory]
    // EtherNet/IP: sent I/O has a Run/Idle header before its data, received I/O is Modeless and
    // starts at 20, and a TCP encapsulation frame has its body after 24 bytes.
    [InlineData(FrameDirection.Transmit, "02 00 02 80 08 00 01 00 00 00 05 00 00 00 B1 00 0A 00 07 00 01 00 00 00 0A 00 14 00",
        "UDP Class 1 I/O · Assembly 100 PC→Robot", "출력 데이터: Word1=10, Word2=20", 24)]
    [InlineData(FrameDirection.Receive, "02 00 02 80 08 00 02 00 00 00 05 00 00 00 B1 00 06 00 07 00 0A 00 14 00",
        "UDP Class 1 I/O · Assembly 101 Robot→PC", "입력 데이터: Word1=10, Word2=20", 20)]
    [InlineData(FrameDirection.Transmit, "65 00 04 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 01 00 00 00",
        "TCP · RegisterSession", "본문: B0=1, B1=0, B2=0, B3=0", null)]
    public void EtherNetIpFramesDecode(FrameDirection direction, string frame, string summary, string dataSummary, int? dataOffset)
    {
        var entry = Decode("EtherNet/IP", direction, frame);

        Assert.Equal(summary, entry.Summary);
        Assert.Equal(dataSummary, entry.DataSummary);
        // GetWordDataField can return null, so the offset is compared through ?. to match the null
        // case.
        Assert.Equal(dataOffset, FrameMonitorDecoder.GetWordDataField(entry)?.Offset);
        Assert.Equal("정상", entry.Status);
    }

    /// <summary>
    /// In the read reply, the end code 00 00 is followed by 64 00 65 00, which is 100 and 101. The
    /// write reply carries only its end code, so its data summary is built from the request's write
    /// values.
    /// </summary>
    [Theory]
    // The robot's MC requests arrive received; the PC's replies are transmitted.
    [InlineData("50 00 00 FF FF 03 00 0C 00 10 00 01 04 00 00 64 00 00 A8 02 00", "D0 00 00 FF FF 03 00 06 00 00 00 64 00 65 00",
        "요청 · 일괄 읽기 · D100~D101 · 2점", "응답 · 일괄 읽기 · D100~D101 · 종료 코드 0x0000", "D100=100, D101=101")]
    [InlineData(McWriteRequest, "D0 00 00 FF FF 03 00 02 00 00 00",
        "요청 · 일괄 쓰기 · D100~D101 · 2점", "응답 · 일괄 쓰기 · D100~D101 · 종료 코드 0x0000", "쓰기 확인: D100=10, D101=20")]
    public void McReplyGetsItsRequestsContext(string request, string reply, string requestSummary, string replySummary, string replyData)
    {
        // The robot is the MC client, so its request is decoded as Receive and the PC's reply as
        // Transmit.
        var received = Decode("MC", FrameDirection.Receive, request);
        var sent = Decode("MC", FrameDirection.Transmit, reply);
        FrameMonitorDecoder.AttachMcResponseContext(sent, received);

        Assert.Equal(requestSummary, received.Summary);
        Assert.Equal(replySummary, sent.Summary);
        Assert.Equal(replyData, sent.DataSummary);
        // Two words are expected even for the write reply, which holds no data bytes; the count
        // follows the two points of the request.
        Assert.Equal(2, sent.McWords.Count);
    }

    /// <summary>
    /// Command bytes 01 10 (0x1001) make the summary name the remote RUN command.
    /// </summary>
    [Fact]
    public void McRemoteRunIsNamedByItsCommand() => Assert.StartsWith("요청 · 원격 RUN ·",
        Decode("MC", FrameDirection.Receive, "50 00 00 FF FF 03 00 0C 00 10 00 01 10 00 00 00 00 00 00 00 00").Summary);

    [Fact]
    public void VirtualBusJsonListsItsProperties()
    {
        // The JSON text sits between raw-string quotes, and the "WebSocket JSON" transport becomes
        // "WebSocket" in the summary.
        var entry = Decode("Virtual Bus", FrameDirection.Receive, """{"type":"outputSnapshot","words":[10,0],"mappedValues":{"OutW[32]":10}}""", "WebSocket JSON");

        Assert.Equal("WebSocket · outputSnapshot", entry.Summary);
        // The words array is shown as compact JSON text.
        Assert.Equal("[10,0]", entry.Fields.Single(f => f.Name == "워드 데이터").Value);
        Assert.Contains(entry.Fields, f => f.Name == "매핑 값");
        Assert.Equal("정상", entry.Status);
    }

    /// <summary>
    /// Printable bytes are summarised as text, other bytes as hex. The Serial row's summary gives
    /// its byte count instead, and every row has a single field holding the bytes.
    /// </summary>
    [Theory]
    [InlineData("TCP/IP Socket", "48 45 4C 4C 4F", "TCP 수신 · HELLO", "Text: HELLO", "HELLO")]
    [InlineData("TCP/IP Socket", "64 00 00 00", "TCP 수신 · 64 00 00 00", "Data: B0=100, B1=0, B2=0, B3=0", "64 00 00 00")]
    [InlineData("Serial", "01 02", "TCP 수신 · 2바이트", "Data: B0=1, B1=2", "01 02")]
    public void SocketAndRawFramesShowTheirBytes(string protocol, string frame, string summary, string dataSummary, string value)
    {
        var entry = Decode(protocol, FrameDirection.Receive, frame, "TCP 수신");

        Assert.Equal(summary, entry.Summary);
        Assert.Equal(dataSummary, entry.DataSummary);
        Assert.Equal(value, entry.Fields.Single().Value);
    }

    /// <summary>
    /// A blank protocol name falls back to a single raw-data section titled 원본 데이터.
    /// </summary>
    [Theory]
    [InlineData("Modbus TCP", "Modbus TCP", "프레임 개요", 3)]
    [InlineData("EtherNet/IP", "EtherNet/IP", "TCP Encapsulation", 3)]
    [InlineData("MC", "MC", "프레임 공통 헤더", 3)]
    [InlineData("Virtual Bus", "Virtual Bus", "메시지 공통 구조", 3)]
    [InlineData("TCP/IP Socket", "TCP/IP Socket", "프레임 개요", 3)]
    [InlineData(" ", "프로토콜 미선택", "원본 데이터", 1)]
    public void EachProtocolHasItsGuide(string protocol, string title, string firstSection, int sections)
    {
        var guide = FrameFormatGuideCatalog.Get(protocol);

        Assert.Equal(title, guide.Protocol);
        Assert.Equal(firstSection, guide.Sections[0].Title);
        Assert.Equal(sections, guide.Sections.Count);
        // Every section of every guide must list at least one field.
        Assert.All(guide.Sections, section => Assert.NotEmpty(section.Fields));
    }

    [Fact]
    public void ByteMapGroupsTheDataFieldIntoWords() => Ui.Run(() =>
    {
        // A batch write of 8 points: 21 header bytes and 16 data bytes, 29 cells as words (2 rows
        // of 16) and 37 as bytes (3 rows).
        var entry = Decode("MC", FrameDirection.Receive,
            "50 00 00 FF FF 03 00 1C 00 10 00 01 14 00 00 64 00 00 A8 08 00 01 00 02 00 03 00 04 00 05 00 06 00 07 00 08 00");
        // The 800-pixel width is what lets a row hold 16 cells.
        using var map = new FrameByteMapControl { Size = new Size(800, 200) };
        map.SetEntry(entry);
        // Words: 21 header cells plus 8 data words make 29 cells, 2 rows, so the height is 2×42+16
        // = 100.
        Assert.Equal(2 * 42 + 16, map.AutoScrollMinSize.Height);

        map.DisplayWords = false;
        // Bytes: 37 cells make 3 rows, so the height is 3×42+16 = 142.
        Assert.Equal(3 * 42 + 16, map.AutoScrollMinSize.Height);
        using var bitmap = new Bitmap(800, 200);
        // Only checks that painting with the byte layout does not throw.
        map.DrawToBitmap(bitmap, new Rectangle(0, 0, 800, 200));
    });

    [Fact]
    public void DetailTableListsMcWordsAndModbusData() => Ui.Run(() =>
    {
        // A received 0x1401 is the robot's write request: its words are write values, read from 21.
        var request = Decode("MC", FrameDirection.Receive, McWriteRequest);
        // The form's title shows this number, as "#7".
        request.Number = 7;
        using (var form = new FrameDataDetailForm(request))
        {
            var rows = Ui.Field<DataGridView>(form, "detailGrid").Rows.Cast<DataGridViewRow>().ToList();
            Assert.Equal("핵심 데이터 상세 - #7", form.Text);
            Assert.Equal(new[] { "D100", "D101" }, rows.Select(r => (string)r.Cells[1].Value));
            // Column 4 holds the raw bytes in frame order: MC is little-endian, so 10 shows as 0A
            // 00.
            Assert.Equal(new[] { "0A 00", "14 00" }, rows.Select(r => (string)r.Cells[4].Value));
            Assert.All(rows, r => Assert.Equal("쓰기 값", r.Cells[5].Value));
        }

        var modbusRequest = Decode("Modbus TCP", FrameDirection.Transmit, "00 01 00 00 00 06 01 03 00 2D 00 02");
        var reply = Decode("Modbus TCP", FrameDirection.Receive, "00 01 00 00 00 07 01 03 04 00 64 00 C8");
        FrameMonitorDecoder.AttachModbusResponseContext(reply, modbusRequest);
        using (var form = new FrameDataDetailForm(reply))
        {
            var rows = Ui.Field<DataGridView>(form, "detailGrid").Rows.Cast<DataGridViewRow>().ToList();
            Assert.Equal(new[] { "주소45", "주소46" }, rows.Select(r => (string)r.Cells[1].Value));
            // Modbus registers are big-endian, so 100 shows as 00 64.
            Assert.Equal(new[] { "00 64", "00 C8" }, rows.Select(r => (string)r.Cells[4].Value));
        }
    });

    /// <summary>
    /// Worked cases: FC 0x83 is FC 03 with the high bit set, which marks an exception reply. The MC
    /// end-code bytes 59 C0 read little-endian as 0xC059.
    /// </summary>
    [Theory]
    [InlineData("Modbus TCP", FrameDirection.Receive, "00 01 00", "MBAP 헤더가 완전하지 않습니다")]
    [InlineData("Modbus TCP", FrameDirection.Transmit, "00 01 00 00 00 06 01 03 00 2D", "프레임 길이가 부족합니다")]
    [InlineData("Modbus TCP", FrameDirection.Receive, "00 01 00 00 00 03 01 83 02", "Modbus 예외 응답")]
    [InlineData("EtherNet/IP", FrameDirection.Receive, "02 00 02 80", "I/O 헤더가 완전하지 않습니다")]
    [InlineData("MC", FrameDirection.Receive, "50 00 00", "MC 3E 바이너리 헤더가 완전하지 않습니다")]
    [InlineData("MC", FrameDirection.Receive, "50 00 00 FF FF 03 00 0C 00 10 00 01 04", "명령 또는 디바이스 정보가 부족합니다")]
    [InlineData("MC", FrameDirection.Transmit, "D0 00 00 FF FF 03 00 02 00 59 C0", "MC 종료 코드 오류: 0xC059")]
    [InlineData("Virtual Bus", FrameDirection.Receive, "{not json", "Virtual Bus JSON 해석 오류")]
    [InlineData("Virtual Bus", FrameDirection.Receive, """{"words":[1]}""", "type이 없습니다")]
    public void MalformedFrameStillGivesAnEntryWithItsError(string protocol, FrameDirection direction, string frame, string error)
    {
        var entry = Decode(protocol, direction, frame);

        Assert.Equal("오류", entry.Status);
        Assert.Contains(error, entry.Error);
        // A frame that fails to decode must still give fields and a summary, so the grid row and
        // field table are never empty.
        Assert.NotEmpty(entry.Fields);
        Assert.False(string.IsNullOrWhiteSpace(entry.Summary));
    }

    [Fact]
    public void ParseHexReadsSeparatorsAndRefusesOddOrBadDigits()
    {
        // Hyphens, commas and spaces all separate bytes, and lowercase digits are accepted.
        Assert.Equal(new byte[] { 0x01, 0x0A, 0x0B }, FrameMonitorDecoder.ParseHex("01-0A, 0b"));
        // "ABC" is refused because it has an odd digit count, and "ZZ" because it holds non-hex
        // digits.
        Assert.Throws<FormatException>(() => FrameMonitorDecoder.ParseHex("ABC"));
        Assert.Throws<FormatException>(() => FrameMonitorDecoder.ParseHex("ZZ"));
    }
}
