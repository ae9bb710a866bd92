/*
 * The frame monitor window that all protocol tabs share. SwitchProtocol points it at one protocol;
 * AddFrame, called from the links' worker threads, decodes each frame of that protocol there and
 * posts it to the UI thread, where it is numbered, paired with its request and appended to the
 * frame list. Selecting a row shows its bytes in the byte map and its decoded fields in a table.
 * Buttons open the data details of the selected frame and the frame guide of the protocol.
 */
namespace Communications_tool;

internal sealed class FrameMonitorForm : Form
{
    private readonly DataGridView frameGrid;
    private readonly DataGridView fieldGrid;
    private readonly FrameByteMapControl byteMap;
    // Both are read by the worker threads that call AddFrame.
    private volatile bool captureEnabled = true;
    private volatile string? protocol;
    private int nextNumber = 1;
    private FrameMonitorEntry? lastModbusRequest;
    private FrameMonitorEntry? lastMcRequest;

    public FrameMonitorForm()
    {
        Text = "Frame Monitor";
        Size = new Size(1000, 900);
        MinimumSize = new Size(800, 500);

        var capture = new CheckBox { Text = "캡처", Checked = true, AutoSize = true, Margin = new Padding(5, 8, 15, 5) };
        capture.CheckedChanged += (_, _) => captureEnabled = capture.Checked;
        var showDecimal = new CheckBox { Text = "10진수 표시", Checked = true, AutoSize = true, Margin = new Padding(5, 8, 5, 5) };
        showDecimal.CheckedChanged += (_, _) => byteMap.DisplayDecimal = showDecimal.Checked;
        var showWords = new CheckBox { Text = "워드 단위 표시", Checked = true, AutoSize = true, Margin = new Padding(5, 8, 15, 5) };
        showWords.CheckedChanged += (_, _) => byteMap.DisplayWords = showWords.Checked;
        var detail = new Button { Text = "상세 보기", AutoSize = true };
        detail.Click += (_, _) =>
        {
            if (SelectedEntry() is FrameMonitorEntry entry)
                new FrameDataDetailForm(entry).Show(this);
        };
        var guide = new Button { Text = "프레임 가이드", AutoSize = true };
        guide.Click += (_, _) => new FrameGuidePopup(protocol ?? "").Show(this);

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        toolbar.Controls.AddRange(new Control[] { capture, showDecimal, showWords, detail, guide });

        frameGrid = CreateGrid(("No.", 40), ("시간", 80), ("구분", 45), ("전송", 100), ("요약", 220), ("데이터", 220), ("상태", 120));
        frameGrid.SelectionChanged += (_, _) => ShowSelected();
        fieldGrid = CreateGrid(("항목", 100), ("시작 바이트", 55), ("길이", 45), ("원본 HEX", 120), ("해석 값", 140), ("의미", 140));
        byteMap = new FrameByteMapControl { Dock = DockStyle.Fill };

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(6) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(frameGrid, 0, 1);
        layout.Controls.Add(byteMap, 0, 2);
        layout.Controls.Add(fieldGrid, 0, 3);
        Controls.Add(layout);
    }

    public bool CaptureEnabled => captureEnabled;

    public bool SwitchProtocol(string protocol)
    {
        if (string.IsNullOrWhiteSpace(protocol)) return false;
        if (protocol == this.protocol) return true;

        this.protocol = protocol;
        Text = "Frame Monitor - " + protocol;
        frameGrid.Rows.Clear();
        nextNumber = 1;
        lastModbusRequest = null;
        lastMcRequest = null;
        ShowSelected();
        return true;
    }

    public void AddFrame(string protocol, FrameDirection direction, byte[] data, string transport)
    {
        if (!captureEnabled || protocol != this.protocol || IsDisposed || !IsHandleCreated) return;
        // Decoding here copies the bytes before the caller reuses its buffer and stamps the capture
        // time; BeginInvoke does not wait, because some callers hold a lock.
        FrameMonitorEntry entry = FrameMonitorDecoder.Decode(protocol, direction, data, transport);
        BeginInvoke(new Action(() => AppendFrame(entry)));
    }

    public void CloseForApplicationExit()
    {
        captureEnabled = false;
        if (!IsDisposed) Close();
    }

    private void AppendFrame(FrameMonitorEntry entry)
    {
        // A frame posted before a protocol switch belongs to the list that was cleared.
        if (IsDisposed || entry.Protocol != protocol) return;
        entry.Number = nextNumber++;
        PairWithRequest(entry);
        string status = string.IsNullOrEmpty(entry.Error) ? entry.Status : entry.Status + ": " + entry.Error;
        // The row carries its entry before it is added, because adding the first row selects it.
        var row = new DataGridViewRow { Tag = entry };
        row.CreateCells(frameGrid, entry.Number, entry.Timestamp.ToString("HH:mm:ss.fff"), entry.DirectionText,
            entry.Transport, entry.Summary, entry.DataSummary, status);
        row.DefaultCellStyle.BackColor = FrameMonitorColors.ForDirection(entry.Direction);
        frameGrid.Rows.Add(row);
    }

    private void PairWithRequest(FrameMonitorEntry entry)
    {
        if (entry.Protocol == "Modbus TCP")
        {
            // The PC is the Modbus master and sends one request at a time; the attach call itself
            // skips a reply whose transaction ID is not the request's.
            if (entry.Direction == FrameDirection.Transmit) lastModbusRequest = entry;
            else if (lastModbusRequest != null) FrameMonitorDecoder.AttachModbusResponseContext(entry, lastModbusRequest);
        }
        else if (entry.Protocol == "MC")
        {
            // The PC is the MC server, so requests arrive received: only the decoded shape tells
            // them apart, and only a reply has an end code.
            if (entry.McHeadDevice != null && entry.McEndCode == null) lastMcRequest = entry;
            else if (entry.McEndCode != null && lastMcRequest != null) FrameMonitorDecoder.AttachMcResponseContext(entry, lastMcRequest);
        }
    }

    private FrameMonitorEntry? SelectedEntry()
        => frameGrid.SelectedRows.Count > 0 ? frameGrid.SelectedRows[0].Tag as FrameMonitorEntry : null;

    private void ShowSelected()
    {
        FrameMonitorEntry? entry = SelectedEntry();
        byteMap.SetEntry(entry);
        fieldGrid.Rows.Clear();
        if (entry == null) return;
        foreach (var field in entry.Fields)
        {
            int index = fieldGrid.Rows.Add(field.Name, field.Offset, field.Length, field.RawValue, field.Value, field.Meaning);
            fieldGrid.Rows[index].DefaultCellStyle.BackColor = FrameMonitorColors.ForCategory(field.Category);
        }
    }

    private static DataGridView CreateGrid(params (string Header, float Weight)[] columns)
    {
        // The same read-only table as the details window; a row's own tint wins over its
        // alternating colour.
        DataGridView grid = FrameDataDetailForm.CreateDetailGrid();
        foreach (var (header, weight) in columns)
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, FillWeight = weight, SortMode = DataGridViewColumnSortMode.NotSortable });
        return grid;
    }
}
