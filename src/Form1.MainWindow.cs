/*
 * Builds the tester's main window. The constructor wires the keyboard, closing and focus-loss
 * handlers, then builds a tab control with one tab per protocol plus the HMI builder. Once the
 * window is shown, it loads the default HMI pages, resolves their grids again and writes out every
 * nonzero writable Word widget. In edit mode, ProcessCmdKey takes over the editing shortcuts, and
 * arrow-key moves record a single undo snapshot on key release. A single frame monitor window is
 * shared by all tabs: each tab's button switches it to that tab's protocol, and CaptureFrame feeds
 * it frames but drops them while it is closed or capture is off.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Text;
using NModbus;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.WebSockets;
using System.Threading;
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace Communications_tool
{
    public partial class Form1 : Form
    {
        // ==================== Virtual Bus ====================
        private readonly object eipSync = new object();
        /// <summary>
        /// Label lookups ignore case, so keys that differ only in letter case share one entry.
        /// </summary>
        private Dictionary<string, string> virtualBusLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string virtualBusRobotName = "";
        private string virtualBusModelName = "";
        /// <summary>
        /// The mapping list and both mapped-value tables are readonly and are filled in place
        /// rather than replaced; the value tables also ignore key case.
        /// </summary>
        private readonly List<VirtualBusRemoteIoMapping> virtualBusRemoteIoMappings = new List<VirtualBusRemoteIoMapping>();
        private readonly Dictionary<string, int> virtualBusMappedInputValues = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> virtualBusMappedOutputValues = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Separate lock objects keep virtual bus output refreshes and socket work from blocking
        /// each other or EIP work.
        /// </summary>
        private readonly object virtualBusOutputRefreshSync = new object();
        private readonly object socketSync = new object();

        // ==================== HMI 페이지(Tab) 관리 로직 ====================
        private List<(Button btn, string name)> hmiPages = new List<(Button btn, string name)>();

        private Dictionary<int, string> hmiPageStates = new Dictionary<int, string>();

        /// <summary>
        /// Arrow keys move every control in this list by the same offset, so a multi-selection
        /// keeps its relative layout.
        /// </summary>
        private List<Control> selectedWidgets = new List<Control>();
        /// <summary>
        /// Each clipboard entry pairs a widget's tag with its bounds, so a paste can rebuild both
        /// the widget's behaviour and its size.
        /// </summary>
        private List<Tuple<HmiTag, Rectangle>> clipboardWidgets = new List<Tuple<HmiTag, Rectangle>>();

        /// <summary>
        /// A drag records each selected control's own start position, so every control can be
        /// offset from where it began.
        /// </summary>
        Size dragStartControlSize = Size.Empty;
        Dictionary<Control, Point> dragStartControlPos = new Dictionary<Control, Point>();

        // Undo/Redo 스택
        private Stack<string> undoStack = new Stack<string>();
        /// <summary>
        /// Both stacks hold serialized canvas snapshots as strings; SaveStateForUndo is the entry
        /// point that arrow-key moves use to push one.
        /// </summary>
        private Stack<string> redoStack = new Stack<string>();
        private string currentStateStr = "";

        // 구동 제어용 변수
        private Dictionary<HmiTag, System.Threading.CancellationTokenSource> activeCodeBlocks = new Dictionary<HmiTag, System.Threading.CancellationTokenSource>();

        public Form1()
        {
            this.Text = "Braneza Robot Com Test V3.2 - BRANEZA Minsu Park";
            this.Size = new Size(775, 940);
            // With scaling off, the pixel sizes used throughout the layout code are not rescaled
            // by font or DPI.
            this.AutoScaleMode = AutoScaleMode.None;

            // KeyPreview lets the form see KeyUp before the focused child does; Form1_KeyUp relies
            // on this to catch the release of an arrow key.
            this.KeyPreview = true;
            this.KeyUp += new KeyEventHandler(Form1_KeyUp);
            this.FormClosing += new FormClosingEventHandler(Form1_FormClosing);
            // 다른 창 클릭(포커스 잃음) 시 눌려 있던 HMI 버튼 해제
            this.Deactivate += (s, e) => ReleaseActiveMomentaryHmiButton();
            // The whole UI is built here, before Shown, so the tab fields exist when any handler
            // runs.
            InitializeCustomUI();

            // Data is loaded only after the window is shown. The order matters: pages are loaded
            // first, then grid references are resolved again, and only then are default Word
            // values written, because ApplyDefaultHmiWordValues walks the canvas controls that the
            // load creates.
            this.Shown += (s, e) =>
            {
                LoadAllPagesData(LoadDefaultHmiData());
                ReResolveHmiGrids();
                ApplyDefaultHmiWordValues();
            };
        }

        /// <summary>
        /// Reads the embedded default page set and falls back to the DEFAULT_HMI_DATA string when
        /// the resource is absent. BOM detection means a UTF-8 file with or without a BOM, or a
        /// UTF-16 file with a BOM, is decoded correctly.
        /// </summary>
        private static string LoadDefaultHmiData()
        {
            using Stream? stream = typeof(Form1).Assembly.GetManifestResourceStream(DEFAULT_HMI_RESOURCE_NAME);
            if (stream == null) return DEFAULT_HMI_DATA;
            using StreamReader reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Only direct children of the canvas are visited. Read-only Words are skipped, as are
        /// Words whose WriteValue is blank or exactly "0", so "00" would still be written. For
        /// example, a tag with WriteValue "100" and a GridKey containing "[EIP]" is written twice:
        /// once as is, and once through a clone whose key has "[EIP]" replaced by "[Virtual Bus]".
        /// </summary>
        private void ApplyDefaultHmiWordValues()
        {
            foreach (Control c in pnlHmiCanvas.Controls)
            {
                if (c.Tag is HmiTag tag && tag.Type == "Word")
                {
                    if (tag.IsReadOnly) continue;
                    if (string.IsNullOrWhiteSpace(tag.WriteValue) || tag.WriteValue == "0") continue;

                    WriteHmiWord(tag, tag.WriteValue);
                    if (tag.GridKey.Contains("[EIP]", StringComparison.Ordinal))
                    {
                        // A clone is used so that the live widget's GridKey is not rewritten.
                        HmiTag mirrorTag = tag.Clone();
                        mirrorTag.GridKey = tag.GridKey.Replace("[EIP]", "[Virtual Bus]");
                        WriteHmiWord(mirrorTag, mirrorTag.WriteValue);
                    }
                }
            }
        }

        // ==================== 편집용 단축키 처리 (Ctrl+Z, Y, C, V, Delete, 방향키) ====================
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // HMI 빌더 편집 모드일 때만 동작
            if (tabControl.SelectedTab.Text == "HMI (Builder)" && chkEditMode != null && chkEditMode.Checked)
            {
                // Returning true consumes the key, so while editing, the focused child control
                // never receives these shortcuts.
                if (keyData == (Keys.Control | Keys.Z)) { PerformUndo(); return true; }
                if (keyData == (Keys.Control | Keys.Y)) { PerformRedo(); return true; }
                if (keyData == (Keys.Control | Keys.C)) { CopySelection(); return true; }
                if (keyData == (Keys.Control | Keys.V)) { PasteSelection(); return true; }
                if (keyData == Keys.Delete) { DeleteSelection(); return true; }

                bool moved = false;
                int dx = 0, dy = 0;
                // With the snap grid on, one arrow press moves 5 pixels instead of 1.
                int step = (chkSnapGrid != null && chkSnapGrid.Checked) ? 5 : 1;
                if (keyData == Keys.Left) { dx = -step; moved = true; }
                else if (keyData == Keys.Right) { dx = step; moved = true; }
                else if (keyData == Keys.Up) { dy = -step; moved = true; }
                else if (keyData == Keys.Down) { dy = step; moved = true; }

                // With an empty selection, arrow keys fall through to the base handler and keep
                // their normal focus behaviour.
                if (moved && selectedWidgets.Count > 0)
                {
                    foreach (var c in selectedWidgets)
                    {
                        c.Left = c.Left + dx;
                        c.Top = c.Top + dy;
                    }
                    // Key repeat calls this many times while an arrow is held. The flag lets
                    // Form1_KeyUp push a single undo snapshot for the whole move instead of one
                    // per step.
                    arrowKeyMoved = true;
                    // The canvas is repainted so that the selection drawing follows the moved
                    // widgets.
                    pnlHmiCanvas.Invalidate();
                    return true;
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void Form1_KeyUp(object sender, KeyEventArgs e)
        {
            // Releasing any arrow key after a move saves the state once and clears the flag; a
            // release with no move saves nothing.
            if (arrowKeyMoved && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down))
            {
                SaveStateForUndo();
                arrowKeyMoved = false;
            }
        }

        private void InitializeCustomUI()
        {
            // A single-row layout filling the form hosts the tab control at full size.
            TableLayoutPanel mainLayout = new TableLayoutPanel();
            mainLayout.Dock = DockStyle.Fill;
            mainLayout.RowCount = 1;
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            this.Controls.Add(mainLayout);

            tabControl = new TabControl() { Dock = DockStyle.Fill };
            // DoubleBuffered is a protected property, so it is set through reflection using the
            // doubleBufferedFlags binding flags to cut redraw flicker on tab switches.
            typeof(TabControl).InvokeMember("DoubleBuffered", doubleBufferedFlags, null, tabControl, new object[] { true });
            mainLayout.Controls.Add(tabControl, 0, 0);

            // Tabs appear in the order of these calls.
            InitModbusTab();
            InitEtherNetIPTab();
            InitMcProtocolTab();
            InitSocketTab();
            InitVirtualBusTab();
            InitHmiBuilderTab();
        }

        // Frame Monitor entry point. One monitor window is shared by all protocol tabs.
        private Button CreateFrameMonitorButton(string protocol)
        {
            // The lambda captures the tab's protocol name, so each button reopens the shared
            // monitor on its own tab.
            Button btn = new Button { Text = "Frame Monitor", Width = 110, Height = 30, BackColor = Color.White, Margin = new Padding(5, 4, 5, 5) };
            btn.Click += (_, _) =>
            {
                ShowFrameMonitor(protocol);
            };
            return btn;
        }

        // Switch the monitor to the tab that opened it and reuse the existing instance on reopen.
        private void ShowFrameMonitor(string protocol)
        {
            // A closed modeless form is disposed, so a new instance is created after the monitor
            // has been closed; otherwise the open one is reused.
            if (frameMonitorForm == null || frameMonitorForm.IsDisposed)
            {
                frameMonitorForm = new FrameMonitorForm();
            }

            // If the monitor refuses the switch, nothing is shown or focused.
            if (!frameMonitorForm.SwitchProtocol(protocol))
            {
                return;
            }
            if (!frameMonitorForm.Visible)
            {
                // Showing with this form as owner keeps the monitor above the main window and
                // minimizes it along with the main window.
                frameMonitorForm.Show(this);
                return;
            }
            // A minimized monitor is restored before being raised, because BringToFront alone
            // would leave it minimized.
            if (frameMonitorForm.WindowState == FormWindowState.Minimized)
            {
                frameMonitorForm.WindowState = FormWindowState.Normal;
            }
            frameMonitorForm.BringToFront();
            frameMonitorForm.Activate();
        }

        // Capture hook; frames are dropped when the monitor is closed or capture is off.
        private void CaptureFrame(string protocol, FrameDirection direction, byte[] data, string transport)
        {
            // Null or empty frames are ignored before the monitor is touched.
            if (data == null || data.Length == 0) return;
            // The field is copied to a local so the checks and the AddFrame call all use the same
            // instance, even if the field is reassigned meanwhile.
            FrameMonitorForm monitor = frameMonitorForm;
            if (monitor == null || monitor.IsDisposed || !monitor.CaptureEnabled) return;

            try
            {
                monitor.AddFrame(protocol, direction, data, transport);
            }
            catch (ObjectDisposedException)
            {
                // The form can disappear after one of the condition checks above.
            }
            catch (InvalidOperationException)
            {
                // A close operation may have made the UI handle invalid for this dispatch.
            }
        }

        private void InitModbusTab()
        {
            TabPage page = new TabPage("Modbus TCP");
            tabControl.TabPages.Add(page);
            // The toolbar docks at the top; the grid added later fills the remaining space.
            FlowLayoutPanel ctrlPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
            page.Controls.Add(ctrlPanel);

            Label lblIp = new Label { Text = "Robot IP:", AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(5, 7, 5, 5) };
            txtModbusIp = new TextBox { Text = "192.168.1.1", Width = 150, Margin = new Padding(5, 5, 10, 5) };
            btnModbusConnect = new Button { Text = "Connect", Width = 100, Height = 30, Margin = new Padding(5, 4, 15, 5) };
            btnModbusConnect.Click += BtnModbusConnect_Click;
            lblModbusStatus = new Label { Text = "Disconnected", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.Red, Margin = new Padding(5, 7, 5, 5) };
            // The Frame Monitor button follows the status label.
            Button btnMbFrameMonitor = CreateFrameMonitorButton("Modbus TCP");

            ctrlPanel.Controls.AddRange(new Control[] { lblIp, txtModbusIp, btnModbusConnect, lblModbusStatus, btnMbFrameMonitor });
            // A 2x2 grid of equal cells puts the read grids in the left column and the write grids
            // in the right one.
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(5, 10, 5, 5), RowCount = 2, ColumnCount = 2 };
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            page.Controls.Add(grid);
            // Docking is laid out from the back of the z-order. Bringing the fill grid to the
            // front makes it dock last, so it takes only the space left below the toolbar.
            grid.BringToFront();

            GroupBox grpReadCoil = new GroupBox { Text = "3. Read Coils (FC02)", Dock = DockStyle.Fill };
            // Read grids are created with the read-only flag set and get no validator; only the
            // editable write grids below get CellValidating handlers.
            dgvMbReadCoil = CreateModbusGrid("Read Value", true);
            InitModbusRows(dgvMbReadCoil, 512, 208, "Out", 0, "0");
            grpReadCoil.Controls.Add(dgvMbReadCoil);
            grid.Controls.Add(grpReadCoil, 0, 0);

            GroupBox grpReadReg = new GroupBox { Text = "4. Read Regs (FC04)", Dock = DockStyle.Fill };
            dgvMbReadReg = CreateModbusGrid("Read Value", true);
            // The 32-bit menu is attached only to register grids and never to coil grids.
            AddInPlace32BitMenu(dgvMbReadReg);
            InitModbusRows(dgvMbReadReg, 45, 115, "OutW", 2048, "0");
            grpReadReg.Controls.Add(dgvMbReadReg);
            grid.Controls.Add(grpReadReg, 0, 1);

            GroupBox grpWriteCoil = new GroupBox { Text = "1. Write Coils (FC15)", Dock = DockStyle.Fill };
            dgvMbWriteCoil = CreateModbusGrid("Write (0/1)", false);
            // Coil writes get a separate validator from register writes.
            dgvMbWriteCoil.CellValidating += DgvCoil_CellValidating;
            InitModbusRows(dgvMbWriteCoil, 512, 208, "In", 4096, "0");
            grpWriteCoil.Controls.Add(dgvMbWriteCoil);
            grid.Controls.Add(grpWriteCoil, 1, 0);

            GroupBox grpWriteReg = new GroupBox { Text = "2. Write Regs (FC16)", Dock = DockStyle.Fill };
            dgvMbWriteReg = CreateModbusGrid("Write (Dec)", false);
            dgvMbWriteReg.CellValidating += DgvNumber_CellValidating;
            AddInPlace32BitMenu(dgvMbWriteReg);
            InitModbusRows(dgvMbWriteReg, 45, 115, "InW", 34800, "0");
            grpWriteReg.Controls.Add(dgvMbWriteReg);
            grid.Controls.Add(grpWriteReg, 1, 1);
        }

        private void InitEtherNetIPTab()
        {
            TabPage page = new TabPage("EtherNet/IP");
            tabControl.TabPages.Add(page);
            FlowLayoutPanel ctrlPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
            page.Controls.Add(ctrlPanel);

            Label lblIp = new Label { Text = "Robot IP:", AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(5, 7, 5, 5) };
            txtEipIp = new TextBox { Text = "192.168.1.1", Width = 150, Margin = new Padding(5, 5, 10, 5) };
            btnEipConnect = new Button { Text = "Connect", Width = 100, Height = 30, Margin = new Padding(5, 4, 15, 5) };
            btnEipConnect.Click += BtnEipConnect_Click;
            lblEipStatus = new Label { Text = "Disconnected", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.Red, Margin = new Padding(5, 7, 5, 5) };
            // The Frame Monitor button follows the status label.
            Button btnEipFrameMonitor = CreateFrameMonitorButton("EtherNet/IP");

            ctrlPanel.Controls.AddRange(new Control[] { lblIp, txtEipIp, btnEipConnect, lblEipStatus, btnEipFrameMonitor });
            // Here the grid has one row of two halves: robot-to-PC reads on the left, PC-to-robot
            // writes on the right.
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(5, 10, 5, 5), RowCount = 1, ColumnCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            page.Controls.Add(grid);
            grid.BringToFront();

            GroupBox grpIn = new GroupBox { Text = "Robot -> PC (Read) [OutW]", Dock = DockStyle.Fill };
            dgvEipInput = CreateEipGrid("Value", true);
            AddInPlace32BitMenu(dgvEipInput);
            // Both EIP grids start at EIP_START_INDEX with the same count, and both pass true as
            // the last row argument, unlike the Virtual Bus grids.
            InitEipRows(dgvEipInput, EIP_START_INDEX, 128, "OutW", "0", true);
            grpIn.Controls.Add(dgvEipInput);
            grid.Controls.Add(grpIn, 0, 0);

            GroupBox grpOut = new GroupBox { Text = "PC -> Robot (Write) [InW]", Dock = DockStyle.Fill };
            dgvEipOutput = CreateEipGrid("Value", false);
            // Only the write side is validated, since the read side is created read-only.
            dgvEipOutput.CellValidating += DgvNumber_CellValidating;
            AddInPlace32BitMenu(dgvEipOutput);
            InitEipRows(dgvEipOutput, EIP_START_INDEX, 128, "InW", "0", true);
            grpOut.Controls.Add(dgvEipOutput);
            grid.Controls.Add(grpOut, 1, 0);
        }

        private void InitVirtualBusInputBitTab()
        {
            TabPage page = new TabPage("Virtual Bus");
            tabControl.TabPages.Add(page);

            FlowLayoutPanel ctrlPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
            page.Controls.Add(ctrlPanel);

            Label lblInfo = new Label { Text = "Master: Tester / Slave: OLP", AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(5, 7, 15, 5) };
            Label lblPort = new Label { Text = "Port:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(5, 7, 5, 5) };
            // The port box starts at 8765 and is free text here; its contents are parsed
            // elsewhere.
            txtVirtualBusPort = new TextBox { Text = VirtualBusProtocol.DefaultPort.ToString(), Width = 58, Margin = new Padding(5, 5, 5, 5) };
            btnVirtualBusOpen = new Button { Text = "Open Virtual Bus", Width = 125, Height = 30, Margin = new Padding(5, 4, 8, 5) };
            btnVirtualBusOpen.Click += BtnVirtualBusOpen_Click;
            lblVirtualBusStatus = new Label { Text = "Closed", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.Red, Margin = new Padding(5, 7, 15, 5) };

            Button btnVbIn512On = new Button { Text = "In[512] ON", Width = 82, Height = 30, Margin = new Padding(5, 4, 3, 5) };
            btnVbIn512On.Click += (sender, args) => SetVirtualBusInputBit(true);
            Button btnVbIn512Off = new Button { Text = "In[512] OFF", Width = 82, Height = 30, Margin = new Padding(3, 4, 3, 5) };
            btnVbIn512Off.Click += (sender, args) => SetVirtualBusInputBit(false);
            Button btnVbIn512Pulse = new Button { Text = "Pulse", Width = 58, Height = 30, Margin = new Padding(3, 4, 8, 5) };
            // Pulse sets the bit on, waits 200 ms without blocking the UI thread, then sets it
            // off. A second click during the wait starts an overlapping pulse, so the bit turns
            // off 200 ms after the first click and again after the second.
            btnVbIn512Pulse.Click += async (sender, args) =>
            {
                SetVirtualBusInputBit(true);
                await Task.Delay(200);
                SetVirtualBusInputBit(false);
            };
            lblVirtualBusIoStatus = new Label { Text = "IO: no packet", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.DarkSlateGray, Margin = new Padding(5, 7, 5, 5) };
            Label lblVbIoInfo = new Label { Text = "In/Out[512+] · InW/OutW[32..159]", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.DarkSlateGray, Margin = new Padding(5, 7, 5, 5) };

            ctrlPanel.Controls.AddRange(new Control[] { lblInfo, lblPort, txtVirtualBusPort, btnVirtualBusOpen, lblVirtualBusStatus, btnVbIn512On, btnVbIn512Off, btnVbIn512Pulse, lblVirtualBusIoStatus, lblVbIoInfo });

            // Same layout as the EtherNet/IP tab: one row split into equal read and write halves.
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(5, 10, 5, 5), RowCount = 1, ColumnCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            page.Controls.Add(grid);
            grid.BringToFront();

            GroupBox grpInput = new GroupBox { Text = "OLP -> Tester (Read) [OutW]", Dock = DockStyle.Fill };
            dgvVirtualBusInput = CreateEipGrid("Value", true);
            AddInPlace32BitMenu(dgvVirtualBusInput);
            // These grids pass false as the last row argument, whereas the EtherNet/IP tab passes
            // true for the same start index and count.
            InitEipRows(dgvVirtualBusInput, EIP_START_INDEX, VirtualBusProtocol.WordCount, "OutW", "0", false);
            grpInput.Controls.Add(dgvVirtualBusInput);
            grid.Controls.Add(grpInput, 0, 0);

            GroupBox grpOutput = new GroupBox { Text = "Tester -> OLP (Write) [InW]", Dock = DockStyle.Fill };
            dgvVirtualBusOutput = CreateEipGrid("Value", false);
            dgvVirtualBusOutput.CellValidating += DgvNumber_CellValidating;
            // Only the output grid reacts to value changes, so editing a Tester-to-OLP cell
            // triggers VirtualBusOutput_CellValueChanged; the input grid has no such handler.
            dgvVirtualBusOutput.CellValueChanged += VirtualBusOutput_CellValueChanged;
            AddInPlace32BitMenu(dgvVirtualBusOutput);
            InitEipRows(dgvVirtualBusOutput, EIP_START_INDEX, VirtualBusProtocol.WordCount, "InW", "0", false);
            grpOutput.Controls.Add(dgvVirtualBusOutput);
            grid.Controls.Add(grpOutput, 1, 0);
        }
    }
}
