/*
 * Builds the "HMI (Builder)" tab and the widgets on its canvas. The tab holds a toolbar (Edit
 * Mode, Snap Grid, one add button per widget type, Save and Load), the page strip and the canvas.
 * Widgets are direct children of the canvas with an HmiTag in Tag; Word widgets are a panel with a
 * caption and a value box, every other type is a label, because a Button never raises DoubleClick
 * and the settings dialog opens on a double-click. A page is stored as one line per widget, its
 * bounds plus the whole tag as base64 JSON, so page switches, undo snapshots and .hmi files all
 * round-trip through GetCanvasStateStr and LoadCanvasStateStr.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace Communications_tool
{
    public partial class Form1 : Form
    {
        // Filled once in InitHmiBuilderTab, after every grid exists. ScriptGlobals.cs reads this
        // field by reflection, so it stays a non-public instance field of exactly this type.
        private Dictionary<string, DataGridView> hmiGridMap = new Dictionary<string, DataGridView>();

        private Panel? pnlHmiCanvas;
        private FlowLayoutPanel pnlPageNav;
        private CheckBox chkEditMode;
        private CheckBox chkSnapGrid;
        private Button? _plusButton;
        private int currentHmiPageIndex;

        private bool isDragging;
        private bool isResizing;
        private Point dragStartMousePos;
        private bool arrowKeyMoved;

        private HmiTag? activeMomentaryHmiTag;
        private Control? activeMomentaryHmiControl;
        private DateTime activeMomentaryPressedAtUtc;
        private long momentaryPressGeneration;
        private bool releasingMomentaryHmiButton;

        // Armed by a Multi-Target "Set" button; the next edit-mode click on a widget consumes it.
        private Action<HmiTag>? onTargetSelected;

        // Used when the embedded default page set is missing: one empty page named like "+" names
        // new pages.
        private const string DEFAULT_HMI_DATA = "[PAGE:1p]\r\n";
        private const string DEFAULT_HMI_RESOURCE_NAME = "Communications_tool.DefaultHmi.hmi";

        private const int WM_SETREDRAW = 0x000B;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        // HmiTag keeps its settings in public fields, which System.Text.Json skips by default.
        private static readonly JsonSerializerOptions hmiTagJsonOptions = new JsonSerializerOptions { IncludeFields = true };

        // The corner of a selected widget, in pixels, where a drag resizes instead of moving.
        private const int HMI_RESIZE_GRIP = 8;

        private void InitHmiBuilderTab()
        {
            TabPage page = new TabPage("HMI (Builder)");
            tabControl.TabPages.Add(page);

            FlowLayoutPanel toolStrip = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(5) };
            chkEditMode = new CheckBox { Text = "Edit Mode", AutoSize = true, Margin = new Padding(5, 8, 5, 5) };
            // Leaving or entering edit mode drops the selection, a pending target pick and a held
            // momentary button, since each belongs to the other mode.
            chkEditMode.CheckedChanged += (s, e) =>
            {
                selectedWidgets.Clear();
                onTargetSelected = null;
                ReleaseActiveMomentaryHmiButton();
                pnlHmiCanvas!.Invalidate();
            };
            chkSnapGrid = new CheckBox { Text = "Snap Grid", AutoSize = true, Margin = new Padding(5, 8, 15, 5) };
            toolStrip.Controls.Add(chkEditMode);
            toolStrip.Controls.Add(chkSnapGrid);

            foreach (string type in new[] { "Lamp", "Button", "Word", "WordBtn", "Text", "CodeBlock" })
            {
                Button btnAdd = new Button { Text = "Add " + type, AutoSize = true, Height = 28, Margin = new Padding(2, 4, 2, 4) };
                btnAdd.Click += (s, e) => AddHmiWidget(type);
                toolStrip.Controls.Add(btnAdd);
            }

            Button btnSave = new Button { Text = "Save", Width = 60, Height = 28, Margin = new Padding(15, 4, 2, 4) };
            btnSave.Click += (s, e) => SaveHmiToFile();
            Button btnLoad = new Button { Text = "Load", Width = 60, Height = 28, Margin = new Padding(2, 4, 2, 4) };
            btnLoad.Click += (s, e) => LoadHmiFromFile();
            toolStrip.Controls.Add(btnSave);
            toolStrip.Controls.Add(btnLoad);

            pnlPageNav = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 28), Padding = new Padding(3, 2, 3, 2) };
            // LoadAllPagesData dereferences _plusButton, so it is created here, before Shown.
            AddPlusButton();

            pnlHmiCanvas = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            typeof(Panel).InvokeMember("DoubleBuffered", doubleBufferedFlags, null, pnlHmiCanvas, new object[] { true });
            pnlHmiCanvas.Paint += HmiCanvas_Paint;
            // A click on the empty canvas clears the selection.
            pnlHmiCanvas.MouseDown += (s, e) =>
            {
                selectedWidgets.Clear();
                pnlHmiCanvas.Invalidate();
            };

            page.Controls.Add(pnlHmiCanvas);
            page.Controls.Add(pnlPageNav);
            page.Controls.Add(toolStrip);

            // Insertion order matters: on a tie ResolveGrid keeps the grid met first, so the order
            // follows the tabs.
            hmiGridMap["[Modbus] Read Coils"] = dgvMbReadCoil;
            hmiGridMap["[Modbus] Read Regs"] = dgvMbReadReg;
            hmiGridMap["[Modbus] Write Coils"] = dgvMbWriteCoil;
            hmiGridMap["[Modbus] Write Regs"] = dgvMbWriteReg;
            hmiGridMap["[EIP] Read (OutW)"] = dgvEipInput;
            hmiGridMap["[EIP] Write (InW)"] = dgvEipOutput;
            hmiGridMap["[MC] Read (D)"] = dgvMcRead;
            hmiGridMap["[MC] Write (D)"] = dgvMcWrite;
            hmiGridMap["[Virtual Bus] Read (OutW)"] = dgvVirtualBusInput;
            hmiGridMap["[Virtual Bus] Write (InW)"] = dgvVirtualBusOutput;

            var hmiUpdateTimer = new System.Windows.Forms.Timer { Interval = 100 };
            hmiUpdateTimer.Tick += HmiUpdateTimer_Tick;
            // The timer is not a child control, so it is stopped with the form.
            Disposed += (s, e) => hmiUpdateTimer.Dispose();
            hmiUpdateTimer.Start();
        }

        private void HmiCanvas_Paint(object? sender, PaintEventArgs e)
        {
            // Only frames are drawn: every child of the canvas counts as a widget, so no helper
            // controls may be added for the selection.
            using var pen = new Pen(Color.DodgerBlue, 2) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            foreach (var w in selectedWidgets)
            {
                Rectangle r = w.Bounds;
                r.Inflate(2, 2);
                e.Graphics.DrawRectangle(pen, r);
            }
            // The first selected widget is the one a corner drag resizes.
            if (selectedWidgets.Count > 0)
            {
                Rectangle b = selectedWidgets[0].Bounds;
                e.Graphics.FillRectangle(Brushes.DodgerBlue, b.Right - 2, b.Bottom - 2, 6, 6);
            }
        }

        private void AddHmiWidget(string type)
        {
            // New widgets cascade a little so that several added in a row stay apart. The empty
            // IdKey is bound by ReResolveHmiGrids to the first row of the default grid.
            int offset = (pnlHmiCanvas!.Controls.Count % 10) * 10;
            Size size = type == "Word" ? new Size(120, 50)
                : type == "CodeBlock" ? new Size(160, 60)
                : type == "Lamp" ? new Size(80, 40)
                : new Size(100, 40);
            var tag = new HmiTag { Type = type, Text = type };
            Control widget = CreateHmiWidget(tag, new Rectangle(new Point(20 + offset, 20 + offset), size));
            pnlHmiCanvas.Controls.Add(widget);
            widget.BringToFront();
            ReResolveHmiGrids();
            selectedWidgets.Clear();
            selectedWidgets.Add(widget);
            SaveStateForUndo();
            pnlHmiCanvas.Invalidate();
        }

        /// <summary>
        /// Builds the control for a tag at the given bounds. Load, paste and the add buttons all
        /// use it, so every widget gets the same handlers and serializes the same way.
        /// </summary>
        private Control CreateHmiWidget(HmiTag tag, Rectangle bounds)
        {
            Control widget;
            if (tag.Type == "Word")
            {
                var panel = new Panel { BorderStyle = BorderStyle.FixedSingle, BackColor = Color.WhiteSmoke };
                var caption = new Label { Dock = DockStyle.Fill, TextAlign = tag.TextAlign };
                var valueBox = new TextBox { Dock = DockStyle.Bottom, Text = "0", TextAlign = HorizontalAlignment.Center };
                // Enter confirms a typed value; the refresh tick leaves a focused box alone.
                valueBox.KeyDown += (s, e) =>
                {
                    if (e.KeyCode != Keys.Enter) return;
                    e.SuppressKeyPress = true;
                    if (chkEditMode.Checked || FindWidget(valueBox)?.Tag is not HmiTag wordTag || wordTag.IsReadOnly) return;
                    string text = valueBox.Text.Trim();
                    // Hex display shows "0x..", while WriteHmiWord parses decimal only.
                    if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hexValue))
                        text = hexValue.ToString(CultureInfo.InvariantCulture);
                    wordTag.WriteValue = text;
                    WriteHmiWord(wordTag, text);
                };
                // The Fill caption is added first so the Bottom value box docks before it.
                panel.Controls.Add(caption);
                panel.Controls.Add(valueBox);
                widget = panel;
            }
            else
            {
                widget = new Label
                {
                    TextAlign = ContentAlignment.MiddleCenter,
                    BorderStyle = BorderStyle.FixedSingle,
                    BackColor = tag.Type == "CodeBlock" ? Color.Red : tag.Type == "Text" ? Color.White : Color.LightGray,
                    ForeColor = tag.Type == "CodeBlock" ? Color.White : Color.Black
                };
            }
            widget.Bounds = bounds;
            widget.Tag = tag;
            AttachHmiHandlers(widget, widget);
            UpdateWidgetAppearance(widget, tag);
            return widget;
        }

        private void AttachHmiHandlers(Control widget, Control c)
        {
            // Children get the same handlers, and FindWidget resolves them to the widget.
            c.MouseDown += HmiControl_MouseDown;
            c.MouseDown += (s, e) => StartHmiResize(widget, c, e);
            c.MouseMove += HmiControl_MouseMove;
            c.MouseUp += HmiControl_MouseUp;
            c.Click += HmiControl_Click;
            c.DoubleClick += HmiControl_DoubleClick;
            c.MouseCaptureChanged += HmiControl_MouseCaptureChanged;
            foreach (Control child in c.Controls) AttachHmiHandlers(widget, child);
        }

        /// <summary>
        /// Runs after HmiControl_MouseDown. A left press in the bottom-right corner of a widget
        /// that this press selected turns the drag into a resize of that widget.
        /// </summary>
        private void StartHmiResize(Control widget, Control source, MouseEventArgs e)
        {
            if (!chkEditMode.Checked || !isDragging || e.Button != MouseButtons.Left) return;
            Point p = widget.PointToClient(source.PointToScreen(e.Location));
            if (p.X < widget.Width - HMI_RESIZE_GRIP || p.Y < widget.Height - HMI_RESIZE_GRIP) return;

            isDragging = false;
            isResizing = true;
            // Only the first selected widget is resized, so the grabbed one goes first.
            selectedWidgets.Remove(widget);
            selectedWidgets.Insert(0, widget);
            dragStartControlSize = widget.Size;
            dragStartMousePos = Control.MousePosition;
        }

        /// <summary>
        /// Walks up from a widget or one of its children to the canvas child that owns it. Only a
        /// control tagged with an HmiTag counts as a widget.
        /// </summary>
        private Control? FindWidget(Control? c)
        {
            while (c != null && c.Parent != pnlHmiCanvas) c = c.Parent;
            return c?.Tag is HmiTag ? c : null;
        }

        /// <summary>
        /// Runs after a settings change and on every refresh tick, so each property is assigned
        /// only when it changes. The colours of lamps and buttons belong to the tick, the yellow
        /// flash to the WordBtn click, and a running code block's text to UpdateCodeBlockStatus.
        /// </summary>
        private void UpdateWidgetAppearance(Control c, HmiTag tag)
        {
            string caption;
            if (tag.Type == "Text" || tag.Type == "CodeBlock")
            {
                caption = tag.Text;
            }
            else
            {
                string address = GetHmiAddressText(tag);
                caption = tag.ShowAddressAndText ? address + "\n" + tag.Text
                    : tag.ShowAddressAsText ? address
                    : tag.Text;
            }

            if (tag.Type == "CodeBlock" && activeCodeBlocks.ContainsKey(tag)) return;

            if (tag.Type == "Word")
            {
                var captionLabel = c.Controls.OfType<Label>().FirstOrDefault();
                if (captionLabel != null)
                {
                    if (captionLabel.Text != caption) captionLabel.Text = caption;
                    if (captionLabel.TextAlign != tag.TextAlign) captionLabel.TextAlign = tag.TextAlign;
                }
                var valueBox = c.Controls.OfType<TextBox>().FirstOrDefault();
                if (valueBox != null)
                {
                    HorizontalAlignment align = tag.TextAlign == ContentAlignment.MiddleLeft ? HorizontalAlignment.Left
                        : tag.TextAlign == ContentAlignment.MiddleRight ? HorizontalAlignment.Right
                        : HorizontalAlignment.Center;
                    if (valueBox.TextAlign != align) valueBox.TextAlign = align;
                    if (valueBox.ReadOnly != tag.IsReadOnly) valueBox.ReadOnly = tag.IsReadOnly;
                }
                return;
            }

            if (c.Text != caption) c.Text = caption;
            if (tag.Type == "WordBtn" && c is Label label && label.TextAlign != tag.TextAlign) label.TextAlign = tag.TextAlign;
        }

        // One line per widget, front to back: W|x|y|width|height|base64(JSON of the tag).
        private string GetCanvasStateStr()
        {
            var sb = new StringBuilder();
            foreach (Control c in pnlHmiCanvas!.Controls)
            {
                if (c.Tag is not HmiTag tag) continue;
                sb.Append("W|")
                  .Append(c.Left.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(c.Top.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(c.Width.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(c.Height.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(Encode(JsonSerializer.Serialize(tag, hmiTagJsonOptions)))
                  .AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the canvas with the widgets of a state string. Callers re-resolve the grids
        /// and set the undo state themselves. A line that does not parse is skipped.
        /// </summary>
        private void LoadCanvasStateStr(string state)
        {
            // Every tag object is replaced, so blocks running under the old tags are stopped and
            // a held momentary button is released before its widget goes.
            foreach (var cts in activeCodeBlocks.Values) cts.Cancel();
            activeCodeBlocks.Clear();
            ReleaseActiveMomentaryHmiButton();

            pnlHmiCanvas!.SuspendLayout();
            while (pnlHmiCanvas.Controls.Count > 0) pnlHmiCanvas.Controls[0].Dispose();
            selectedWidgets.Clear();

            foreach (string line in (state ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = line.Split('|');
                if (p.Length != 6 || p[0] != "W") continue;
                HmiTag? tag;
                Rectangle bounds;
                try
                {
                    bounds = new Rectangle(
                        int.Parse(p[1], CultureInfo.InvariantCulture), int.Parse(p[2], CultureInfo.InvariantCulture),
                        int.Parse(p[3], CultureInfo.InvariantCulture), int.Parse(p[4], CultureInfo.InvariantCulture));
                    tag = JsonSerializer.Deserialize<HmiTag>(Decode(p[5]), hmiTagJsonOptions);
                }
                catch (Exception) { continue; }
                if (tag == null) continue;
                pnlHmiCanvas.Controls.Add(CreateHmiWidget(tag, bounds));
            }
            pnlHmiCanvas.ResumeLayout();
            pnlHmiCanvas.Invalidate();
        }

        // Pushes the last recorded state when the canvas has changed since; a click that moved
        // nothing adds no step.
        private void SaveStateForUndo()
        {
            string state = GetCanvasStateStr();
            if (state == currentStateStr) return;
            undoStack.Push(currentStateStr);
            redoStack.Clear();
            currentStateStr = state;
        }

        private void PerformUndo()
        {
            if (undoStack.Count == 0) return;
            redoStack.Push(GetCanvasStateStr());
            RestoreCanvasState(undoStack.Pop());
        }

        private void PerformRedo()
        {
            if (redoStack.Count == 0) return;
            undoStack.Push(GetCanvasStateStr());
            RestoreCanvasState(redoStack.Pop());
        }

        private void RestoreCanvasState(string state)
        {
            LoadCanvasStateStr(state);
            ReResolveHmiGrids();
            currentStateStr = GetCanvasStateStr();
            pnlHmiCanvas!.Invalidate();
        }

        // The clipboard lives in memory and survives page switches, so a copy can be pasted on
        // another page.
        private void CopySelection()
        {
            if (selectedWidgets.Count == 0) return;
            clipboardWidgets.Clear();
            foreach (var w in selectedWidgets)
            {
                if (w.Tag is HmiTag tag) clipboardWidgets.Add(Tuple.Create(tag.Clone(), w.Bounds));
            }
        }

        private void PasteSelection()
        {
            if (clipboardWidgets.Count == 0) return;
            selectedWidgets.Clear();
            foreach (var entry in clipboardWidgets)
            {
                // Each paste gets its own tag, offset a little so it does not hide the original.
                Rectangle bounds = entry.Item2;
                bounds.Offset(10, 10);
                Control widget = CreateHmiWidget(entry.Item1.Clone(), bounds);
                pnlHmiCanvas!.Controls.Add(widget);
                widget.BringToFront();
                selectedWidgets.Add(widget);
            }
            SaveStateForUndo();
            pnlHmiCanvas!.Invalidate();
        }

        private void DeleteSelection()
        {
            if (selectedWidgets.Count == 0) return;
            foreach (var w in selectedWidgets)
            {
                // A running code block is stopped with its widget.
                if (w.Tag is HmiTag tag && activeCodeBlocks.TryGetValue(tag, out var cts))
                {
                    cts.Cancel();
                    activeCodeBlocks.Remove(tag);
                }
                pnlHmiCanvas!.Controls.Remove(w);
                w.Dispose();
            }
            selectedWidgets.Clear();
            SaveStateForUndo();
            pnlHmiCanvas!.Invalidate();
        }

        private void ShowSelectionContextMenu(Control sender, Point location)
        {
            var menu = new ContextMenuStrip();
            // Disposed once it has closed and the clicked item's action has run.
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            menu.Items.Add("Copy", null, (s, e) => CopySelection());
            menu.Items.Add("Paste", null, (s, e) => PasteSelection());
            menu.Items.Add("Delete", null, (s, e) => DeleteSelection());
            menu.Show(sender, location);
        }

        private void StartCodeBlock(Control widget, HmiTag tag)
        {
            // The entry is made before RunCodeBlock runs, because its finally removes it and may
            // run before the first await, for example when a sequence fails validation.
            var cts = new CancellationTokenSource();
            activeCodeBlocks[tag] = cts;
            widget.BackColor = Color.Green;
            RunCodeBlock(tag, cts.Token);
        }
    }
}
