/*
 * Builds the main window: one tab control holding Modbus TCP, EtherNet/IP, MC, socket and HMI
 * builder pages, plus the keyboard handling for the HMI builder. The constructor creates every
 * control through InitializeCustomUI and waits for the Shown event before loading HMI page data.
 * ProcessCmdKey takes over undo, redo, copy, paste, delete and arrow-key nudges, but only while
 * the builder tab is selected and edit mode is checked. Arrow nudges set a flag that Form1_KeyUp
 * turns into one undo snapshot when the key is released. UpdateMcGridIds renames the MC grid rows
 * whenever a start address box changes.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Net;
using System.Net.Sockets; 
using System.Threading;
using System.Linq; 
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices; 

namespace Communications_tool
{
public partial class Form1 : Form
{
    // =====================================================================
    // HMI PAGE BUILDER VARIABLES
    // =====================================================================
    private List<(Button btn, string baseName)> hmiPages = new List<(Button, string)>();
    private Dictionary<int, string> hmiPageStates = new Dictionary<int, string>();
    /// <summary>
    /// Arrow-key nudges move every widget in this list by the same offset, so a multi-selection
    /// keeps its layout.
    /// </summary>
    private List<Control> selectedWidgets = new List<Control>();
    /// <summary>
    /// Copied widgets are kept as tag and bounds pairs, not as live controls.
    /// </summary>
    private List<Tuple<HmiTag, Rectangle>> clipboardWidgets = new List<Tuple<HmiTag, Rectangle>>();

    // Drag State
    private Size dragStartControlSize = Size.Empty;
    /// <summary>
    /// Keyed by control, so it holds at most one start position per control.
    /// </summary>
    private Dictionary<Control, Point> dragStartControlPos = new Dictionary<Control, Point>();

    // ---- Undo / Redo Engine ----
    private Stack<string> undoStack = new Stack<string>();
    private Stack<string> redoStack = new Stack<string>();
    private string currentStateStr = "";

    /// <summary>
    /// Keyed by tag, so each HmiTag has at most one cancellation source at a time.
    /// </summary>
    private Dictionary<HmiTag, CancellationTokenSource> activeCodeBlocks = new Dictionary<HmiTag, CancellationTokenSource>();

    public Form1()
    {
        this.Text = "Braneza Robot Com Test V2.3 - BRANEZA Alex Kim";
        this.Size = new Size(775, 940);
        // Control sizes scale with the display DPI rather than the font.
        this.AutoScaleMode = AutoScaleMode.Dpi;
        // KeyPreview lets the form see KeyUp even while a child control has focus, and Form1_KeyUp
        // relies on this to notice that an arrow key was released.
        this.KeyPreview = true;
        this.KeyUp += new KeyEventHandler(Form1_KeyUp);

        InitializeCustomUI();

        // Page data is loaded only once the form is shown, after InitializeCustomUI has created
        // every control the data is placed into.
        this.Shown += (s, e) => {
            LoadAllPagesData(DEFAULT_HMI_DATA);
        };
    }

    /// <summary>
    /// Runs before the focused control handles the key, so returning true keeps a focused box from
    /// also acting on Ctrl+C, Delete or the arrows.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // The tab is found by its text, so this string must match the builder tab's caption
        // exactly; on any other tab, or with edit mode off, every key goes to the base handler.
        if (((Control)tabControl.SelectedTab).Text == "HMI (Builder)" && chkEditMode != null && chkEditMode.Checked)
        {
            if (keyData == (Keys.Control | Keys.Z))
            {
                PerformUndo();
                return true;
            }
            if (keyData == (Keys.Control | Keys.Y))
            {
                PerformRedo();
                return true;
            }
            if (keyData == (Keys.Control | Keys.C))
            {
                CopySelection();
                return true;
            }
            if (keyData == (Keys.Control | Keys.V))
            {
                PasteSelection();
                return true;
            }
            if (keyData == Keys.Delete)
            {
                DeleteSelection();
                return true;
            }

            int moveX = 0, moveY = 0;
            // Snap grid changes the nudge size: with it checked, Left gives moveX = -5, and
            // without it moveX = -1.
            int step = (chkSnapGrid != null && chkSnapGrid.Checked) ? 5 : 1;

            if (keyData == Keys.Left) moveX = -step;
            else if (keyData == Keys.Right) moveX = step;
            else if (keyData == Keys.Up) moveY = -step;
            else if (keyData == Keys.Down) moveY = step;

            if (moveX != 0 || moveY != 0)
            {
                // With nothing selected, arrow keys fall through to base handling and keep their
                // normal navigation role.
                if (selectedWidgets.Count > 0)
                {
                    foreach (var w in selectedWidgets)
                    {
                        w.Left += moveX;
                        w.Top += moveY;
                    }
                    // The undo snapshot is put off until key-up, so holding an arrow key through
                    // auto-repeat gives one undo entry instead of one for each repeat.
                    arrowKeyMoved = true;
                    // Repaints the canvas because the widgets moved without any mouse event.
                    pnlHmiCanvas.Invalidate();
                    return true;
                }
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Form1_KeyUp(object sender, KeyEventArgs e)
    {
        if (arrowKeyMoved)
        {
            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right || e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                // The flag is cleared only after the snapshot, so keys released without a nudge do
                // not save anything.
                SaveStateForUndo();
                arrowKeyMoved = false;
            }
        }
    }

    private void InitializeCustomUI()
    {
        // One row at 100 percent, whose single cell is filled by the tab control.
        TableLayoutPanel mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1 };
        mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.Controls.Add(mainLayout);

        tabControl = new TabControl { Dock = DockStyle.Fill };
        // DoubleBuffered is not public on TabControl, so it is set through reflection using
        // doubleBufferedFlags; this reduces redraw flicker.
        typeof(TabControl).InvokeMember("DoubleBuffered", doubleBufferedFlags, null, tabControl, new object[] { true });
        mainLayout.Controls.Add(tabControl, 0, 0);

        // Tab pages appear in the order of these calls.
        InitModbusTab();
        InitEtherNetIPTab();
        InitMcProtocolTab();
        InitSocketTab();
        InitHmiBuilderTab();
    }

    // ==========================================
    // 1. Modbus TCP
    // ==========================================
    private void InitModbusTab()
    {
        TabPage tabModbus = new TabPage("Modbus TCP");
        tabControl.TabPages.Add(tabModbus);

        // The connection strip docks to the top and shrinks to fit its controls.
        FlowLayoutPanel flpMbTop = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
        tabModbus.Controls.Add(flpMbTop);

        Label lblIp = new Label { Text = "Robot IP:", AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(5, 7, 5, 5) };
        txtModbusIp = new TextBox { Text = "192.168.1.1", Width = 150, Margin = new Padding(5, 5, 10, 5) };
        btnModbusConnect = new Button { Text = "Connect", Width = 100, Height = 30, Margin = new Padding(5, 4, 15, 5) };
        btnModbusConnect.Click += BtnModbusConnect_Click;
        lblModbusStatus = new Label { Text = "Disconnected", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.Red, Margin = new Padding(5, 7, 5, 5) };

        flpMbTop.Controls.AddRange(new Control[] { lblIp, txtModbusIp, btnModbusConnect, lblModbusStatus });

        TableLayoutPanel tblModbus = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(5, 10, 5, 5) };
        tblModbus.RowCount = 2;
        tblModbus.ColumnCount = 2;
        tblModbus.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tblModbus.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tblModbus.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tblModbus.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tabModbus.Controls.Add(tblModbus);
        // Moves the grid table to the front of the z-order so it is docked last and fills only the
        // space left below the top strip instead of running under it.
        tblModbus.BringToFront();

        GroupBox gbReadCoil = new GroupBox { Text = "3. Read Coils (FC02)", Dock = DockStyle.Fill };
        // The second argument is true for the two read grids and false for the two write grids.
        dgvMbReadCoil = CreateModbusGrid("Read Value", true);
        InitModbusRows(dgvMbReadCoil, 512, 208, "Out", 0, "0");
        gbReadCoil.Controls.Add(dgvMbReadCoil);
        tblModbus.Controls.Add(gbReadCoil, 0, 0);

        GroupBox gbReadReg = new GroupBox { Text = "4. Read Regs (FC04)", Dock = DockStyle.Fill };
        dgvMbReadReg = CreateModbusGrid("Read Value", true);
        // The 32-bit context menu is added only to the register grids, never to the coil grids.
        AddInPlace32BitMenu(dgvMbReadReg);
        InitModbusRows(dgvMbReadReg, 45, 115, "OutW", 2048, "0");
        gbReadReg.Controls.Add(dgvMbReadReg);
        tblModbus.Controls.Add(gbReadReg, 0, 1);

        GroupBox gbWriteCoil = new GroupBox { Text = "1. Write Coils (FC15)", Dock = DockStyle.Fill };
        dgvMbWriteCoil = CreateModbusGrid("Write (0/1)", false);
        // Coil write cells get their own validator, while register write grids share
        // DgvNumber_CellValidating; read grids have no validator.
        dgvMbWriteCoil.CellValidating += new DataGridViewCellValidatingEventHandler(DgvCoil_CellValidating);
        InitModbusRows(dgvMbWriteCoil, 512, 208, "In", 4096, "0");
        gbWriteCoil.Controls.Add(dgvMbWriteCoil);
        tblModbus.Controls.Add(gbWriteCoil, 1, 0);

        GroupBox gbWriteReg = new GroupBox { Text = "2. Write Regs (FC16)", Dock = DockStyle.Fill };
        dgvMbWriteReg = CreateModbusGrid("Write (Dec)", false);
        dgvMbWriteReg.CellValidating += new DataGridViewCellValidatingEventHandler(DgvNumber_CellValidating);
        AddInPlace32BitMenu(dgvMbWriteReg);
        InitModbusRows(dgvMbWriteReg, 45, 115, "InW", 34800, "0");
        gbWriteReg.Controls.Add(dgvMbWriteReg);
        // Read grids fill the left column and write grids the right; coils go in the top row and
        // registers in the bottom row.
        tblModbus.Controls.Add(gbWriteReg, 1, 1);
    }

    // ==========================================
    // 2. EtherNet/IP
    // ==========================================
    private void InitEtherNetIPTab()
    {
        TabPage tabEip = new TabPage("EtherNet/IP");
        tabControl.TabPages.Add(tabEip);

        FlowLayoutPanel flpEipTop = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
        tabEip.Controls.Add(flpEipTop);

        Label lblIp = new Label { Text = "Robot IP:", AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(5, 7, 5, 5) };
        txtEipIp = new TextBox { Text = "192.168.1.1", Width = 150, Margin = new Padding(5, 5, 10, 5) };
        btnEipConnect = new Button { Text = "Connect", Width = 100, Height = 30, Margin = new Padding(5, 4, 15, 5) };
        btnEipConnect.Click += BtnEipConnect_Click;
        lblEipStatus = new Label { Text = "Disconnected", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.Red, Margin = new Padding(5, 7, 5, 5) };

        flpEipTop.Controls.AddRange(new Control[] { lblIp, txtEipIp, btnEipConnect, lblEipStatus });

        TableLayoutPanel tblEip = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(5, 10, 5, 5) };
        tblEip.RowCount = 1;
        tblEip.ColumnCount = 2;
        tblEip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tblEip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tabEip.Controls.Add(tblEip);
        // Brought to the front for the same docking reason as the Modbus table, so it fills the
        // area under the top strip.
        tblEip.BringToFront();

        GroupBox gbEipRead = new GroupBox { Text = "Robot -> PC (Read) [OutW]", Dock = DockStyle.Fill };
        dgvEipInput = CreateEipGrid("Value", true);
        AddInPlace32BitMenu(dgvEipInput);
        // Both EtherNet/IP grids start at EIP_START_INDEX and have 128 rows, so row n of the read
        // grid lines up with row n of the write grid.
        InitEipRows(dgvEipInput, EIP_START_INDEX, 128, "OutW", "0");
        gbEipRead.Controls.Add(dgvEipInput);
        tblEip.Controls.Add(gbEipRead, 0, 0);

        GroupBox gbEipWrite = new GroupBox { Text = "PC -> Robot (Write) [InW]", Dock = DockStyle.Fill };
        dgvEipOutput = CreateEipGrid("Value", false);
        dgvEipOutput.CellValidating += new DataGridViewCellValidatingEventHandler(DgvNumber_CellValidating);
        AddInPlace32BitMenu(dgvEipOutput);
        InitEipRows(dgvEipOutput, EIP_START_INDEX, 128, "InW", "0");
        gbEipWrite.Controls.Add(dgvEipOutput);
        tblEip.Controls.Add(gbEipWrite, 1, 0);
    }

    // ==========================================
    // 3. MC Protocol
    // ==========================================
    private void InitMcProtocolTab()
    {
        TabPage tabMc = new TabPage("MC");
        tabControl.TabPages.Add(tabMc);

        FlowLayoutPanel flpMcTop = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
        tabMc.Controls.Add(flpMcTop);

        // Resolves the local host name and keeps only its IPv4 addresses as the choices for the PC
        // address.
        string[] localIps = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                              .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                              .Select(ip => ip.ToString()).ToArray();

        Label lblMcIp = new Label { Text = "PC IP :", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(5, 7, 5, 5) };
        cbMcIp = new ComboBox { Width = 120, Margin = new Padding(5, 5, 10, 5), DropDownStyle = ComboBoxStyle.DropDownList };
        if (localIps.Length > 0)
        {
            cbMcIp.Items.AddRange(localIps);
            cbMcIp.SelectedIndex = 0;
        }
        else
        {
            // Falls back to a placeholder so the combo box always has a selected item.
            cbMcIp.Items.Add("Unknown");
            cbMcIp.SelectedIndex = 0;
        }
        // With zero or one address there is nothing to choose, so the list is locked.
        if (localIps.Length <= 1) cbMcIp.Enabled = false;

        Label lblMcPort = new Label { Text = "Port:", AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(5, 7, 5, 5) };
        txtMcPort = new TextBox { Text = "5000", Width = 50, Margin = new Padding(5, 5, 10, 5) };
        
        Label lblMcWrite = new Label { Text = "IN Start Addr:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(5, 7, 5, 5) };
        txtMcWriteStart = new TextBox { Text = "0", Width = 50, Margin = new Padding(5, 5, 10, 5) };
        Label lblMcRead = new Label { Text = "OUT Start Addr:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(5, 7, 5, 5) };
        txtMcReadStart = new TextBox { Text = "128", Width = 50, Margin = new Padding(5, 5, 10, 5) };

        btnMcConnect = new Button { Text = "Open Port", Width = 100, Height = 30, Margin = new Padding(5, 4, 15, 5) };
        btnMcConnect.Click += BtnMcConnect_Click;
        lblMcStatus = new Label { Text = "Port Closed", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.Red, Margin = new Padding(5, 7, 5, 5) };

        // These lambdas read the grid fields only when the text changes, and by then the grids
        // created below already exist.
        txtMcReadStart.TextChanged += (s, e) => UpdateMcGridIds(dgvMcRead, txtMcReadStart.Text);
        txtMcWriteStart.TextChanged += (s, e) => UpdateMcGridIds(dgvMcWrite, txtMcWriteStart.Text);

        flpMcTop.Controls.AddRange(new Control[] { lblMcIp, cbMcIp, lblMcPort, txtMcPort, lblMcWrite, txtMcWriteStart, lblMcRead, txtMcReadStart, btnMcConnect, lblMcStatus });

        TableLayoutPanel tblMc = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(5, 10, 5, 5) };
        tblMc.RowCount = 1;
        tblMc.ColumnCount = 2;
        tblMc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tblMc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tabMc.Controls.Add(tblMc);
        tblMc.BringToFront();

        GroupBox gbRead = new GroupBox { Text = "Robot -> PC (Read) 128W", Dock = DockStyle.Fill };
        dgvMcRead = CreateEipGrid("Value", true);
        AddInPlace32BitMenu(dgvMcRead);
        // No Tag is set on these rows, so UpdateMcGridIds treats all 128 of them as data rows.
        for (int i = 0; i < 128; i++)
        {
            // Each row holds a marker cell, a placeholder label that UpdateMcGridIds replaces, and
            // the value.
            int idx = dgvMcRead.Rows.Add("+", $"D[{i}]", "0");
            dgvMcRead.Rows[idx].Cells[0].Style.BackColor = Color.LightGray;
        }
        gbRead.Controls.Add(dgvMcRead);
        tblMc.Controls.Add(gbRead, 0, 0);

        GroupBox gbWrite = new GroupBox { Text = "PC -> Robot (Write) 128W", Dock = DockStyle.Fill };
        dgvMcWrite = CreateEipGrid("Value", false);
        dgvMcWrite.CellValidating += new DataGridViewCellValidatingEventHandler(DgvNumber_CellValidating);
        AddInPlace32BitMenu(dgvMcWrite);
        for (int i = 0; i < 128; i++)
        {
            int idx = dgvMcWrite.Rows.Add("+", $"D[{i}]", "0");
            dgvMcWrite.Rows[idx].Cells[0].Style.BackColor = Color.LightGray;
        }
        gbWrite.Controls.Add(dgvMcWrite);
        tblMc.Controls.Add(gbWrite, 1, 0);
        
        // The start boxes got their text before these handlers were attached, so no TextChanged
        // event has fired yet; these calls set the first labels.
        UpdateMcGridIds(dgvMcRead, txtMcReadStart.Text);
        UpdateMcGridIds(dgvMcWrite, txtMcWriteStart.Text);
    }

    /// <summary>
    /// Rewrites column 1 of each data row with the given start address; text that is not a valid
    /// unsigned number, such as "-1" or an empty box, leaves the current labels unchanged.
    /// </summary>
    private void UpdateMcGridIds(DataGridView dgv, string startStr)
    {
        if (uint.TryParse(startStr, out uint startD))
        {
            int dataIdx = 0;
            // The prefix depends only on which grid was passed in: the MC write grid uses "InW"
            // and any other grid uses "OutW".
            string prefix = (dgv == dgvMcWrite) ? "InW" : "OutW";
            for (int i = 0; i < dgv.Rows.Count; i++)
            {
                // Rows whose Tag starts with "BIT_" are skipped and do not use up an index, so
                // data rows keep numbers with no gaps; a row with a null Tag counts as a data row.
                if (!(dgv.Rows[i].Tag?.ToString().StartsWith("BIT_") ?? false))
                {
                    // With a start of 128, the third data row (dataIdx 2) reads
                    // "OutW[EIP_START_INDEX+2] (D130)".
                    dgv.Rows[i].Cells[1].Value = $"{prefix}[{EIP_START_INDEX + dataIdx}] (D{startD + dataIdx})";
                    dataIdx++;
                }
            }
        }
    }
}
}
