/*
 * Builds the reference text shown for each protocol's frame layout. Get maps the selected protocol
 * name to one builder, and each builder returns a definition with a title, a summary and a list of
 * sections. Every section holds a heading, a short description, a layout diagram, a table of field
 * rows made by Fields, a note and a sample frame. Nothing is cached or shared: each call builds
 * fresh objects from literal text. Unknown, empty or null names fall through to Raw, so callers
 * always receive a definition.
 */
namespace Communications_tool;

/// <summary>
/// The class holds no state and all content is literal text. Changing a guide means editing its
/// builder, and adding a protocol needs both a new builder and a matching case in Get. Offsets and
/// sizes are strings, so rows can show ranges like "0–1", open ends like "13…", or labels such as
/// JSON for text-based protocols. Byte positions are counted from the start of the frame.
/// </summary>
internal static class FrameFormatGuideCatalog
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "modbus tcp" or a name with trailing spaces gets
    /// the generic guide instead of the Modbus one. A null protocol matches no constant pattern and
    /// reaches the discard arm, where Raw gives it the not-selected title. The case strings must
    /// stay identical to the names the caller passes. If a protocol is renamed without updating
    /// this switch, its guide silently becomes the raw one.
    /// </summary>
    public static FrameGuideDefinition Get(string protocol)
        => protocol switch
        {
            "Modbus TCP" => ModbusTcp(),
            "EtherNet/IP" => EtherNetIp(),
            "MC" => Mc(),
            "Virtual Bus" => VirtualBus(),
            "TCP/IP Socket" => Socket(),
            _ => Raw(protocol),
        };

    /// <summary>
    /// The sizes in the Modbus rows add up to the lengths stated in the notes. A read request is 7
    /// header bytes plus 1 function code, 2 address and 2 quantity bytes, which gives 12. The
    /// header Length counts from Unit ID onward. The request sample therefore carries 00 06 (unit 1
    /// + code 1 + 4), and the response sample carries 00 07 (unit 1 + code 1 + byte count 1 + four
    /// data bytes). Address 00 2D in the sample is 45, matching the text. The response rows at 8
    /// and 8–11 describe alternative response shapes, not one frame.
    /// </summary>
    private static FrameGuideDefinition ModbusTcp() => new(
        "Modbus TCP",
        "TCP 502번 포트에서 사용하는 Modbus Application Protocol입니다. 이 프로그램은 MBAP 헤더 뒤에 Modbus PDU를 붙여 송수신합니다. 다중 바이트 정수는 모두 Big Endian입니다.",
        [
            new(
                "프레임 개요",
                "모든 Modbus TCP 프레임은 7바이트 MBAP 헤더와 기능 코드가 포함된 PDU로 구성됩니다.",
                "[Transaction ID 2] [Protocol ID 2] [Length 2] [Unit ID 1] [PDU ...]",
                Fields(
                    ("0–1", "2", "Transaction ID", "요청과 응답을 연결하는 번호. 응답은 요청의 값을 그대로 사용합니다."),
                    ("2–3", "2", "Protocol ID", "Modbus TCP에서는 0x0000이어야 합니다."),
                    ("4–5", "2", "Length", "Unit ID부터 PDU 끝까지의 바이트 수입니다."),
                    ("6", "1", "Unit ID", "대상 장치 식별 번호입니다."),
                    ("7", "1", "Function Code", "읽기·쓰기 종류를 나타냅니다. 예: 0x03은 Holding Register 읽기입니다.")),
                "바이트 위치는 프레임 시작을 0으로 센 값입니다. PDU의 나머지 필드는 기능 코드에 따라 달라집니다.",
                """
                예: 00 01 00 00 00 06 01 03 00 2D 00 02
                → Transaction 1, Unit 1, 기능 03, 주소 45부터 2개 레지스터 읽기 요청
                """),
            new(
                "송신 프레임",
                "이 프로그램에서 사용하는 대표적인 요청 형식입니다.",
                """
                읽기: [MBAP 7] [FC 1] [Start Address 2] [Quantity 2]
                쓰기: [MBAP 7] [FC 1] [Address/Start 2] [Value/Quantity 2] [Byte Count 1] [Data ...]
                """,
                Fields(
                    ("7", "1", "Function Code", "0x01/02/03/04: 읽기, 0x05/06: 단일 쓰기, 0x0F/10: 다중 쓰기입니다."),
                    ("8–9", "2", "Start Address 또는 Address", "읽기 시작 주소 또는 쓰기 대상 주소입니다."),
                    ("10–11", "2", "Quantity 또는 Value", "읽을 점수 또는 단일 쓰기 값입니다."),
                    ("12", "1", "Byte Count", "다중 쓰기에서 뒤따르는 데이터 바이트 수입니다."),
                    ("13…", "가변", "Write Data", "0x0F/0x10 다중 쓰기 값입니다. 레지스터 값은 2바이트 Big Endian입니다.")),
                "읽기 요청은 12바이트입니다. 0x05/0x06 단일 쓰기도 주소와 값을 포함한 12바이트 형식입니다. 다중 쓰기만 데이터 영역이 추가됩니다.",
                """
                예: 00 01 00 00 00 06 01 03 00 2D 00 02
                → 주소 45부터 Holding Register 2개 읽기
                """),
            new(
                "수신 프레임",
                "정상 응답은 요청의 Transaction ID·Unit ID를 유지합니다. 오류 응답은 기능 코드에 0x80을 더합니다.",
                """
                읽기 응답: [MBAP 7] [FC 1] [Byte Count 1] [Read Data ...]
                쓰기 응답: [MBAP 7] [FC 1] [Address/Start 2] [Value/Quantity 2]
                오류 응답: [MBAP 7] [FC | 0x80 1] [Exception Code 1]
                """,
                Fields(
                    ("7", "1", "Function Code", "요청 기능 코드와 같습니다. 오류 응답은 최상위 비트가 1입니다."),
                    ("8", "1", "Byte Count 또는 Exception Code", "읽기 응답에서는 데이터 바이트 수, 오류 응답에서는 예외 코드입니다."),
                    ("9…", "가변", "Read Data", "읽은 코일·입력·레지스터 데이터입니다. 레지스터는 2바이트 Big Endian입니다."),
                    ("8–11", "4", "Write Echo", "쓰기 응답에서는 대상 주소와 처리 값/수량을 그대로 되돌려줍니다.")),
                "모니터의 데이터 길이는 MBAP Length 값과 실제 프레임 길이를 비교하여 표시합니다. 0x03/0x04 응답 레지스터는 주소 순서대로 해석됩니다.",
                """
                예: 00 01 00 00 00 07 01 03 04 00 64 00 C8
                → 2개 레지스터 값 100, 200 수신
                """)
        ]);

    /// <summary>
    /// The EtherNet/IP rows are split into a 24-byte TCP encapsulation header (2+2+4+4+8+4) and the
    /// UDP cyclic I/O layout. In the UDP layout, the fixed part before the data is item count 2,
    /// address item 4, connection ID 4, packet sequence 4, data item 4 and data sequence 2, which
    /// is 20 bytes. The PC-to-robot direction adds the 4-byte run/idle header, which moves its data
    /// to offset 24. That is why the I/O Data row's offset shows two starting points. Sample bytes
    /// are written low byte first, so 65 00 is command 0x0065.
    /// </summary>
    private static FrameGuideDefinition EtherNetIp() => new(
        "EtherNet/IP",
        "이 프로그램은 EtherNet/IP의 TCP Encapsulation과 UDP Class 1 cyclic I/O를 함께 사용합니다. Encapsulation·CIP 제어 프레임은 TCP 44818번, 주기적 I/O는 UDP 2222번 계열로 전달됩니다. 정수 필드는 기본적으로 Little Endian입니다.",
        [
            new(
                "TCP Encapsulation",
                "RegisterSession, SendRRData, ForwardOpen 등 TCP 제어 프레임의 공통 외부 형식입니다.",
                "[Command 2 LE] [Length 2 LE] [Session Handle 4 LE] [Status 4 LE] [Sender Context 8] [Options 4 LE] [Encapsulation Body ...]",
                Fields(
                    ("0–1", "2", "Command", "캡슐화 명령입니다. 0x0065 RegisterSession, 0x006F SendRRData 등이 사용됩니다."),
                    ("2–3", "2", "Length", "24바이트 헤더 뒤에 오는 본문 길이입니다."),
                    ("4–7", "4", "Session Handle", "RegisterSession으로 등록된 세션 핸들입니다."),
                    ("8–11", "4", "Status", "캡슐화 처리 결과입니다. 0이면 정상입니다."),
                    ("12–19", "8", "Sender Context", "요청 추적용 8바이트 컨텍스트입니다."),
                    ("20–23", "4", "Options", "캡슐화 옵션입니다. 일반적으로 0입니다."),
                    ("24…", "가변", "Body", "명령별 데이터입니다. SendRRData 안에는 CPF와 CIP 데이터가 들어갑니다.")),
                "모니터에서 TCP 캡슐화 프레임은 24바이트 헤더를 기준으로 본문을 분리합니다.",
                """
                예: 65 00 04 00 00 00 00 00 00 00 00 00 ... 01 00 00 00
                → RegisterSession, 본문 4바이트
                """),
            new(
                "TCP/CIP 송신",
                "Class 1 연결을 열 때는 SendRRData 안의 CPF에 Forward_Open 요청을 넣습니다.",
                """
                Encapsulation 24 + [Interface Handle 4] [Timeout 2] [Item Count 2] [CPF Items ...]
                CPF: [Item Type 2] [Item Length 2] [Item Data ...]
                Forward_Open CIP: [Service 54] [Path Size] [Path] [Timeout] [O→T ID] [T→O ID] [Serial] [Vendor] [Originator Serial] [RPI/Params ...]
                """,
                Fields(
                    ("24…", "8+", "SendRRData Body", "Interface Handle, Timeout, CPF Item Count와 CPF 항목으로 구성됩니다."),
                    ("CPF", "4+", "Null Address Item", "Type 0x0000, 길이 0인 주소 항목입니다."),
                    ("CPF", "4+", "Unconnected Data Item", "Type 0x00B2. Forward_Open 등 CIP 데이터가 들어갑니다."),
                    ("CIP", "가변", "Forward_Open", "Connection Manager(클래스 0x06, 인스턴스 1)에 Assembly 100/101 연결을 요청합니다."),
                    ("CIP", "가변", "Connection Parameters", "이 프로그램은 O→T 256바이트 + 32-bit Run/Idle, T→O 256바이트 Modeless를 사용합니다.")),
                "연결 경로는 Assembly Object 클래스 0x04, Configuration 인스턴스 1, O→T 인스턴스 100, T→O 인스턴스 101입니다. 연결 종료 시 Forward_Close를 사용합니다.",
                """
                개념 예시: 6F 00 … B2 00 [Forward_Open CIP 데이터]
                → SendRRData 안에 Unconnected Data Item(0x00B2)으로 CIP 요청 전달
                """),
            new(
                "UDP Class 1 I/O",
                "연결이 성립되면 PC→Robot은 Assembly 100, Robot→PC는 Assembly 101의 주기적 I/O 프레임입니다.",
                "[Item Count 2 LE] [Connected Address Type 8002 2 LE] [Address Length 8 2 LE] [Connection ID 4 LE] [Packet Sequence 4 LE] [Connected Data Type 00B1 2 LE] [Data Length 2 LE] [Data Sequence 2 LE] [Run/Idle 4 LE, O→T만] [I/O Data ...]",
                Fields(
                    ("0–1", "2", "Item Count", "CIP Connected Data 항목 수입니다. 이 프로그램의 I/O 프레임에서는 2입니다."),
                    ("2–5", "4", "Connected Address Item", "Type 0x8002와 8바이트 주소 항목 길이입니다."),
                    ("6–9", "4", "Connection ID", "Forward_Open으로 협상한 연결 식별자입니다."),
                    ("10–13", "4", "Packet Sequence", "패킷 순번입니다."),
                    ("14–17", "4", "Connected Data Item", "Type 0x00B1과 연결 데이터 항목 길이입니다."),
                    ("18–19", "2", "Data Sequence", "I/O 데이터 순번입니다."),
                    ("20–23", "4", "Run/Idle Header", "PC→Robot O→T 프레임에만 있는 32-bit 실행 상태 헤더입니다."),
                    ("20 또는 24…", "256", "I/O Data", "Little Endian 워드 배열입니다. 송신 Assembly 100, 수신 Assembly 101입니다.")),
                "T→O 수신은 Modeless이므로 데이터가 20바이트 뒤에서 시작하고, O→T 송신은 Run/Idle 헤더 때문에 24바이트 뒤에서 시작합니다.",
                """
                송신 개념 예시: 02 00 02 80 08 00 [Connection ID 4] [Sequence 4]  B1 00 02 01 [Data Sequence 2] [Run/Idle 4] [256-byte Assembly 100]
                수신은 Run/Idle 4바이트 없이 Assembly 101 데이터가 이어집니다.
                """)
        ]);

    /// <summary>
    /// The MC rows treat the first 9 bytes as the common header and put the monitoring timer or end
    /// code at 9–10, so the total frame length is 9 plus Data Length. In the read sample, Data
    /// Length 0C 00 is 12, and 9 + 12 = 21 bytes, which is exactly the sample's length. The
    /// response sample has 06 00, meaning 2 end-code bytes plus two words, for 15 bytes. Head
    /// Device is three little-endian bytes, so D100 is 64 00 00, and command 0x0401 is written 01
    /// 04. Write data takes 2 bytes per point.
    /// </summary>
    private static FrameGuideDefinition Mc() => new(
        "MC",
        "MC Protocol 3E 프레임의 Binary 형식을 사용합니다. 이 프로그램의 MC 탭은 PC가 서버로 동작하며, 로봇의 요청을 수신한 뒤 응답합니다. 다중 바이트 값은 Little Endian입니다.",
        [
            new(
                "프레임 공통 헤더",
                "요청과 응답 모두 9바이트 헤더 뒤에 데이터가 이어집니다.",
                "[Subheader 2] [Network No. 1] [PC No. 1] [Request I/O No. 2] [Station No. 1] [Data Length 2 LE] [Reserved/Monitoring 2] [Data ...]",
                Fields(
                    ("0–1", "2", "Subheader", "요청은 50 00, 응답은 D0 00입니다."),
                    ("2", "1", "Network Number", "대상 네트워크 번호입니다."),
                    ("3", "1", "PC Number", "대상 PC 번호입니다. 기본 응답은 FF입니다."),
                    ("4–5", "2", "Request I/O Number", "요청 대상 I/O 번호입니다."),
                    ("6", "1", "Station Number", "요청 대상 국번입니다."),
                    ("7–8", "2", "Data Length", "모니터링 타이머 이후 데이터의 길이입니다."),
                    ("9–10", "2", "Monitoring/End Code", "요청에서는 모니터링 타이머, 응답에서는 종료 코드입니다.")),
                "Data Length를 기준으로 전체 길이는 9 + Data Length입니다. 요청과 응답의 Subheader로 방향을 구분합니다.",
                """
                요청 시작 예시: 50 00 00 FF FF 03 00 0C 00 10 00 ...
                → MC 3E Binary 요청, 이후 12바이트 데이터
                """),
            new(
                "요청 프레임",
                "MC 요청은 타이머 뒤에 명령·디바이스 주소·점수와 선택적 쓰기 데이터를 포함합니다.",
                "[Common Header 9] [Monitoring Timer 2 LE] [Command 2 LE] [Subcommand 2 LE] [Head Device 3 LE] [Device Code 1] [Points 2 LE] [Write Data ...]",
                Fields(
                    ("9–10", "2", "Monitoring Timer", "응답 대기 시간을 지정합니다."),
                    ("11–12", "2", "Command", "0x0401 일괄 읽기, 0x1401 일괄 쓰기입니다."),
                    ("13–14", "2", "Subcommand", "명령의 세부 동작을 지정합니다."),
                    ("15–17", "3", "Head Device", "선두 D 디바이스 주소입니다. 예: D100은 64 00 00입니다."),
                    ("18", "1", "Device Code", "디바이스 종류입니다. D 디바이스는 A8입니다."),
                    ("19–20", "2", "Points", "읽기·쓰기할 워드 점수입니다."),
                    ("21…", "2×점수", "Write Data", "0x1401 일괄 쓰기에서만 점수만큼의 워드 데이터가 이어집니다.")),
                "이 프로그램은 MC 탭의 D 영역을 워드 단위로 처리합니다. INT32/FLOAT 값은 연속된 2개 워드로 전송됩니다.",
                """
                읽기 개념 예시: 50 00 00 FF FF 03 00 0C 00 10 00 01 04 00 00 64 00 00 A8 02 00
                → 명령 0401, D100부터 2점 읽기
                """),
            new(
                "응답 프레임",
                "응답은 종료 코드 뒤에 읽기 데이터가 오거나, 쓰기 성공 시 종료 코드만 포함합니다.",
                "[Common Header 9] [End Code 2 LE] [Read Data: Word 2 LE × N]",
                Fields(
                    ("9–10", "2", "End Code", "0x0000이면 정상 처리입니다. 그 외 값은 오류 코드입니다."),
                    ("11…", "2×N", "Response Data", "일괄 읽기 응답의 워드 값입니다. 일괄 쓰기 성공 응답에는 없습니다.")),
                "응답 Data Length는 종료 코드 2바이트와 읽기 데이터 길이를 합한 값입니다. 모니터는 직전 요청의 선두 디바이스를 연결하여 D 주소로 표시합니다.",
                """
                읽기 응답 개념 예시: D0 00 00 FF FF 03 00 06 00 00 00 64 00 65 00
                → 종료 코드 0000, 워드 100·101 수신
                """)
        ]);

    /// <summary>
    /// Virtual Bus has no binary offsets. The offset column holds either "JSON", for fields common
    /// to every message, or the message type a field belongs to, and the size column holds a JSON
    /// value kind. Word values map in array order starting at InW[32]: index 0 is InW[32] and index
    /// 127 is InW[159] for the 128 words. The common layout uses an explicit "\r\n" in a normal
    /// literal. The other layouts use raw multi-line literals, whose indentation is stripped up to
    /// the closing quotes. The hello sample repeats the same address ranges as the field rows.
    /// </summary>
    private static FrameGuideDefinition VirtualBus() => new(
        "Virtual Bus",
        "Virtual Bus는 로컬 브로커와 WebSocket으로 연결되며, 프레임 본문은 UTF-8 JSON 텍스트입니다. 고정 바이너리 헤더가 아니라 type 필드로 메시지 종류를 구분합니다.",
        [
            new(
                "메시지 공통 구조",
                "WebSocket 한 메시지가 모니터의 한 프레임으로 기록됩니다. JSON의 공백·속성 순서는 달라질 수 있습니다.",
                "WebSocket Text Message → UTF-8 bytes → JSON Object\r\n{ type, role, protocol, version, wordStart, wordCount, bitStart, bitCount, ... }",
                Fields(
                    ("JSON", "문자열", "type", "hello, ready, inputSnapshot, outputSnapshot 등 메시지 종류입니다."),
                    ("JSON", "문자열", "role", "master/slave 등 송신 역할입니다."),
                    ("JSON", "문자열", "protocol", "dralara-virtual-bus 프로토콜 이름입니다."),
                    ("JSON", "정수", "version", "Virtual Bus 버전입니다. 현재 1입니다."),
                    ("JSON", "정수", "wordStart/wordCount", "워드 주소 시작 32, 개수 128입니다."),
                    ("JSON", "정수", "bitStart/bitCount", "비트 주소 시작 512, 개수 2048입니다.")),
                "워드 값은 JSON 배열의 순서대로 InW[32]부터 128워드에 대응합니다. mappedValues가 있으면 프로젝트 주소별 추가 값도 함께 전달됩니다.",
                """
                {"type":"hello","role":"master","protocol":"dralara-virtual-bus","version":1,"wordStart":32,"wordCount":128,"bitStart":512,"bitCount":2048}
                """),
            new(
                "송신 메시지",
                "테스터가 WebSocket으로 보내는 초기 인증·준비·입력 스냅샷 메시지입니다.",
                """
                hello: { type, token, role, protocol, version, address range ... }
                ready: { type, role, protocol, version, robotName, modelName, address range ... }
                inputSnapshot: { type, words[128], mappedValues }
                """,
                Fields(
                    ("JSON", "문자열", "type", "hello, ready, inputSnapshot 중 하나입니다."),
                    ("hello", "문자열", "token", "로컬 브로커가 발급한 페어링 토큰입니다."),
                    ("inputSnapshot", "배열", "words", "테스터 입력 스냅샷 128개 워드입니다. OLP 기준 InW 영역으로 사용됩니다."),
                    ("inputSnapshot", "객체", "mappedValues", "Remote IO 등 프로젝트 주소별 값을 담는 선택 항목입니다."),
                    ("ready", "문자열", "robotName/modelName", "연결 준비 상태에서 표시할 로봇·모델 정보입니다.")),
                "송신 데이터는 20Hz 주기로 inputSnapshot이 전송될 수 있습니다. token은 연결 시작 시에만 사용하며, 가이드 예시는 보안을 위해 실제 토큰을 포함하지 않습니다.",
                """
                {"type":"inputSnapshot","words":[0,1,0,...],"mappedValues":{"In[512]":1,"InW[32]":1}}
                """),
            new(
                "수신 메시지",
                "OLP 런타임은 hello와 outputSnapshot을 보내며, 테스터는 outputSnapshot의 값을 화면에 반영합니다.",
                """
                hello: { type, role, protocol, version, robotName, modelName, address range ... }
                outputSnapshot: { type, words[128], mappedValues }
                """,
                Fields(
                    ("JSON", "문자열", "type", "hello 또는 outputSnapshot입니다."),
                    ("outputSnapshot", "배열", "words", "OLP 출력 스냅샷 128개 워드입니다. 테스터 화면의 OutW/Out 영역에 반영됩니다."),
                    ("outputSnapshot", "객체", "mappedValues", "프로젝트가 제공한 Out/OutW 주소별 값입니다."),
                    ("hello", "문자열", "robotName/modelName", "연결된 OLP 프로젝트의 로봇·모델 정보입니다.")),
                "JSON 속성에 없는 선택 항목은 오류가 아니며, type과 words가 있는 outputSnapshot만 데이터 스냅샷으로 처리합니다.",
                """
                {"type":"outputSnapshot","words":[10,0,0,...],"mappedValues":{"Out[512]":1,"OutW[32]":10}}
                """)
        ]);

    /// <summary>
    /// The Socket guides describe only the payload, since nothing is added around user data. Sizes
    /// follow the chosen input kind: a numeric value is 4 bytes, and the table is 256 values of 4
    /// bytes each, so 1024 bytes at offsets 0…1023. The samples trace byte order. Int32 100 is hex
    /// 64, written 64 00 00 00 in little-endian and 00 00 00 64 in big-endian, which is the
    /// reversal the note describes. The ASCII samples map one character to one byte, so "START"
    /// yields five bytes. The receive section states that one monitor entry equals one read result,
    /// not one sent message.
    /// </summary>
    private static FrameGuideDefinition Socket() => new(
        "TCP/IP Socket",
        "TCP/IP Socket 탭은 별도의 프레임 헤더를 추가하지 않고 입력 데이터를 그대로 TCP 스트림에 씁니다. 따라서 프레임 경계는 상대 장치의 약속에 따르며, 모니터의 한 항목은 한 번의 Read/Write 데이터 묶음입니다.",
        [
            new(
                "프레임 개요",
                "고정된 프로토콜 헤더나 길이 필드는 없습니다. 사용자가 선택한 데이터 형식이 애플리케이션 데이터가 됩니다.",
                "TCP byte stream → application-defined payload\r\nString: ASCII bytes\r\nInt32/Float: 4-byte value\r\nHex: 입력한 byte sequence\r\nTable: 256 × 4-byte values = 1024 bytes",
                Fields(
                    ("0…", "가변", "Payload", "String, Int32, Float, Hex 또는 표 데이터의 원본 바이트입니다."),
                    ("전체", "가변", "Byte Order", "Int32/Float는 Little Endian 또는 Big Endian을 선택할 수 있습니다. String/Hex는 그대로 전송합니다."),
                    ("전체", "가변", "Frame Boundary", "TCP는 스트림이므로 송신 1회가 수신 1회라는 보장은 없습니다.")),
                "수신 데이터는 TCP Read에서 얻은 바이트 묶음 그대로 모니터에 기록됩니다. 상대 장치가 길이·구분자·고정 크기 규칙을 사용한다면 그 규칙을 별도로 맞춰야 합니다.",
                """
                String 예시: ASCII `START` → 53 54 41 52 54
                Int32 100(Big Endian): 00 00 00 64
                Hex 예시: 입력 `AA 01 FF` → AA 01 FF
                """),
            new(
                "송신 데이터",
                "송신 버튼의 현재 입력 형식에 따라 payload를 만들고 TCP 스트림에 그대로 기록합니다.",
                """
                String → Encoding.ASCII.GetBytes(text)
                Int32 → 4-byte signed integer
                Float → 4-byte IEEE 754 single
                Hex → 입력한 각 16진수 byte
                Table → 256개 값 × 4 bytes
                """,
                Fields(
                    ("0…", "문자열 길이", "String", "ASCII 문자 바이트를 그대로 전송합니다."),
                    ("0–3", "4", "Int32", "부호 있는 32비트 정수입니다."),
                    ("0–3", "4", "Float", "IEEE 754 32비트 부동소수점입니다."),
                    ("0…", "입력 수", "Hex", "공백으로 구분한 16진수 바이트입니다."),
                    ("0…1023", "1024", "Table Data", "Int32 또는 Float 256개를 연속 배치합니다.")),
                "Endian을 Big Endian으로 선택하면 숫자형 값의 바이트 배열을 뒤집습니다. String과 Hex는 Endian 선택의 영향을 받지 않습니다.",
                """
                Int32 100 Little Endian: 64 00 00 00
                Float 1.0 Little Endian: 00 00 80 3F
                """),
            new(
                "수신 데이터",
                "수신은 정해진 프로토콜 헤더를 해석하지 않고 원본 byte stream을 표시합니다.",
                "TCP Read result → [received bytes ...]\r\nText mode: printable bytes are shown as ASCII\r\nBinary mode: bytes are shown as HEX",
                Fields(
                    ("0…", "Read 결과", "Received Bytes", "한 번의 NetworkStream.Read에서 반환된 데이터입니다."),
                    ("0…", "가변", "Decoded View", "화면의 수신 표는 선택한 Int32/Float 타입과 Endian으로 4바이트 단위 해석을 시도합니다.")),
                "상대 장치가 고정 길이·길이 필드·STX/ETX·개행 등의 규칙을 사용한다면 이 가이드의 payload 영역에 그 규칙을 적용해 확인해야 합니다. 현재 Socket 모니터는 자동으로 프레임을 재조립하지 않습니다.",
                """
                수신 `48 45 4C 4C 4F` → printable ASCII `HELLO`
                수신 `64 00 00 00`(Little Endian Int32) → 100
                """)
        ]);

    /// <summary>
    /// Used for any name Get does not recognise. A null, empty or whitespace-only name gets the
    /// not-selected title; any other name is echoed as the title, so the user still sees what was
    /// selected. The result always has exactly one section with a single field row covering the
    /// whole frame. Its example column holds text saying there is no sample, not a frame. This
    /// method must keep accepting null, because the switch in Get passes null straight through.
    /// </summary>
    private static FrameGuideDefinition Raw(string protocol) => new(
        string.IsNullOrWhiteSpace(protocol) ? "프로토콜 미선택" : protocol,
        "현재 선택된 프로토콜에 대한 별도 포맷 정의가 없습니다.",
        [new("원본 데이터", "프로토콜이 선택되면 해당 프로토콜의 가이드가 표시됩니다.", "Raw bytes",
            Fields(("0…", "가변", "Raw Data", "해석되지 않은 원본 바이트입니다.")),
            "프레임 모니터를 프로토콜 버튼으로 연 뒤 다시 확인해 주세요.",
            "예시 없음")]);

    /// <summary>
    /// Converts the tuple rows into FrameGuideField objects in the order given, so the table shows
    /// rows exactly as each builder lists them. The tuple element names are only for readability;
    /// the four strings are passed positionally as offset, size, name and description. ToArray
    /// materializes the rows immediately, so enumerating the returned list does not rerun the
    /// projection. An empty call would yield an empty list, but every call in this class passes at
    /// least one row.
    /// </summary>
    private static IReadOnlyList<FrameGuideField> Fields(params (string Offset, string Size, string Name, string Description)[] fields)
        => fields.Select(field => new FrameGuideField(field.Offset, field.Size, field.Name, field.Description)).ToArray();
}
