/*
 * Draws a frame's bytes as a 16-column grid of coloured cells. Each cell holds either one byte or,
 * inside the decoder's word data field, a byte pair shown as one word. SetEntry and DisplayWords
 * update the state, recompute the scroll area and repaint. GetDisplayUnitCount and OnPaint step
 * through the data the same way through IsWordStart, so the scroll size matches the cells that are
 * painted. A cell's colour comes from the category of the last field that covers its first byte.
 */
namespace Communications_tool;

/// <summary>
/// Lightweight hex map with 16 byte cells and optional PLC word/decimal view.
/// </summary>
public sealed class FrameByteMapControl : Panel
{
    private const int Columns = 16;
    private const int CellWidth = 48;
    private const int CellHeight = 42;
    private FrameMonitorEntry? entry;
    private bool displayDecimal = true;
    private bool displayWords = true;

    public FrameByteMapControl()
    {
        DoubleBuffered = true;
        AutoScroll = true;
        BackColor = Color.White;
        BorderStyle = BorderStyle.FixedSingle;
        Padding = new Padding(8);
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
    }

    public bool DisplayDecimal
    {
        get => displayDecimal;
        set { if (displayDecimal != value) { displayDecimal = value; Invalidate(); } }
    }

    public bool DisplayWords
    {
        get => displayWords;
        // Word grouping changes how many cells there are, so the scroll size is recomputed here,
        // while DisplayDecimal only changes cell text.
        set { if (displayWords != value) { displayWords = value; UpdateScrollSize(); Invalidate(); } }
    }

    public void SetEntry(FrameMonitorEntry? value)
    {
        entry = value;
        UpdateScrollSize();
        Invalidate();
    }

    private void UpdateScrollSize()
    {
        int unitCount = GetDisplayUnitCount();
        // Ceiling division: 20 units give 2 rows, and an empty frame still reserves one row.
        int rows = Math.Max(1, (unitCount + Columns - 1) / Columns);
        AutoScrollMinSize = new Size(Columns * CellWidth + Padding.Horizontal, rows * CellHeight + Padding.Vertical);
    }

    private int GetDisplayUnitCount()
    {
        if (entry == null || entry.Data.Length == 0) return 0;
        int index = 0; int count = 0;
        while (index < entry.Data.Length)
        {
            // This mirrors the stepping in OnPaint, for example 10 bytes with a data field at
            // offset 4 and length 6 give 4 single bytes and 3 words, so 7 units.
            index += IsWordStart(index) ? 2 : 1;
            count++;
        }
        return count;
    }

    private bool IsWordStart(int offset)
    {
        // The last byte of the data can never start a word because it has no partner byte.
        if (!displayWords || entry == null || offset < 0 || offset + 1 >= entry.Data.Length) return false;
        var dataField = FrameMonitorDecoder.GetWordDataField(entry);
        if (dataField == null) return false;
        int end = Math.Min(entry.Data.Length, dataField.Offset + dataField.Length);
        // A word starts only at an even distance from the field start, and only where both of its
        // bytes lie inside the field, for example a field at offset 4 with length 5 gives words at
        // 4 and 6 and a single byte at 8.
        return offset >= dataField.Offset && offset + 1 < end && (offset - dataField.Offset) % 2 == 0;
    }

    /// <summary>
    /// LastOrDefault lets a later field win where fields overlap, and a zero-length field still
    /// claims its one starting byte.
    /// </summary>
    private FrameMonitorField? GetFieldAt(int offset)
        => entry?.Fields.LastOrDefault(field => offset >= field.Offset &&
                                                offset < field.Offset + Math.Max(1, field.Length));

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // AutoScrollPosition is negative when scrolled, so adding it moves the drawing up and
        // left.
        var scroll = AutoScrollPosition;
        int originX = scroll.X + Padding.Left;
        int originY = scroll.Y + Padding.Top;

        if (entry == null || entry.Data.Length == 0)
        {
            using var brush = new SolidBrush(Color.DarkGray);
            e.Graphics.DrawString("선택된 프레임이 없습니다.", Font, brush, originX + 4, originY + 4);
            return;
        }

        using var smallFont = new Font(Font.FontFamily, 8F);
        using var font = new Font(Font.FontFamily, 11F, FontStyle.Bold);
        int displayIndex = 0;
        int wordIndex = 0;
        int offset = 0;
        while (offset < entry.Data.Length)
        {
            bool isWord = IsWordStart(offset);
            int unitLength = isWord ? 2 : 1;
            int col = displayIndex % Columns;
            int row = displayIndex / Columns;
            var cell = new Rectangle(originX + col * CellWidth, originY + row * CellHeight, CellWidth - 2, CellHeight - 2);

            using var fill = new SolidBrush(FrameMonitorColors.ForCategory(GetFieldAt(offset)?.Category));
            e.Graphics.FillRectangle(fill, cell);
            using var border = new Pen(Color.Gray);
            e.Graphics.DrawRectangle(border, cell);

            string header;
            string value;
            if (isWord)
            {
                ushort word = FrameMonitorDecoder.ReadDisplayWord(entry, offset);
                // For MC frames with a head device, the label counts D devices from the head, for
                // example head 100 gives D102 for the third word.
                header = entry.Protocol == "MC" && entry.McHeadDevice.HasValue
                    ? $"D{entry.McHeadDevice.Value + (uint)wordIndex}"
                    : $"Word{wordIndex + 1}";
                value = displayDecimal ? word.ToString(System.Globalization.CultureInfo.InvariantCulture) : word.ToString("X4");
                wordIndex++;
            }
            else
            {
                var dataField = FrameMonitorDecoder.GetWordDataField(entry);
                // Single bytes inside the data field are labelled relative to the field start, and
                // all other bytes use their absolute offset in the frame.
                header = dataField != null && offset >= dataField.Offset && offset < dataField.Offset + Math.Max(0, dataField.Length)
                    ? $"B{offset - dataField.Offset}"
                    : offset.ToString(System.Globalization.CultureInfo.InvariantCulture);
                value = displayDecimal ? entry.Data[offset].ToString(System.Globalization.CultureInfo.InvariantCulture) : entry.Data[offset].ToString("X2");
            }
            TextRenderer.DrawText(e.Graphics, header, smallFont, new Point(cell.X + 3, cell.Y + 2), Color.DimGray);
            TextRenderer.DrawText(e.Graphics, value, font, new Point(cell.X + 3, cell.Y + 17), Color.Black);

            offset += unitLength;
            displayIndex++;
        }
    }
}
