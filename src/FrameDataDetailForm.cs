/*
 * Builds a dialog with a label that summarises one frame and a read-only grid whose layout is
 * chosen in the constructor. MC frames with decoded words get one row per word with D-device
 * addresses. Otherwise, a frame for which the decoder reports a word data field gets one row per
 * byte or byte pair from that field. Any other frame lists its decoded protocol fields. Each
 * populate method adds its own columns before its rows, so exactly one of them may run for the
 * grid.
 */
namespace Communications_tool;

/// <summary>
/// Modeless details table for the protocol fields or PLC data byte pairs.
/// </summary>
public sealed class FrameDataDetailForm : Form
{
    private readonly DataGridView detailGrid;

    public FrameDataDetailForm(FrameMonitorEntry entry)
    {
        Text = $"핵심 데이터 상세 - #{entry.Number}";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 700);
        MinimumSize = new Size(760, 450);
        AutoScaleMode = AutoScaleMode.Font;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(8) };
        // The fixed 72-pixel row holds the three text lines of the summary label.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var summary = new Label
        {
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            Font = new Font(Font, FontStyle.Bold),
            Text = $"프레임 #{entry.Number} · {entry.DirectionText} · {entry.Transport}\r\n{entry.Summary}\r\n{entry.DataSummary}"
        };
        layout.Controls.Add(summary, 0, 0);

        detailGrid = CreateDetailGrid();
        layout.Controls.Add(detailGrid, 0, 1);
        Controls.Add(layout);

        // Decoded MC words take precedence, and the return keeps the field-based layouts from
        // adding a second set of columns.
        if (entry.McWords.Count > 0)
        {
            PopulateMcWords(entry);
            return;
        }

        var dataField = FrameMonitorDecoder.GetWordDataField(entry);
        if (dataField != null) PopulateProtocolData(entry, dataField);
        else PopulateFields(entry);
    }

    internal static DataGridView CreateDetailGrid()
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoGenerateColumns = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.Fixed3D,
            EnableHeadersVisualStyles = false
        };
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(230, 234, 240);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(247, 249, 252);
        return grid;
    }

    private void PopulateMcWords(FrameMonitorEntry entry)
    {
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "순번", FillWeight = 55 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "주소", FillWeight = 95 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "십진 값", FillWeight = 90 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "HEX 값", FillWeight = 90 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "원본 바이트", FillWeight = 110 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "구분", FillWeight = 110 });
        for (int i = 0; i < entry.McWords.Count; i++)
        {
            ushort value = entry.McWords[i];
            string address = entry.McHeadDevice.HasValue ? $"D{entry.McHeadDevice.Value + (uint)i}" : $"Word {i}";
            // Command 0x1401 frames are marked as write values when they are the request (only a
            // reply has an end code) and as write confirmations otherwise, and every other command
            // is marked as read values.
            detailGrid.Rows.Add(i + 1, address, value.ToString(System.Globalization.CultureInfo.InvariantCulture), $"0x{value:X4}", GetWordRawBytes(entry, i), entry.McCommand == 0x1401 ? entry.McEndCode == null ? "쓰기 값" : "쓰기 확인" : "읽기 값");
        }
    }
    private void PopulateFields(FrameMonitorEntry entry)
    {
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "항목", FillWeight = 125 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "시작 바이트", FillWeight = 70 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "길이", FillWeight = 55 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "원본 HEX", FillWeight = 180 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "해석 값", FillWeight = 220 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "의미", FillWeight = 220 });

        foreach (var field in entry.Fields)
            detailGrid.Rows.Add(field.Name, field.Offset, field.Length, field.RawValue, field.Value, field.Meaning);

        // A frame with no decoded fields still gets one row that shows the whole frame in hex.
        if (entry.Fields.Count == 0)
            detailGrid.Rows.Add("원본 데이터", 0, entry.Data.Length, FrameMonitorDecoder.ToHex(entry.Data), "-", "해석 가능한 필드가 없습니다.");
    }

    private void PopulateProtocolData(FrameMonitorEntry entry, FrameMonitorField dataField)
    {
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "순번", FillWeight = 55 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "표시 주소", FillWeight = 95 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "십진 값", FillWeight = 90 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "HEX 값", FillWeight = 90 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "원본 바이트", FillWeight = 110 });
        detailGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "구분", FillWeight = 110 });

        // The field range is clamped to the data, so a field that runs past the frame's end only
        // lists the bytes that exist.
        int start = Math.Max(0, dataField.Offset);
        int end = Math.Min(entry.Data.Length, dataField.Offset + Math.Max(0, dataField.Length));
        // EtherNet/IP data and Modbus functions 0x03, 0x04, 0x06 and 0x10 are shown as byte pairs,
        // and the data of any other function is listed one byte per row.
        bool isWordByteStream = entry.Protocol == "EtherNet/IP" ||
                                (entry.ModbusFunction is 0x03 or 0x04 or 0x06 or 0x10);
        int displayIndex = 0;
        for (int offset = start; offset < end;)
        {
            // An odd trailing byte at the end of the range is shown as a single byte.
            bool isWord = isWordByteStream && offset + 1 < end;
            int unitLength = isWord ? 2 : 1;
            ushort value = isWord ? FrameMonitorDecoder.ReadDisplayWord(entry, offset)
                                  : (ushort)entry.Data[offset];
            string displayAddress = isWord ? $"Word{displayIndex + 1}" : $"B{displayIndex}";
            // With a known Modbus start address, the label counts from it by display unit, for
            // example start 40 gives 주소42 for the third row.
            if (entry.Protocol == "Modbus TCP" && entry.ModbusStartAddress.HasValue)
                displayAddress = $"주소{entry.ModbusStartAddress.Value + displayIndex}";
            string hex = isWord ? $"0x{value:X4}" : $"0x{value:X2}";
            string raw = FrameMonitorDecoder.ToHex(entry.Data.Skip(offset).Take(unitLength).ToArray());
            detailGrid.Rows.Add(displayIndex + 1, displayAddress, value, hex, raw, entry.DirectionText);
            offset += unitLength;
            displayIndex++;
        }
    }

    private static string GetWordRawBytes(FrameMonitorEntry entry, int index)
    {
        // Word data is read at fixed frame offsets, starting at byte 21 for a 0x1401 write request
        // and at byte 11 otherwise, so word 3 of a read response sits at bytes 17 and 18.
        int low = entry.McEndCode == null && entry.McCommand == 0x1401
            ? 21 + index * 2
            : 11 + index * 2;
        // When the word's second byte lies beyond the frame, placeholder text is shown in place of
        // the raw bytes.
        return low + 1 < entry.Data.Length
            ? $"{entry.Data[low]:X2} {entry.Data[low + 1]:X2}"
            : "응답 확인";
    }
}
