/*
 * Issue 3 tests of the frame monitor window and its frame guide window, driven through their
 * public members and controls. Frames are added from a worker thread, as the links add them.
 */
namespace Communications_tool.Tests;

/// <summary>
/// Drives FrameMonitorForm through its public members and the private grids that Ui.Field reaches:
/// frames are added with AddFrame from a pool thread, and the test pumps messages until the rows
/// appear. The tests check the numbered, coloured rows and how a reply row takes its request's
/// addresses. They check which frames are dropped (window not yet shown, capture off, another
/// protocol) and that SwitchProtocol clears the list. They also check that shutdown can be called
/// twice and that the guide popup lays out its sections, tables and CRLF text.
/// </summary>
public class FrameMonitorFormTests
{
    private const string ModbusRequest = "00 01 00 00 00 06 01 03 00 2D 00 02";
    private const string ModbusReply = "00 01 00 00 00 07 01 03 04 00 64 00 C8";
    private const string McReadRequest = "50 00 00 FF FF 03 00 0C 00 10 00 01 04 00 00 64 00 00 A8 02 00";
    private const string McReadReply = "D0 00 00 FF FF 03 00 06 00 00 00 64 00 65 00";

    /// <summary>
    /// The protocol is chosen before Show, and the window must be shown for added frames to be
    /// kept.
    /// </summary>
    private static void WithMonitor(string protocol, Action<FrameMonitorForm, DataGridView> body) => Ui.Run(() =>
    {
        using var form = new FrameMonitorForm();
        Assert.True(form.SwitchProtocol(protocol));
        form.Show();
        body(form, Ui.Field<DataGridView>(form, "frameGrid"));
    });

    /// <summary>
    /// Wait only waits for AddFrame to return, not for the row, so callers pump with Ui.PumpUntil
    /// before reading the grid.
    /// </summary>
    private static void Add(FrameMonitorForm form, string protocol, FrameDirection direction, string frame)
        => Task.Run(() => form.AddFrame(protocol, direction, FrameMonitorDecoder.ParseHex(frame), "TCP")).Wait();

    private static object Cell(DataGridView grid, int row, int column) => grid.Rows[row].Cells[column].Value;

