/*
 * Turns one captured frame into a FrameMonitorEntry. Decode copies the bytes and dispatches on the
 * exact protocol name to a per-protocol decoder, and the entry always ends with at least one field
 * and a summary, even when decoding throws. Each decoder walks fixed offsets, adds
 * FrameMonitorField rows through AddField or AddFieldIfAvailable, records problems through
 * SetError, and fills DataSummary, Summary and the Modbus/MC context properties.
 * AttachModbusResponseContext and AttachMcResponseContext later copy those context properties from
 * a decoded request into its decoded reply, so both frames must have gone through Decode first.
 * Every method is static and no state is kept between calls.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace Communications_tool;

/// <summary>
/// 프레임 모니터에 원본 바이트와 필드별 의미를 표시하기 위한 프로토콜 디코더입니다.
/// 원본 HEX는 보존하고, 프로토콜 필드는 읽기 전용으로 추가합니다.
/// </summary>
internal static class FrameMonitorDecoder
{
    /// <summary>
    /// Exceptions from the protocol decoders are caught and become an error note on the returned
    /// entry, so a malformed frame still yields a displayable entry.
    /// </summary>
    public static FrameMonitorEntry Decode(
        string protocol,
        FrameDirection direction,
        byte[] data,
        string transport,
        DateTime? timestamp = null)
    {
        // Data is copied with ToArray, so later changes to the caller's buffer do not alter the
        // stored frame; null data becomes an empty array and a missing timestamp falls back to
        // local DateTime.Now at decode time.
        var entry = new FrameMonitorEntry
        {
            Protocol = protocol,
            Direction = direction,
            Data = data?.ToArray() ?? [],
            Transport = transport ?? string.Empty,
            Timestamp = timestamp ?? DateTime.Now
        };

        try
        {
            // Matching is exact and case-sensitive; any name not listed, including a null
            // protocol, goes to the raw decoder.
            switch (protocol)
            {
                case "Modbus TCP":
                    DecodeModbus(entry);
                    break;

                case "EtherNet/IP":
                    DecodeEtherNetIp(entry);
                    break;

                case "MC":
                    DecodeMc(entry);
                    break;

                case "Virtual Bus":
                    DecodeVirtualBus(entry);
                    break;

                case "TCP/IP Socket":
                    DecodeSocket(entry);
                    break;

                default:
                    DecodeRaw(entry, "원본 프레임");
                    break;
            }
        }
        catch (Exception ex)
        {
            // Fields added before the throw are kept. The raw frame is appended only when nothing
            // was decoded, so this check and the one below never add it twice.
            SetError(entry, "프레임 해석 중 예외가 발생했습니다: " + ex.Message);
            if (entry.Fields.Count == 0)
                AddRawField(entry, "원본 프레임");
        }

        // 아무 필드도 만들지 못한 프로토콜이 있어도 최소한 원본 프레임은 보여줍니다.
        if (entry.Fields.Count == 0)
            AddRawField(entry, "원본 프레임");

        // Decoders that return early without a summary, such as a Modbus frame shorter than 7
        // bytes, get a byte-count summary here, or the empty-frame text for zero bytes.
        if (string.IsNullOrWhiteSpace(entry.Summary))
            entry.Summary = entry.Data.Length == 0 ? "빈 프레임" : $"{entry.Data.Length}바이트 프레임";

        return entry;
    }

    /// <summary>
    /// Example: bytes 0x01, 0xAB give "01 AB"; null and empty input both give an empty string.
    /// </summary>
    public static string ToHex(byte[] data)
    {
        return data == null || data.Length == 0 ? string.Empty : BitConverter.ToString(data).Replace('-', ' ');
    }


    /// <summary>
    /// Inverse of ToHex that also accepts dashes and commas: "01-0A, 0b" normalises to "010A0b" and
    /// yields three bytes. Other whitespace such as tabs is not removed, and a non-hex pair makes
    /// Convert.ToByte throw FormatException, so both a bad digit count and bad digits surface as
    /// FormatException.
    /// </summary>
    public static byte[] ParseHex(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return [];

        string normalized = value
            .Replace("-", string.Empty)
            .Replace(" ", string.Empty)
            .Replace(",", string.Empty);

        // The odd-length check runs before any conversion, so "ABC" fails without producing
        // partial output.
        if (normalized.Length % 2 != 0)
            throw new FormatException("HEX 데이터의 자릿수가 올바르지 않습니다.");

        byte[] result = new byte[normalized.Length / 2];
        for (int i = 0; i < result.Length; i++)
            result[i] = Convert.ToByte(normalized.Substring(i * 2, 2), 16);
        return result;
    }


    /// <summary>
    /// Picks the last payload field among the four names the decoders use for word data, so display
    /// code can find the value bytes whatever the protocol. It returns null when a frame has none,
    /// as with header-only or JSON frames.
    /// </summary>
    public static FrameMonitorField? GetWordDataField(FrameMonitorEntry entry)
    {
        return entry.Fields.LastOrDefault(field =>
            field.Category == "데이터" &&
            field.Name is "응답 데이터" or "요청 데이터" or "I/O 데이터" or "쓰기 데이터");
    }

    /// <summary>
    /// The offset is into the whole stored frame, not into the payload, and must leave two bytes in
    /// range or AsSpan throws. Example: bytes 0x12 0x34 read as 4660 for Modbus TCP and as 13330
    /// for every other protocol.
    /// </summary>
    public static ushort ReadDisplayWord(FrameMonitorEntry entry, int offset)
    {
        // Modbus 레지스터는 Big Endian, 그 외 프로토콜의 워드는 Little Endian입니다.
        return entry.Protocol == "Modbus TCP"
            ? U16Be(entry.Data, offset)
            : U16Le(entry.Data, offset);
    }

    /// <summary>
    /// The layout read here is a 7-byte MBAP header (transaction, protocol ID, length, unit ID),
    /// then the function code at 7 and function data from 8. Request and reply bodies differ for
    /// the same function, so entry.Direction picks the layout: Transmit is read as a request and
    /// anything else as a reply.
    /// </summary>
    private static void DecodeModbus(FrameMonitorEntry entry)
    {
        byte[] data = entry.Data;
        // Fewer than 7 bytes cannot hold the MBAP header, so nothing is read beyond the raw dump.
        if (data.Length < 7)
        {
            SetError(entry, "Modbus TCP MBAP 헤더가 완전하지 않습니다.");
            AddRawField(entry, "원본 프레임");
            return;
        }

        ushort transaction = U16Be(data, 0);
        ushort protocolId = U16Be(data, 2);
        ushort length = U16Be(data, 4);
        // The transaction is stored before any length check, so even a malformed reply can still
        // be paired by AttachModbusResponseContext.
        entry.ModbusTransaction = transaction;
        // The length field counts the bytes from the unit ID onward, i.e. those after offset 5.
        // Example: a read request with length 6 expects 6 + 6 = 12 bytes in total.
        int expectedLength = 6 + length;

        AddField(entry, "트랜잭션 ID", 0, 2, "요청과 응답을 연결하는 번호", "헤더", transaction.ToString());
        AddField(entry, "프로토콜 ID", 2, 2, "Modbus TCP는 0이어야 함", "헤더", protocolId.ToString());
        AddField(entry, "데이터 길이", 4, 2, "Unit ID부터 PDU까지의 길이", "길이", length.ToString());
        AddField(entry, "장치 ID", 6, 1, "대상 장치 식별 번호", "주소", data[6].ToString());

        if (protocolId != 0)
            SetError(entry, $"프로토콜 ID가 0이 아닙니다: {protocolId}");

        // A mismatch only adds an error. Decoding continues with whatever bytes exist, and every
        // later read is guarded by a length check or by AddFieldIfAvailable.
        if (expectedLength != data.Length)
            SetError(entry, expectedLength > data.Length
                ? $"프레임 길이가 부족합니다. 예상 {expectedLength}바이트, 수신 {data.Length}바이트"
                : $"프레임 뒤에 {data.Length - expectedLength}바이트가 남아 있습니다.");

        // Exactly 7 bytes means a header without a function code. This early return sets its own
        // Summary and skips the request and reply branches.
        if (data.Length < 8)
        {
            entry.Summary = "Modbus TCP PDU 부족";
            return;
        }

        byte rawFunction = data[7];
        // The high bit marks an exception reply. Example: 0x83 gives isException true and function
        // 0x03, so the name still reads as the original command.
        bool isException = (rawFunction & 0x80) != 0;
        byte function = (byte)(rawFunction & 0x7F);
        entry.ModbusFunction = function;
        string functionName = ModbusFunctionName(function);
        AddField(entry, "기능 코드", 7, 1, functionName, "명령", $"0x{rawFunction:X2} ({functionName})");

        if (isException)
        {
            // The exception code byte is optional here: with only 8 bytes the summary shows "??"
            // instead of a code.
            if (data.Length >= 9)
                AddField(entry, "예외 코드", 8, 1, "장치가 반환한 오류 코드", "오류", $"0x{data[8]:X2}");
            SetError(entry, "Modbus 예외 응답: " + functionName);
            string exceptionCode = data.Length >= 9 ? data[8].ToString("X2") : "??";
            entry.DataSummary = "예외 코드 0x" + exceptionCode;
            entry.Summary = functionName + " 예외 응답";
            return;
        }

        // For requests, start and quantity are stored on the entry; this is what lets the later
        // reply be labelled with real addresses.
        if (entry.Direction == FrameDirection.Transmit)
        {
            if (function is 0x01 or 0x02 or 0x03 or 0x04)
            {
                AddFieldIfAvailable(entry, "시작 주소", 8, 2, "읽기 시작 주소", "주소", data, ReadU16BeText);
                AddFieldIfAvailable(entry, "요청 수량", 10, 2, "읽을 코일/레지스터 개수", "길이", data, ReadU16BeText);
                // Context is kept only when both words are complete. With 10 bytes the quantity
                // field is skipped; with 11 bytes it shows "-" and is flagged short. In both cases
                // no context is stored.
                if (data.Length >= 12)
                {
                    entry.ModbusStartAddress = U16Be(data, 8);
                    entry.ModbusQuantity = U16Be(data, 10);
                    // Functions 0x01 and 0x02 count coils and 0x03 and 0x04 count registers; this
                    // only changes the unit word in the summary.
                    bool bitCommand = function is 0x01 or 0x02;
                    entry.DataSummary = FormatModbusRange(
                        entry.ModbusStartAddress.Value,
                        entry.ModbusQuantity.Value,
                        bitCommand ? "코일" : "레지스터");
                }
            }
            else if (function is 0x05 or 0x06)
            {
                AddFieldIfAvailable(entry, "주소", 8, 2, "쓰기 대상 주소", "주소", data, ReadU16BeText);
                AddFieldIfAvailable(entry, "쓰기 값", 10, 2, "장치에 기록할 값", "데이터", data, ReadU16BeText);
                if (data.Length >= 12)
                {
                    entry.ModbusStartAddress = U16Be(data, 8);
                    // A single write always covers one point, and the written value at offset 10
                    // becomes the only ModbusValues entry.
                    entry.ModbusQuantity = 1;
                    entry.ModbusValues.Add(U16Be(data, 10));
                    entry.DataSummary = $"쓰기 주소 {entry.ModbusStartAddress.Value} = {entry.ModbusValues[0]}";
                }
            }
            else if (function is 0x0F or 0x10)
            {
                AddFieldIfAvailable(entry, "시작 주소", 8, 2, "쓰기 시작 주소", "주소", data, ReadU16BeText);
                AddFieldIfAvailable(entry, "쓰기 수량", 10, 2, "쓸 코일/레지스터 개수", "길이", data, ReadU16BeText);
                AddFieldIfAvailable(entry, "바이트 수", 12, 1, "뒤따르는 데이터 바이트 수", "길이", data, static (b, o) => b[o].ToString());
                // The data field length is everything after offset 13, not the byte count at
                // offset 12, so extra trailing bytes are shown too. With nothing after offset 13,
                // the field is skipped.
                AddFieldIfAvailable(entry, "쓰기 데이터", 13, Math.Max(0, data.Length - 13), "장치에 기록할 값", "데이터", data, FormatNumericData);
                if (data.Length >= 12)
                {
                    entry.ModbusStartAddress = U16Be(data, 8);
                    entry.ModbusQuantity = U16Be(data, 10);
                    // Only register writes (0x10) are split into words. Coil writes (0x0F) keep
                    // ModbusValues empty, so their summary shows just the range.
                    if (function == 0x10 && data.Length >= 13)
                    {
                        int available = Math.Max(0, data.Length - 13);
                        // The word count is limited by both the declared quantity and the bytes
                        // present. Example: quantity 3 with 5 data bytes gives min(3, 5 / 2) = 2
                        // values.
                        int wordCount = Math.Min(entry.ModbusQuantity.Value, available / 2);
                        for (int i = 0; i < wordCount; i++)
                            entry.ModbusValues.Add(U16Be(data, 13 + i * 2));
                    }
                    entry.DataSummary = FormatModbusWriteSummary(entry.ModbusStartAddress.Value, entry.ModbusQuantity.Value, entry.ModbusValues);
                }
            }
        }
        else
        {
            // Read replies carry no address, so values here are labelled by index (R0, B0...)
            // until AttachModbusResponseContext supplies the request's start address.
            if (function is 0x01 or 0x02 or 0x03 or 0x04)
            {
                AddFieldIfAvailable(entry, "바이트 수", 8, 1, "응답 데이터 바이트 수", "길이", data, static (b, o) => b[o].ToString());
                AddFieldIfAvailable(entry, "응답 데이터", 9, Math.Max(0, data.Length - 9), "장치에서 읽은 값", "데이터", data, FormatNumericData);
                if (data.Length >= 9)
                {
                    int byteCount = data[8];
                    int available = Math.Max(0, data.Length - 9);
                    // The declared byte count is trusted only as far as bytes exist. Example: byte
                    // count 4 with data 00 0A 00 14 gives values 10 and 20, summarised as R0=10,
                    // R1=20.
                    int usableBytes = Math.Min(byteCount, available);
                    if (function is 0x03 or 0x04)
                    {
                        int wordCount = usableBytes / 2;
                        for (int i = 0; i < wordCount; i++)
                            entry.ModbusValues.Add(U16Be(data, 9 + i * 2));
                        entry.DataSummary = FormatModbusValueSummary(entry.ModbusValues, null);
                    }
                    else
                    {
                        // Bit replies (0x01, 0x02) are not stored as values; the bit summary reads
                        // straight from the frame bytes.
                        entry.DataSummary = FormatModbusBitSummary(data, 9, usableBytes, null);
                    }
                }
            }
            else if (function is 0x05 or 0x06)
            {
                AddFieldIfAvailable(entry, "주소", 8, 2, "쓰기 대상 주소", "주소", data, ReadU16BeText);
                AddFieldIfAvailable(entry, "쓰기 확인 값", 10, 2, "장치에 기록된 값", "데이터", data, ReadU16BeText);
                if (data.Length >= 12)
                {
                    entry.ModbusStartAddress = U16Be(data, 8);
                    entry.ModbusQuantity = 1;
                    entry.ModbusValues.Add(U16Be(data, 10));
                    entry.DataSummary = $"쓰기 확인: 주소 {entry.ModbusStartAddress.Value} = {entry.ModbusValues[0]}";
                }
            }
            else if (function is 0x0F or 0x10)
            {
                AddFieldIfAvailable(entry, "시작 주소", 8, 2, "쓰기 시작 주소", "주소", data, ReadU16BeText);
                AddFieldIfAvailable(entry, "처리 수량", 10, 2, "처리된 코일/레지스터 개수", "길이", data, ReadU16BeText);
                if (data.Length >= 12)
                {
                    entry.ModbusStartAddress = U16Be(data, 8);
                    entry.ModbusQuantity = U16Be(data, 10);
                    // Example: start 100 with quantity 4 prints the range 100~103 with 4 points.
                    entry.DataSummary = $"처리 주소 {entry.ModbusStartAddress.Value}~{entry.ModbusStartAddress.Value + entry.ModbusQuantity.Value - 1} ({entry.ModbusQuantity.Value}점)";
                }
            }
        }

        // Only non-exception frames that have a function code reach this line.
        // AttachModbusResponseContext later replaces this text for paired replies.
        entry.Summary = (entry.Direction == FrameDirection.Transmit ? "요청" : "응답") + " · " + functionName;
    }

    /// <summary>
    /// Handles two frame shapes. If at least 24 bytes are present and the first little-endian word
    /// is a known command, the frame is read as a TCP encapsulation header; otherwise it is read as
    /// a UDP Class 1 I/O packet. Every multi-byte value here is little-endian.
    /// </summary>
    private static void DecodeEtherNetIp(FrameMonitorEntry entry)
    {
        byte[] data = entry.Data;

        // The branch choice rests only on the length and the first word; the I/O path below does
        // not consult the command list.
        if (data.Length >= 24 && IsEncapsulationCommand(U16Le(data, 0)))
        {
            ushort command = U16Le(data, 0);
            ushort length = U16Le(data, 2);
            AddField(entry, "명령", 0, 2, "EtherNet/IP 캡슐화 명령", "명령", $"0x{command:X4} ({EtherNetIpCommandName(command)})");
            AddField(entry, "데이터 길이", 2, 2, "캡슐화 본문 길이", "길이", length.ToString());
            AddField(entry, "세션 핸들", 4, 4, "등록된 EtherNet/IP 세션", "헤더", U32Le(data, 4).ToString());
            AddField(entry, "상태", 8, 4, "캡슐화 처리 결과", "상태", $"0x{U32Le(data, 8):X8}");
            // The eight-byte sender context is opaque, so it is shown as hex rather than as a
            // number.
            AddField(entry, "송신자 컨텍스트", 12, 8, "요청 추적용 컨텍스트", "헤더", ToHex(data.Skip(12).Take(8).ToArray()));
            AddField(entry, "옵션", 20, 4, "캡슐화 옵션", "헤더", U32Le(data, 20).ToString());

            // The header length counts only the body after the 24-byte header. Example: length 0
            // expects exactly 24 bytes, and the error reports how many body bytes actually
            // arrived.
            if (data.Length != 24 + length)
                SetError(entry, $"캡슐화 길이 불일치: 헤더 {length}바이트, 실제 {Math.Max(0, data.Length - 24)}바이트");
            AddFieldIfAvailable(entry, "캡슐화 본문", 24, Math.Max(0, data.Length - 24), "CIP 데이터", "데이터", data, FormatNumericData);
            entry.DataSummary = FormatByteSummary(data, 24, Math.Max(0, data.Length - 24), "본문");
            entry.Summary = "TCP · " + EtherNetIpCommandName(command);
            return;
        }

        // The I/O layout below reads fixed words up to offset 19, so 20 bytes is the minimum for
        // the header fields.
        if (data.Length < 20)
        {
            SetError(entry, "EtherNet/IP Class 1 I/O 헤더가 완전하지 않습니다.");
            AddRawField(entry, "원본 프레임");
            return;
        }

        ushort itemCount = U16Le(data, 0);
        ushort addressItemType = U16Le(data, 2);
        ushort addressItemLength = U16Le(data, 4);
        uint packetSequence = U32Le(data, 10);
        ushort dataItemType = U16Le(data, 14);
        ushort dataItemLength = U16Le(data, 16);

        AddField(entry, "항목 개수", 0, 2, "CIP Connected Data 항목 수", "헤더", itemCount.ToString());
        AddField(entry, "주소 항목 형식", 2, 2, "Connected Address Item 형식", "헤더", $"0x{addressItemType:X4}");
        AddField(entry, "주소 항목 길이", 4, 2, "연결 주소 항목 길이", "길이", addressItemLength.ToString());
        AddField(entry, "연결 ID", 6, 4, "Class 1 연결 식별자", "주소", U32Le(data, 6).ToString());
        AddField(entry, "패킷 순번", 10, 4, "I/O 패킷 순번", "헤더", packetSequence.ToString());
        AddField(entry, "데이터 항목 형식", 14, 2, "Connected Data Item 형식", "헤더", $"0x{dataItemType:X4}");
        AddField(entry, "데이터 길이", 16, 2, "데이터 항목 길이", "길이", dataItemLength.ToString());
        AddField(entry, "데이터 순번", 18, 2, "I/O 데이터 순번", "헤더", U16Le(data, 18).ToString());

        // Direction sets where the payload starts. Transmitted frames carry a 4-byte Run/Idle header
        // at 20 with data at 24; received frames are Modeless, with data at 20.
        bool isOutput = entry.Direction == FrameDirection.Transmit;
        int payloadOffset = isOutput ? 24 : 20;
        if (isOutput)
            AddFieldIfAvailable(entry, "Run/Idle 헤더", 20, 4, "O→T 실행 상태 헤더", "명령", data, static (b, o) => $"0x{U32Le(b, o):X8}");

        AddFieldIfAvailable(entry, "I/O 데이터", payloadOffset, Math.Max(0, data.Length - payloadOffset), "Assembly 100/101의 실제 I/O 값", "데이터", data,
            static (bytes, offset) => FormatWordValues(bytes, offset, Math.Max(0, bytes.Length - offset), true));

        // The data item length counts from offset 18 and includes the 2-byte data sequence number.
        // Example: a received packet with 4 I/O bytes has data length 6 and expects 24 bytes; a
        // sent one with 4 I/O bytes has data length 10 (sequence, Run/Idle, data) and expects 28.
        int expectedLength = 18 + dataItemLength;
        if (expectedLength != data.Length)
            SetError(entry, $"I/O 데이터 길이 불일치: 헤더 {expectedLength}바이트, 실제 {data.Length}바이트");

        // The summary uses little-endian words from the same start as the I/O data field; an odd
        // trailing byte is left out of the word list.
        entry.DataSummary = (isOutput ? "출력 데이터" : "입력 데이터") + ": " + FormatWordValues(data, payloadOffset, Math.Max(0, data.Length - payloadOffset), true);
        entry.Summary = "UDP Class 1 I/O · " + (isOutput ? "Assembly 100 PC→Robot" : "Assembly 101 Robot→PC");
    }


    /// <summary>
    /// MC 3E binary frames have a 9-byte common header ending in a little-endian data length at
    /// offset 7. A request (subheader 50 00) or a reply (any other subheader) follows. Only the
    /// values AttachMcResponseContext needs are stored on the entry.
    /// </summary>
    private static void DecodeMc(FrameMonitorEntry entry)
    {
        byte[] data = entry.Data;
        // Eleven bytes covers the header plus the two bytes at offset 9 that both shapes read,
        // either the timer or the end code.
        if (data.Length < 11)
        {
            SetError(entry, "MC 3E 바이너리 헤더가 완전하지 않습니다.");
            AddRawField(entry, "원본 프레임");
            return;
        }

        AddField(entry, "서브헤더", 0, 2, "MC 3E 바이너리 요청/응답 구분", "헤더", ToHex(data.Take(2).ToArray()));
        AddField(entry, "네트워크 번호", 2, 1, "대상 네트워크 번호", "주소", data[2].ToString());
        AddField(entry, "PC 번호", 3, 1, "대상 PC 번호", "주소", $"0x{data[3]:X2}");
        AddField(entry, "요청 대상 국번", 4, 2, "I/O 번호", "주소", ToHex(data.Skip(4).Take(2).ToArray()));
        AddField(entry, "국번", 6, 1, "요청 대상 국번", "주소", data[6].ToString());

        ushort dataLength = U16Le(data, 7);
        AddField(entry, "데이터 길이", 7, 2, "모니터링 타이머 이후 데이터 길이", "길이", dataLength.ToString());

        // Any subheader other than 50 00 is decoded as a reply, including malformed ones.
        bool isRequest = data[0] == 0x50 && data[1] == 0x00;
        // The data length counts from offset 9 onward. Example: a read request of 21 bytes carries
        // data length 12, and a reply with an end code and two words is 15 bytes with length 6.
        int expectedLength = 9 + dataLength;
        if (expectedLength != data.Length)
            SetError(entry, expectedLength > data.Length
                ? $"프레임 길이가 부족합니다. 예상 {expectedLength}바이트, 수신 {data.Length}바이트"
                : $"프레임 뒤에 {data.Length - expectedLength}바이트가 남아 있습니다.");

        if (isRequest)
        {
            // The fixed request fields run to offset 20, so 21 bytes are required. Shorter
            // requests keep only the header fields and get no command context.
            if (data.Length < 21)
            {
                SetError(entry, "MC 요청의 명령 또는 디바이스 정보가 부족합니다.");
                return;
            }

            ushort timer = U16Le(data, 9);
            ushort command = U16Le(data, 11);
            ushort subCommand = U16Le(data, 13);
            // The head device number is a 3-byte little-endian value. Example: bytes 64 00 00 give
            // 100, shown as D100.
            uint headDevice = U24Le(data, 15);
            byte deviceCode = data[18];
            ushort points = U16Le(data, 19);

            entry.McCommand = command;
            entry.McHeadDevice = headDevice;
            entry.McPoints = points;

            AddField(entry, "모니터링 타이머", 9, 2, "요청 응답 대기 시간 설정", "헤더", timer.ToString());
            AddField(entry, "명령", 11, 2, "MC 요청 명령", "명령", $"0x{command:X4} ({McCommandName(command)})");
            AddField(entry, "서브명령", 13, 2, "MC 요청 서브명령", "명령", $"0x{subCommand:X4}");
            AddField(entry, "선두 디바이스", 15, 3, "D 디바이스 시작 주소", "주소", $"D{headDevice}");
            AddField(entry, "디바이스 코드", 18, 1, "디바이스 종류", "주소", $"0x{deviceCode:X2}");
            AddField(entry, "점수", 19, 2, "읽기/쓰기 포인트 수", "길이", points.ToString());

            // Write words are limited to the declared point count and to complete pairs after
            // offset 21. Example: 3 points with 5 data bytes gives min(3, 2) = 2 words.
            int wordCount = Math.Min(points, Math.Max(0, (data.Length - 21) / 2));
            // Only 0x1401 is treated as carrying data; every other command, known or not, is
            // summarised as a read range.
            if (command == 0x1401)
            {
                for (int i = 0; i < wordCount; i++)
                    entry.McWords.Add(U16Le(data, 21 + i * 2));

                // The lambda captures wordCount and headDevice, so the field labels values D100,
                // D101... starting from the request's own head device.
                AddFieldIfAvailable(entry, "요청 데이터", 21, Math.Max(0, data.Length - 21), "쓰기 요청 데이터", "데이터", data, (byte[] bytes, int offset) => FormatMcWordValues(bytes, offset, wordCount, headDevice));
                entry.DataSummary = FormatMcWordSummary(entry.McWords, headDevice);
            }
            else
            {
                // With zero points, Math.Max keeps the range at the head device, e.g. D100~D100
                // with 0 points.
                entry.DataSummary = $"읽기 대상: D{headDevice}~D{headDevice + Math.Max(0, points - 1)} ({points}점)";
            }

            entry.Summary = $"요청 · {McCommandName(command)} · D{headDevice}~D{headDevice + Math.Max(0, points - 1)} · {points}점";
            return;
        }

        // From here the frame is a reply: the end code is at 9, and every complete word pair after
        // 11 is taken as data, because a reply does not state its point count.
        ushort endCode = U16Le(data, 9);
        entry.McEndCode = endCode;
        int dataWordCount = Math.Max(0, (data.Length - 11) / 2);
        // McPoints is capped at ushort.MaxValue so the word count fits the property type.
        entry.McPoints = (ushort)Math.Min(ushort.MaxValue, dataWordCount);
        for (int i = 0; i < dataWordCount; i++)
            entry.McWords.Add(U16Le(data, 11 + i * 2));

        // The field is filed under the error category when the end code is non-zero, matching the
        // SetError call below.
        AddField(entry, "종료 코드", 9, 2, "MC 응답 처리 결과", endCode == 0 ? "상태" : "오류", $"0x{endCode:X4}");
        AddFieldIfAvailable(entry, "응답 데이터", 11, Math.Max(0, data.Length - 11), "읽기 응답 값", "데이터", data, (byte[] bytes, int offset) => FormatMcWordValues(bytes, offset, dataWordCount, null));

        if (endCode != 0)
            SetError(entry, $"MC 종료 코드 오류: 0x{endCode:X4}");
        // With no head device the words are labelled W0, W1...; AttachMcResponseContext relabels
        // them once the request is known.
        entry.DataSummary = entry.McWords.Count > 0 ? FormatMcWordSummary(entry.McWords, null) : $"응답 확인: 종료 코드 0x{endCode:X4}";
        entry.Summary = $"응답 · 종료 코드 0x{endCode:X4}" + (entry.McWords.Count > 0 ? $" · {entry.McWords.Count}점" : "");
    }

    /// <summary>
    /// Copies command, head device and point count from a decoded MC request into its decoded
    /// reply, then rewrites the reply's summaries with D addresses. The caller decides which
    /// request belongs to which reply; only the protocols and the request's head device are checked
    /// here.
    /// </summary>
    public static void AttachMcResponseContext(FrameMonitorEntry response, FrameMonitorEntry request)
    {
        // A request with no head device, such as one shorter than 21 bytes or a reply passed as
        // the request, leaves the response untouched.
        if (response.Protocol != "MC" || request.Protocol != "MC" || request.McHeadDevice == null)
            return;

        uint headDevice = request.McHeadDevice.Value;
        // The request's point count wins; the reply's own word count is used only when the request
        // has none.
        ushort points = request.McPoints ?? response.McPoints ?? 0;
        response.McCommand = request.McCommand;
        response.McHeadDevice = headDevice;
        response.McPoints = points;

        // Example: head 100 with 3 points gives D100~D102, and zero points shows only D100. Points
        // is positive in the first branch, so subtracting 1u cannot wrap.
        string range = points > 0 ? $"D{headDevice}~D{headDevice + points - 1u}" : $"D{headDevice}";
        string commandName = request.McCommand.HasValue ? McCommandName(request.McCommand.Value) : "MC 명령";
        // A reply that was decoded without an end code, such as one that itself looked like a
        // request, shows 0x0000.
        ushort endCode = response.McEndCode ?? 0;

        if (request.McCommand == 0x1401)
        {
            // Write replies carry no data words, so the request's written values are copied in;
            // this keeps the written values visible on the reply row.
            if (response.McWords.Count == 0 && request.McWords.Count > 0)
                response.McWords.AddRange(request.McWords);
            response.DataSummary = request.McWords.Count > 0 ? "쓰기 확인: " + FormatMcWordSummary(request.McWords, headDevice) : "쓰기 확인";
        }
        else if (response.McWords.Count > 0)
        {
            // Read replies are relabelled from W0... to D addresses counting from the request's
            // head device.
            response.DataSummary = FormatMcWordSummary(response.McWords, headDevice);
        }

        response.Summary = $"응답 · {commandName} · {range} · 종료 코드 0x{endCode:X4}";
    }

    /// <summary>
    /// Decodes the frame as UTF-8 JSON and lists a fixed set of top-level properties; missing
    /// properties are simply not listed. JsonException from bad JSON is handled here, and other
    /// exceptions reach the catch in Decode.
    /// </summary>
    private static void DecodeVirtualBus(FrameMonitorEntry entry)
    {
        string json = Encoding.UTF8.GetString(entry.Data);
        try
        {
            // The document is disposed at the end of the try block, so every value is turned into
            // a string before leaving it.
            using var document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                SetError(entry, "Virtual Bus 메시지가 JSON 객체가 아닙니다.");
                AddRawField(entry, "원본 JSON");
                return;
            }

            // A type that is missing or JSON null falls back to the unknown placeholder, which is
            // then reported as an error below.
            string type = root.TryGetProperty("type", out JsonElement typeElement)
                ? typeElement.GetString() ?? "알 수 없음"
                : "알 수 없음";
            AddTextField(entry, "메시지 종류", type, "Virtual Bus 메시지 종류", "명령");
            AddJsonProperty(entry, root, "role", "역할", "송수신 역할", "헤더");
            AddJsonProperty(entry, root, "protocol", "프로토콜", "Virtual Bus 프로토콜 이름", "헤더");
            AddJsonProperty(entry, root, "version", "버전", "Virtual Bus 버전", "헤더");
            // Arrays and objects such as words and mappedValues are shown as their raw JSON text.
            AddJsonProperty(entry, root, "words", "워드 데이터", "InW/OutW 스냅샷 값", "데이터");
            AddJsonProperty(entry, root, "mappedValues", "매핑 값", "프로젝트 주소별 값", "데이터");
            AddJsonProperty(entry, root, "robotName", "로봇 이름", "연결된 로봇 이름", "데이터");
            AddJsonProperty(entry, root, "modelName", "모델 이름", "연결된 모델 이름", "데이터");

            if (type == "알 수 없음")
                SetError(entry, "Virtual Bus 메시지에 type이 없습니다.");
            entry.Summary = "WebSocket · " + type;
        }
        catch (JsonException ex)
        {
            SetError(entry, "Virtual Bus JSON 해석 오류: " + ex.Message);
            AddRawField(entry, "원본 JSON");
        }
    }

    /// <summary>
    /// Shows the payload as text when every byte is printable ASCII, tab, LF or CR, and as hex
    /// otherwise. An empty payload counts as text because All is true on an empty sequence, so the
    /// value is empty.
    /// </summary>
    private static void DecodeSocket(FrameMonitorEntry entry)
    {
        string printable = Encoding.ASCII.GetString(entry.Data);
        bool looksText = entry.Data.All(b => b is 9 or 10 or 13 || (b >= 32 && b <= 126));
        AddField(entry, "소켓 데이터", 0, entry.Data.Length, "TCP/IP Socket 원본 데이터", "데이터", looksText ? printable : ToHex(entry.Data));
        // The data summary keeps 100 characters and the one-line summary keeps 120, both through
        // Truncate.
        entry.DataSummary = looksText ? "Text: " + Truncate(printable, 100) : FormatByteSummary(entry.Data, 0, entry.Data.Length, "Data");
        entry.Summary = entry.Transport + " · " + Truncate(looksText ? printable : ToHex(entry.Data), 120);
    }

    /// <summary>
    /// Fallback for unknown protocol names: one raw field, a byte summary, and the transport with
    /// the byte count.
    /// </summary>
    private static void DecodeRaw(FrameMonitorEntry entry, string name)
    {
        AddRawField(entry, name);
        entry.DataSummary = FormatByteSummary(entry.Data, 0, entry.Data.Length, "Data");
        entry.Summary = $"{entry.Transport} · {entry.Data.Length}바이트";
    }

    /// <summary>
    /// Missing properties add nothing. Present ones use JsonElement.ToString, which gives a
    /// string's value without quotes and raw JSON text for other kinds.
    /// </summary>
    private static void AddJsonProperty(FrameMonitorEntry entry, JsonElement root, string propertyName, string displayName, string meaning, string category)
    {
        if (!root.TryGetProperty(propertyName, out JsonElement element))
            return;

        AddTextField(entry, displayName, element.ToString(), meaning, category);
    }

    /// <summary>
    /// Covers the whole frame from offset 0; the value shows hex, plus ASCII when every byte is
    /// printable.
    /// </summary>
    private static void AddRawField(FrameMonitorEntry entry, string name)
    {
        AddField(entry, name, 0, entry.Data.Length, "프로토콜에서 해석하지 않은 원본 값", "데이터", FormatNumericData(entry.Data, 0));
    }

    /// <summary>
    /// Text fields have no byte position of their own, so each is tied to the whole frame: offset
    /// 0, full length, and the full hex as raw value.
    /// </summary>
    private static void AddTextField(FrameMonitorEntry entry, string name, string value, string meaning, string category)
    {
        entry.Fields.Add(new FrameMonitorField
        {
            Name = name,
            Meaning = meaning,
            Offset = 0,
            Length = entry.Data.Length,
            RawValue = ToHex(entry.Data),
            Value = value,
            Category = category
        });
    }

    /// <summary>
    /// Raw hex is cut to the bytes that actually exist, but Length keeps the requested size, so a
    /// truncated field still shows its declared extent. Example: offset 10 and length 4 on a
    /// 12-byte frame store Length 4 with 2 bytes of raw hex; an offset past the end stores "-".
    /// </summary>
    private static void AddField(FrameMonitorEntry entry, string name, int offset, int length, string meaning, string category, string value)
    {
        int available = offset >= 0 && offset < entry.Data.Length ? Math.Min(length, entry.Data.Length - offset) : 0;
        entry.Fields.Add(new FrameMonitorField
        {
            Name = name,
            Meaning = meaning,
            Offset = offset,
            Length = Math.Max(0, length),
            RawValue = available > 0 ? ToHex(entry.Data.Skip(offset).Take(available).ToArray()) : "-",
            Value = value,
            Category = category
        });
    }

    /// <summary>
    /// Adds a field only when its start lies inside the data and its length is positive, so
    /// optional trailing fields disappear on short frames. The formatter receives the whole array
    /// and the offset, not the length.
    /// </summary>
    private static void AddFieldIfAvailable(FrameMonitorEntry entry, string name, int offset, int length, string meaning, string category, byte[] data, Func<byte[], int, string> formatter)
    {
        if (offset < 0 || offset >= data.Length || length <= 0)
            return;

        try
        {
            // A formatter that reads past the end, such as a two-byte read with one byte left,
            // throws; the field is still added, with "-" as its value.
            AddField(entry, name, offset, length, meaning, category, formatter(data, offset));
        }
        catch
        {
            // 해석 중 오류가 나더라도 원본 바이트는 이미 Hex/ASCII로 표시되므로 값만 대체 텍스트로 둡니다.
            AddField(entry, name, offset, length, meaning, category, "-");
        }

        // Shortness is flagged after the field is added, so a partial field appears together with
        // its error note.
        if (data.Length - offset < length)
            SetError(entry, name + " 필드의 길이가 부족합니다.");
    }

    /// <summary>
    /// Errors accumulate: the first message sets Error, later ones are joined with " / ", and a
    /// message already contained in Error is not added again, so repeated checks do not duplicate
    /// text. Status is set to the error label on every call.
    /// </summary>
    private static void SetError(FrameMonitorEntry entry, string message)
    {
        entry.Status = "오류";
        if (string.IsNullOrWhiteSpace(entry.Error))
            entry.Error = message;
        else if (!entry.Error.Contains(message, StringComparison.Ordinal))
            entry.Error += " / " + message;
    }

    // -------------------------------------------------
    // 요청/응답 문맥 연결 및 표시 보조 메서드
    // -------------------------------------------------

    public static void AttachModbusResponseContext(FrameMonitorEntry response, FrameMonitorEntry request)
    {
        // Pairs only Modbus TCP frames that share a transaction ID. Function, start and quantity
        // are copied before the null check, so a reply to a request without that context has those
        // set to null and keeps its own summaries.
        if (response.Protocol != "Modbus TCP" || request.Protocol != "Modbus TCP")
            return;
        if (request.ModbusTransaction == null || response.ModbusTransaction != request.ModbusTransaction)
            return;

        response.ModbusFunction = request.ModbusFunction;
        response.ModbusStartAddress = request.ModbusStartAddress;
        response.ModbusQuantity = request.ModbusQuantity;
        if (request.ModbusFunction == null || request.ModbusStartAddress == null)
            return;

        byte function = request.ModbusFunction.Value;
        ushort start = request.ModbusStartAddress.Value;
        ushort quantity = request.ModbusQuantity ?? 0;
        // Bit replies are re-read from the frame, with the request's quantity as the bit limit.
        // Example: start 100, quantity 3 and first data byte 0x05 give addresses 100=ON, 101=OFF,
        // 102=ON. A reply under 9 bytes passes a negative byte count, which the summary treats as
        // no data.
        if (function is 0x01 or 0x02)
        {
            response.DataSummary = FormatModbusBitSummary(response.Data, 9, response.Data.Length - 9, start, quantity);
        }
        else if (function is 0x03 or 0x04)
        {
            // Register values decoded earlier are relabelled with addresses counting from the
            // request's start.
            response.DataSummary = FormatModbusValueSummary(response.ModbusValues, start);
        }
        else if (function is 0x05 or 0x06)
        {
            response.DataSummary = response.ModbusValues.Count > 0
                ? $"쓰기 확인: 주소 {start} = {response.ModbusValues[0]}"
                : $"쓰기 확인: 주소 {start}";
        }
        else if (function is 0x0F or 0x10)
        {
            // Multiple-write replies show the request's range; the start and quantity echoed in
            // the reply are not compared with it.
            response.DataSummary = "쓰기 확인: " + FormatModbusRange(start, quantity, function == 0x0F ? "코일" : "레지스터");
        }

        // This also runs for exception replies: their summary is replaced, while the Error and
        // Status set by DecodeModbus remain.
        response.Summary = "응답 · " + ModbusFunctionName(function) + " · " + response.DataSummary;
    }

    /// <summary>
    /// Example: start 10 with quantity 4 gives 10~13 and 4 points, and quantity 0 prints the start
    /// as both ends. The end is computed in int, so it does not wrap past 65535.
    /// </summary>
    private static string FormatModbusRange(ushort startAddress, ushort quantity, string unit)
    {
        int end = quantity > 0 ? startAddress + quantity - 1 : startAddress;
        return $"{unit} 주소 {startAddress}~{end} ({quantity}점)";
    }

    /// <summary>
    /// The values are appended only when some were decoded, which in DecodeModbus happens only for
    /// register writes.
    /// </summary>
    private static string FormatModbusWriteSummary(ushort startAddress, ushort quantity, IReadOnlyList<ushort> values)
    {
        string range = FormatModbusRange(startAddress, quantity, "쓰기");
        return values.Count == 0 ? range : range + " · " + FormatModbusValueSummary(values, startAddress);
    }

    /// <summary>
    /// Shows at most 8 values, followed by the total count. Without a start address the labels are
    /// R0, R1...; with start 100 they count from address 100.
    /// </summary>
    private static string FormatModbusValueSummary(IReadOnlyList<ushort> values, ushort? startAddress)
    {
        if (values == null || values.Count == 0)
            return "응답 데이터 없음";

        var items = new List<string>();
        for (int i = 0; i < Math.Min(values.Count, 8); i++)
        {
            string address = startAddress == null ? $"R{i}" : $"주소{startAddress.Value + i}";
            items.Add($"{address}={values[i]}");
        }

        string extra = values.Count > 8 ? $", ... ({values.Count}점)" : "";
        return string.Join(", ", items) + extra;
    }

    /// <summary>
    /// Bits are read least significant first within each byte: bit i sits in byte i/8 under mask 1
    /// &lt;&lt; (i % 8). The count is the smallest of byteCount*8, bitCount (65535 when absent) and
    /// the bits actually present after offset. Example: byteCount 1 with bitCount 5 gives 5; only
    /// the first 8 are ever listed, and the suffix reports the full count.
    /// </summary>
    private static string FormatModbusBitSummary(byte[] data, int offset, int byteCount, ushort? startAddress, ushort? bitCount = null)
    {
        int wanted = Math.Min(Math.Max(0, byteCount) * 8, bitCount ?? ushort.MaxValue);
        if (wanted == 0 || offset < 0 || offset >= data.Length)
            return "응답 데이터 없음";

        wanted = Math.Min(wanted, (data.Length - offset) * 8);
        var items = new List<string>();
        for (int i = 0; i < Math.Min(wanted, 8); i++)
        {
            string address = startAddress == null ? $"B{i}" : $"주소{startAddress.Value + i}";
            bool on = (data[offset + i / 8] & (1 << (i % 8))) != 0;
            items.Add(address + "=" + (on ? "ON" : "OFF"));
        }

        string extra = wanted > 8 ? $", ... ({wanted}점)" : "";
        return string.Join(", ", items) + extra;
    }

    /// <summary>
    /// Lists up to 8 words from whole byte pairs, numbered from Word1; an odd last byte is ignored,
    /// and fewer than two bytes gives "-". Example: little-endian 0A 00 14 00 gives Word1=10,
    /// Word2=20.
    /// </summary>
    private static string FormatWordValues(byte[] data, int offset, int length, bool littleEndian)
    {
        if (data == null || offset < 0 || offset >= data.Length || length < 2)
            return "-";

        int available = Math.Min(length, data.Length - offset) / 2;
        if (available == 0)
            return "-";

        var items = new List<string>();
        for (int i = 0; i < Math.Min(available, 8); i++)
        {
            int p = offset + i * 2;
            ushort value = littleEndian ? (ushort)(data[p] | (data[p + 1] << 8)) : (ushort)((data[p] << 8) | data[p + 1]);
            items.Add($"Word{i + 1}={value}");
        }
        string extra = available > 8 ? $", ... ({available}워드)" : "";
        return string.Join(", ", items) + extra;
    }

    /// <summary>
    /// Lists up to 8 bytes as decimals labelled from B0, limited to the bytes that exist after
    /// offset, and adds the total count when there are more.
    /// </summary>
    private static string FormatByteSummary(byte[] data, int offset, int length, string label)
    {
        if (data == null || offset < 0 || offset >= data.Length || length <= 0)
            return label + ": 데이터 없음";

        int available = Math.Min(length, data.Length - offset);
        var items = new List<string>();
        for (int i = 0; i < Math.Min(available, 8); i++)
            items.Add($"B{i}={data[offset + i]}");

        string extra = available > 8 ? $", ... ({available}바이트)" : "";
        return label + ": " + string.Join(", ", items) + extra;
    }

    /// <summary>
    /// The result is at most maxLength characters, including the ellipsis. Example: 150 characters
    /// with maxLength 100 become the first 97 plus "...".
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            return value;
        return value.Substring(0, Math.Max(0, maxLength - 3)) + "...";
    }

    /// <summary>
    /// Formats everything from offset to the end of the array, whatever field length the caller
    /// uses, as hex. An ASCII copy is appended only when every byte is printable, tab, LF or CR.
    /// </summary>
    private static string FormatNumericData(byte[] data, int offset)
    {
        if (offset >= data.Length)
            return "-";

        byte[] slice = data.Skip(offset).ToArray();
        string ascii = Encoding.ASCII.GetString(slice);
        bool looksText = slice.All(b => b is 9 or 10 or 13 || (b >= 32 && b <= 126));
        return looksText ? ToHex(slice) + " | ASCII: " + ascii : ToHex(slice);
    }

    /// <summary>
    /// Reads up to wordCount little-endian words, limited to complete pairs after offset. The first
    /// 8 are listed, labelled from the start device (D100...) or from W0 when no start device is
    /// given.
    /// </summary>
    private static string FormatMcWordValues(byte[] data, int offset, int wordCount, uint? startDevice)
    {
        int available = Math.Min(wordCount, Math.Max(0, (data.Length - offset) / 2));
        if (available == 0)
            return "-";

        var items = new List<string>();
        for (int i = 0; i < Math.Min(available, 8); i++)
        {
            ushort value = U16Le(data, offset + i * 2);
            string device = startDevice == null ? $"W{i}" : $"D{startDevice.Value + (uint)i}";
            items.Add($"{device}={value}");
        }

        string extra = available > 8 ? $", ... ({available}점)" : "";
        return string.Join(", ", items) + extra;
    }

    /// <summary>
    /// Uses the same labelling as FormatMcWordValues but works from already-decoded words; an empty
    /// list gives "-".
    /// </summary>
    private static string FormatMcWordSummary(IReadOnlyList<ushort> words, uint? startDevice)
    {
        if (words == null || words.Count == 0)
            return "-";

        var items = new List<string>();
        for (int i = 0; i < Math.Min(words.Count, 8); i++)
        {
            string device = startDevice == null ? $"W{i}" : $"D{startDevice.Value + (uint)i}";
            items.Add($"{device}={words[i]}");
        }

        string extra = words.Count > 8 ? $", ... ({words.Count}점)" : "";
        return string.Join(", ", items) + extra;
    }

    /// <summary>
    /// Formatter form of U16Be for AddFieldIfAvailable. It throws when fewer than two bytes remain,
    /// and AddFieldIfAvailable turns that into "-".
    /// </summary>
    private static string ReadU16BeText(byte[] data, int offset) => U16Be(data, offset).ToString();

    /// <summary>
    /// These readers throw through AsSpan when the range passes the end of the array, so callers
    /// check lengths first or rely on a surrounding catch.
    /// </summary>
    private static ushort U16Be(byte[] data, int offset) => BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset, 2));
    private static ushort U16Le(byte[] data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset, 2));
    private static uint U32Le(byte[] data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset, 4));
    /// <summary>
    /// Indexes directly, with the byte at offset as the lowest. Example: 01 02 00 gives 0x0201 =
    /// 513.
    /// </summary>
    private static uint U24Le(byte[] data, int offset) => (uint)(data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16));

    /// <summary>
    /// These are the six command codes named in EtherNetIpCommandName; DecodeEtherNetIp uses this
    /// check to tell encapsulation frames from I/O packets.
    /// </summary>
    private static bool IsEncapsulationCommand(ushort command)
    {
        return command is 0x64 or 0x65 or 0x66 or 0x6E or 0x6F or 0x70;
    }

    private static string EtherNetIpCommandName(ushort command)
    {
        return command switch
        {
            0x65 => "RegisterSession",
            0x66 => "UnregisterSession",
            0x6F => "SendRRData",
            0x70 => "SendUnitData",
            0x6E => "ListIdentity",
            0x64 => "ListServices",
            _ => "알 수 없음"
        };
    }

    /// <summary>
    /// Covers the eight function codes DecodeModbus has layouts for. Other codes still get the MBAP
    /// header decoded and a hex name, but no body fields.
    /// </summary>
    private static string ModbusFunctionName(byte function)
    {
        return function switch
        {
            0x01 => "코일 읽기",
            0x02 => "입력 코일 읽기",
            0x03 => "홀딩 레지스터 읽기",
            0x04 => "입력 레지스터 읽기",
            0x05 => "단일 코일 쓰기",
            0x06 => "단일 레지스터 쓰기",
            0x0F => "다중 코일 쓰기",
            0x10 => "다중 레지스터 쓰기",
            _ => $"알 수 없는 기능 0x{function:X2}"
        };
    }

    /// <summary>
    /// The name is display text only; DecodeMc and AttachMcResponseContext treat 0x1401 alone as a
    /// write.
    /// </summary>
    private static string McCommandName(ushort command)
    {
        return command switch
        {
            0x0401 => "일괄 읽기",
            0x1001 => "원격 RUN",
            0x1401 => "일괄 쓰기",
            _ => $"알 수 없는 명령 0x{command:X4}"
        };
    }
}
