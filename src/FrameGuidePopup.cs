/*
 * The frame guide window and the immutable records of a guide: each section holds optional texts
 * and a list of fields, each field giving offset, length, name and description. The window lists
 * the guide FrameFormatGuideCatalog gives for a protocol from top to bottom: the protocol and its
 * description, then per section its title, summary, layout, field table, notes and example.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Communications_tool
{
    internal sealed record FrameGuideSection(
        string? Title,
        string? Summary,
        string? Layout,
        IReadOnlyList<FrameGuideField> Fields,
        string? Notes,
        string? Example
    );

    internal sealed record FrameGuideField(
        string? Offset,
        string? Length,
        string? Name,
        string? Description
    );

    /// <summary>
    /// Modeless window that shows one protocol's frame guide in a scrolling column.
    /// </summary>
    internal sealed class FrameGuidePopup : Form
    {
        private const int ContentWidth = 860;
        private readonly FlowLayoutPanel content;

        public FrameGuidePopup(string protocol)
        {
            FrameGuideDefinition guide = FrameFormatGuideCatalog.Get(protocol);
            Text = "프레임 가이드 - " + guide.Protocol;
            Size = new Size(920, 760);
            content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10) };
            Controls.Add(content);

            AddText(guide.Protocol, new Font(Font.FontFamily, 14F, FontStyle.Bold));
            AddText(guide.Description, Font);
            foreach (FrameGuideSection section in guide.Sections)
            {
                AddText(section.Title, new Font(Font.FontFamily, 11F, FontStyle.Bold));
                AddText(section.Summary, Font);
                AddBox(section.Layout);
                AddFields(section.Fields);
                AddText(section.Notes, Font);
                AddBox(section.Example);
            }
        }

        private void AddText(string? text, Font font)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Labels get the height of their wrapped text, since the column has a fixed width.
            int height = TextRenderer.MeasureText(text, font, new Size(ContentWidth, 0), TextFormatFlags.WordBreak).Height;
            content.Controls.Add(new Label { Text = text, Font = font, Size = new Size(ContentWidth, height + 6) });
        }

        private void AddBox(string? text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Layout and example texts mostly break lines with a lone LF, which a TextBox does not
            // show as a line break.
            text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            var font = new Font(FontFamily.GenericMonospace, 9F);
            int height = TextRenderer.MeasureText(text, font, new Size(ContentWidth - 10, 0), TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
            content.Controls.Add(new TextBox { Text = text, Font = font, Multiline = true, ReadOnly = true, TabStop = false, Size = new Size(ContentWidth, height + 10) });
        }

        private void AddFields(IReadOnlyList<FrameGuideField> fields)
        {
            var grid = new DataGridView
            {
                Width = ContentWidth,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                ScrollBars = ScrollBars.None,
                BackgroundColor = Color.White
            };
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            int[] widths = [90, 70, 190, ContentWidth - 353];
            string[] headers = ["오프셋", "길이", "이름", "설명"];
            for (int i = 0; i < headers.Length; i++)
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = headers[i], Width = widths[i], SortMode = DataGridViewColumnSortMode.NotSortable });

            // Each row is as high as its longest wrapped cell and the grid as high as its rows, so
            // the window scrolls as one column instead of each table scrolling on its own.
            int height = grid.ColumnHeadersHeight + 3;
            foreach (FrameGuideField field in fields)
            {
                string?[] cells = [field.Offset, field.Length, field.Name, field.Description];
                DataGridViewRow row = grid.Rows[grid.Rows.Add(cells)];
                row.Height = Enumerable.Range(0, cells.Length)
                    .Max(i => TextRenderer.MeasureText(cells[i] ?? "", grid.Font, new Size(widths[i] - 6, 0), TextFormatFlags.WordBreak).Height) + 8;
                height += row.Height;
            }
            grid.Height = height;
            content.Controls.Add(grid);
        }
    }
}