    [Fact]
    public void AddedFrameBecomesANumberedDecodedRowWithItsFields() => WithMonitor("MC", (form, grid) =>
    {
        Add(form, "MC", FrameDirection.Receive, McReadRequest);
        Assert.True(Ui.PumpUntil(() => grid.Rows.Count == 1));

        // Column 0 is the 1-based row number as an int, and column 1 is the time as HH:mm:ss.fff.
        Assert.Equal(1, Cell(grid, 0, 0));
        Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3}$", (string)Cell(grid, 0, 1));
        Assert.Equal("수신", Cell(grid, 0, 2));
        Assert.Equal("요청 · 일괄 읽기 · D100~D101 · 2점", Cell(grid, 0, 4));
        Assert.Equal("정상", Cell(grid, 0, 6));
        Assert.Equal(FrameMonitorColors.ForDirection(FrameDirection.Receive), grid.Rows[0].DefaultCellStyle.BackColor);

        // Selecting the row fills fieldGrid, where column 0 holds the field name and column 4 its
        // value.
        grid.Rows[0].Selected = true;
        var fields = Ui.Field<DataGridView>(form, "fieldGrid").Rows.Cast<DataGridViewRow>();
        Assert.Contains(fields, r => (string)r.Cells[0].Value == "선두 디바이스" && (string)r.Cells[4].Value == "D100");

        Ui.Find<Button>(form, "상세 보기").PerformClick();
        // The detail window opens as an owned form, and its title uses the row number.
        using var detail = Assert.Single(form.OwnedForms);
        Assert.Equal("핵심 데이터 상세 - #1", detail.Text);
    });

    [Theory]
    // The PC is the Modbus master and the MC server, so their requests go opposite ways.
    [InlineData("Modbus TCP", FrameDirection.Transmit, ModbusRequest, ModbusReply, "주소45=100, 주소46=200")]
    [InlineData("MC", FrameDirection.Receive, McReadRequest, McReadReply, "D100=100, D101=101")]
    public void ReplyRowShowsItsRequestsAddresses(string protocol, FrameDirection requestDirection, string request, string reply, string replyData)
        => WithMonitor(protocol, (form, grid) =>
    {
        Add(form, protocol, requestDirection, request);
        // The reply goes in the opposite direction to the request, so the window pairs it with the
        // open request.
        Add(form, protocol, requestDirection == FrameDirection.Transmit ? FrameDirection.Receive : FrameDirection.Transmit, reply);
        Assert.True(Ui.PumpUntil(() => grid.Rows.Count == 2));

        Assert.Equal(replyData, Cell(grid, 1, 5));
    });

    [Fact]
    public void FramesAreDroppedBeforeTheWindowOpensWhileCaptureIsOffAndForAnotherProtocol() => Ui.Run(() =>
    {
        using var form = new FrameMonitorForm();
        form.SwitchProtocol("Modbus TCP");
        Add(form, "Modbus TCP", FrameDirection.Transmit, ModbusRequest);
        form.Show();
        var grid = Ui.Field<DataGridView>(form, "frameGrid");

        var capture = Ui.Find<CheckBox>(form, "캡처");
        capture.Checked = false;
        Assert.False(form.CaptureEnabled);
        Add(form, "Modbus TCP", FrameDirection.Transmit, ModbusRequest);
        capture.Checked = true;
        Add(form, "MC", FrameDirection.Receive, McReadRequest);
        Add(form, "Modbus TCP", FrameDirection.Receive, ModbusReply);

        // Frames reach the window in the order they were added, so the last one comes last.
        Assert.True(Ui.PumpUntil(() => grid.Rows.Count > 0));
        // Of the four frames, the first comes before Show, the second while capture is off and the
        // third is MC on a Modbus window. Only the Modbus reply is kept.
        Assert.Equal(1, grid.Rows.Count);
        Assert.Equal("수신", Cell(grid, 0, 2));
    });

    [Fact]
    public void SwitchingProtocolClearsTheListAndABlankNameIsRefused() => WithMonitor("Modbus TCP", (form, grid) =>
    {
        Add(form, "Modbus TCP", FrameDirection.Transmit, ModbusRequest);
        Assert.True(Ui.PumpUntil(() => grid.Rows.Count == 1));

        Assert.True(form.SwitchProtocol("EtherNet/IP"));
        // Switching protocol clears both the frame list and the field table.
        Assert.Equal(0, grid.Rows.Count);
        Assert.Equal(0, Ui.Field<DataGridView>(form, "fieldGrid").Rows.Count);
        Assert.Equal("Frame Monitor - EtherNet/IP", form.Text);

        // A blank name returns false and leaves the current protocol and title unchanged.
        Assert.False(form.SwitchProtocol(" "));
        Assert.Equal("Frame Monitor - EtherNet/IP", form.Text);
    });

    [Fact]
    public void CloseForApplicationExitStopsCaptureAndMayRunAgain() => WithMonitor("MC", (form, grid) =>
    {
        form.CloseForApplicationExit();
        Assert.False(form.CaptureEnabled);
        Assert.True(Ui.PumpUntil(() => form.IsDisposed));
        // A second call after the form is disposed must not throw.
        form.CloseForApplicationExit();
    });

    [Fact]
    public void GuideWindowShowsTheSectionsOfTheProtocol() => WithMonitor("Modbus TCP", (form, grid) =>
    {
        Ui.Find<Button>(form, "프레임 가이드").PerformClick();
        using var guide = Assert.IsType<FrameGuidePopup>(Assert.Single(form.OwnedForms));

        var texts = Ui.All<Label>(guide).Select(label => label.Text).ToList();
        string[] titles = ["프레임 개요", "송신 프레임", "수신 프레임"];
        // The first label is the protocol name, and the section titles appear in catalog order.
        Assert.Equal("Modbus TCP", texts[0]);
        Assert.Equal(titles, texts.Where(titles.Contains));

        var tables = Ui.All<DataGridView>(guide).ToList();
        Assert.Equal(3, tables.Count);
        // Column 2 of the first table holds the field names of the MBAP header and function code.
        Assert.Equal(new[] { "Transaction ID", "Protocol ID", "Length", "Unit ID", "Function Code" },
            tables[0].Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[2].Value));

        // Layout and example texts come with lone LF breaks and are shown as CRLF lines.
        var boxes = Ui.All<TextBox>(guide).Select(box => box.Text).ToList();
        // The second box is the send frame's example, whose lone LF is shown as CRLF.
        Assert.Contains("00 2D 00 02\r\n→ Transaction 1", boxes[1]);
        Assert.All(boxes, text => Assert.DoesNotMatch("[^\r]\n", text));
    });
}
