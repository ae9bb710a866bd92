/*
 * Builds the Virtual Bus and MC tabs of the test form in code, then fills the word grids with
 * their initial row IDs. Each Init method adds a TabPage to tabControl, stacks a toolbar docked at
 * the top over grids that fill the rest, and stores the controls in form fields that event
 * handlers elsewhere read. Both Virtual Bus builders assign the same fields, so only controls from
 * the latest call stay reachable through them. On the MC tab, the start-address text boxes drive
 * UpdateMcGridIds, which relabels every word row of the read or write grid with its ID and
 * D-register address.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace Communications_tool
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Builds the full Virtual Bus tab: a toolbar with port, status, quick-input,
        /// remote-command and frame monitor controls, then a three-row body of project labels,
        /// remote IO mapping and raw word grids. tabControl must already exist; the null-forgiving access throws if it
        /// does not.
        /// </summary>
        private void InitVirtualBusTab()
        {
            var page = new TabPage("Virtual Bus");
            tabControl!.TabPages.Add(page);

            var topTools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(8), WrapContents = true, BackColor = Color.FromArgb(245, 248, 252) };
            var info = new Label { Text = "V3.0  Master: Tester / Slave: OLP", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(4, 7, 10, 5) };
            var portLabel = new Label { Text = "Port:", AutoSize = true, Margin = new Padding(5, 7, 5, 5) };
            // Default port 8765 is only shown here; whatever text is in the box when
            // BtnVirtualBusOpen_Click runs is what that handler gets to use.
            txtVirtualBusPort = new TextBox { Text = VirtualBusProtocol.DefaultPort.ToString(), Width = 58, Margin = new Padding(3, 5, 5, 5) };
            btnVirtualBusOpen = new Button { Text = "Open Virtual Bus", Width = 125, Height = 30, Margin = new Padding(5, 4, 8, 5) };
            btnVirtualBusOpen.Click += BtnVirtualBusOpen_Click;
            lblVirtualBusStatus = new Label { Text = "Closed", AutoSize = true, ForeColor = Color.Red, Margin = new Padding(5, 7, 15, 5) };
            lblVirtualBusProject = new Label { Text = "OLP project: not connected", AutoSize = true, ForeColor = Color.DarkSlateBlue, Margin = new Padding(5, 7, 15, 5) };
            lblVirtualBusIoStatus = new Label { Text = "IO: Virtual Bus closed", AutoSize = true, ForeColor = Color.DarkSlateGray, Margin = new Padding(5, 7, 12, 5) };
            var quickLabel = new Label { Text = "Quick input:", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(5, 7, 4, 5) };
            // Starts disabled and empty, so the quick-input buttons have no address to pick until
            // something else fills and enables this list.
            cbVirtualBusAddress = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false, Margin = new Padding(2, 4, 2, 5) };
            txtVirtualBusValue = new TextBox { Text = "1", Width = 52, Margin = new Padding(2, 4, 2, 5) };
            var btnOn = new Button { Text = "ON", Width = 48, Height = 28, Margin = new Padding(2, 4, 2, 5) }; btnOn.Click += (sender, args) => SetVirtualBusQuickAddress(true);
            var btnOff = new Button { Text = "OFF", Width = 48, Height = 28, Margin = new Padding(2, 4, 2, 5) }; btnOff.Click += (sender, args) => SetVirtualBusQuickAddress(false);
            // The returned task is discarded, so the click returns at once while the pulse runs on
            // its own.
            var btnPulse = new Button { Text = "Pulse", Width = 58, Height = 28, Margin = new Padding(2, 4, 5, 5) }; btnPulse.Click += (sender, args) => _ = PulseVirtualBusQuickAddressAsync();
            var btnAllOff = new Button { Text = "All Inputs OFF", Width = 105, Height = 28, Margin = new Padding(2, 4, 8, 5) }; btnAllOff.Click += (sender, args) => SetAllVirtualBusInputsOff();
            lblVirtualBusLastTx = new Label { Text = "TX: --", AutoSize = true, ForeColor = Color.DarkGreen, Margin = new Padding(5, 7, 10, 5) };
            lblVirtualBusLastRx = new Label { Text = "RX: --", AutoSize = true, ForeColor = Color.DarkBlue, Margin = new Padding(5, 7, 5, 5) };
            lblVirtualBusRemote = new Label { Text = "Remote IO: mapping not received", AutoSize = true, ForeColor = Color.DarkSlateBlue, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(5, 7, 4, 5) };
            // The first argument is the button caption; the second is a separate command key, e.g.
            // "Clear alarm" pairs with "clearAlarm".
            btnVirtualBusRemoteStart = CreateVirtualBusRemoteButton("Start", "start");
            btnVirtualBusRemoteStop = CreateVirtualBusRemoteButton("Stop", "stop");
            btnVirtualBusRemoteReset = CreateVirtualBusRemoteButton("Reset", "reset");
            btnVirtualBusRemoteClearAlarm = CreateVirtualBusRemoteButton("Clear alarm", "clearAlarm");
            topTools.Controls.AddRange(new Control[] { info, portLabel, txtVirtualBusPort, btnVirtualBusOpen, lblVirtualBusStatus, lblVirtualBusProject, lblVirtualBusIoStatus, quickLabel, cbVirtualBusAddress, txtVirtualBusValue, btnOn, btnOff, btnPulse, btnAllOff, lblVirtualBusLastTx, lblVirtualBusLastRx, lblVirtualBusRemote, btnVirtualBusRemoteStart, btnVirtualBusRemoteStop, btnVirtualBusRemoteReset, btnVirtualBusRemoteClearAlarm, CreateFrameMonitorButton("Virtual Bus") });

            var labelBox = new GroupBox { Text = "OLP project labels (In = control / Out = monitor)", Dock = DockStyle.Fill, Padding = new Padding(5) };
            var searchPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false, Padding = new Padding(0) };
            searchPanel.Controls.Add(new Label { Text = "Search:", AutoSize = true, Margin = new Padding(3, 7, 5, 3) });
            txtVirtualBusLabelSearch = new TextBox { Width = 240, Margin = new Padding(0, 3, 8, 3) };
            // Every keystroke in the search box re-renders the label grid, so the filter follows
            // the text as it is typed.
            txtVirtualBusLabelSearch.TextChanged += (sender, args) => RenderVirtualBusLabels();
            searchPanel.Controls.Add(txtVirtualBusLabelSearch);
            searchPanel.Controls.Add(new Label { Text = "Use the label action buttons to change an In address.", AutoSize = true, ForeColor = Color.DarkSlateGray, Margin = new Padding(2, 7, 3, 3) });
            labelBox.Controls.Add(searchPanel);
            dgvVirtualBusLabels = CreateVirtualBusLabelGrid();
            labelBox.Controls.Add(dgvVirtualBusLabels);

            var ioSplit = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(5, 10, 5, 5), RowCount = 1, ColumnCount = 2 };
            ioSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); ioSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            var groupOut = new GroupBox { Text = "OLP -> Tester (Read) [OutW] output monitor", Dock = DockStyle.Fill };
            // Despite its name, dgvVirtualBusInput is the OutW monitor: 128 rows from
            // EIP_START_INDEX with the prefix "OutW" and value "0". Unlike the write grid, it gets
            // no validating or change handlers.
            dgvVirtualBusInput = CreateEipGrid("Value", true); AddInPlace32BitMenu(dgvVirtualBusInput); InitEipRows(dgvVirtualBusInput, EIP_START_INDEX, VirtualBusProtocol.WordCount, "OutW", "0", false); groupOut.Controls.Add(dgvVirtualBusInput); ioSplit.Controls.Add(groupOut, 0, 0);
            var groupIn = new GroupBox { Text = "Tester -> OLP (Write) [InW] raw word control", Dock = DockStyle.Fill };
            // Only this InW grid gets number validation and VirtualBusOutput_CellValueChanged, so
            // edits to a cell value are checked first and then passed to that handler.
            dgvVirtualBusOutput = CreateEipGrid("Value", false); dgvVirtualBusOutput.CellValidating += DgvNumber_CellValidating; dgvVirtualBusOutput.CellValueChanged += VirtualBusOutput_CellValueChanged; AddInPlace32BitMenu(dgvVirtualBusOutput); InitEipRows(dgvVirtualBusOutput, EIP_START_INDEX, VirtualBusProtocol.WordCount, "InW", "0", false); groupIn.Controls.Add(dgvVirtualBusOutput); ioSplit.Controls.Add(groupIn, 1, 0);

            var remoteMappingBox = new GroupBox { Text = "Remote_IO_mapping.dat (project-specific IO)", Dock = DockStyle.Fill, Padding = new Padding(5) };
            dgvVirtualBusRemoteMapping = CreateVirtualBusRemoteMappingGrid();
            remoteMappingBox.Controls.Add(dgvVirtualBusRemoteMapping);

            // The three row percentages add up to 100 (31 + 34 + 35), sharing the body between
            // labels, remote mapping and the IO grids.
            var virtualBody = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(5) };
            virtualBody.RowStyles.Add(new RowStyle(SizeType.Percent, 31F));
            virtualBody.RowStyles.Add(new RowStyle(SizeType.Percent, 34F));
            virtualBody.RowStyles.Add(new RowStyle(SizeType.Percent, 35F));
            virtualBody.Controls.Add(labelBox, 0, 0);
            virtualBody.Controls.Add(remoteMappingBox, 0, 1);
            virtualBody.Controls.Add(ioSplit, 0, 2);
            page.Controls.Add(virtualBody);
            page.Controls.Add(topTools);
            virtualBody.BringToFront();
            // These renders run last, after every grid, label and text box field above has been
            // assigned.
            RenderVirtualBusLabels();
            RenderVirtualBusRemoteCommands();
            RenderVirtualBusRemoteMapping();
        }
        /// <summary>
        /// Builds a smaller Virtual Bus tab with only connect, status, a frame monitor button and
        /// the same pair of 128-word OutW/InW grids. It reuses the fields from the fuller builder,
        /// so the shared click and cell handlers work with either layout.
        /// </summary>
        private void InitMinimalVirtualBusTab()
        {
            var page = new TabPage("Virtual Bus");
            tabControl!.TabPages.Add(page);
            var topTools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
            page.Controls.Add(topTools);
            btnVirtualBusOpen = new Button { Text = "Connect", Width = 100, Height = 30, Margin = new Padding(5, 4, 15, 5) };
            btnVirtualBusOpen.Click += BtnVirtualBusOpen_Click;
            lblVirtualBusStatus = new Label { Text = "Disconnected", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.Red, Margin = new Padding(5, 7, 5, 5) };
            var btnMonitor = CreateFrameMonitorButton("Virtual Bus");
            topTools.Controls.AddRange(new Control[] { btnVirtualBusOpen, lblVirtualBusStatus, btnMonitor });

            var ioSplit = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(5, 10, 5, 5), RowCount = 1, ColumnCount = 2 };
            ioSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); ioSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // The grid panel is added after the toolbar and then brought to the front, so the
            // fill-docked panel is laid out last and takes only the space below the top-docked
            // toolbar.
            page.Controls.Add(ioSplit);
            ioSplit.BringToFront();
            var groupIn = new GroupBox { Text = "Robot -> PC (Read) [OutW]", Dock = DockStyle.Fill }; dgvVirtualBusInput = CreateEipGrid("Value", true); AddInPlace32BitMenu(dgvVirtualBusInput); InitEipRows(dgvVirtualBusInput, EIP_START_INDEX, VirtualBusProtocol.WordCount, "OutW", "0", false); groupIn.Controls.Add(dgvVirtualBusInput); ioSplit.Controls.Add(groupIn, 0, 0);
            var groupOut = new GroupBox { Text = "PC -> Robot (Write) [InW]", Dock = DockStyle.Fill }; dgvVirtualBusOutput = CreateEipGrid("Value", false); dgvVirtualBusOutput.CellValidating += DgvNumber_CellValidating; dgvVirtualBusOutput.CellValueChanged += VirtualBusOutput_CellValueChanged; AddInPlace32BitMenu(dgvVirtualBusOutput); InitEipRows(dgvVirtualBusOutput, EIP_START_INDEX, VirtualBusProtocol.WordCount, "InW", "0", false); groupOut.Controls.Add(dgvVirtualBusOutput); ioSplit.Controls.Add(groupOut, 1, 0);
        }
        /// <summary>
        /// Builds the MC tab: local IPv4 choice, port, IN/OUT start addresses, an open-port button
        /// and two 128-word grids whose row IDs follow the start-address boxes.
        /// </summary>
        private void InitMcProtocolTab()
        {
            var page = new TabPage("MC");
            tabControl!.TabPages.Add(page);
            var topTools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
            page.Controls.Add(topTools);

            // Keeps only IPv4 addresses from a DNS lookup of this machine's own host name, as text
            // for the combo box.
            string[] localIps = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList
                                        .Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                        .Select(ip => ip.ToString()).ToArray();
            var ipLabel = new Label { Text = "PC IP :", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(5, 7, 5, 5) };
            cbMcIp = new ComboBox { Width = 120, Margin = new Padding(5, 5, 10, 5), DropDownStyle = ComboBoxStyle.DropDownList };
            // When no IPv4 address is found, the placeholder "Unknown" still gives the list one
            // entry, so SelectedIndex = 0 is valid either way.
            if (localIps.Length > 0) { cbMcIp.Items.AddRange(localIps); cbMcIp.SelectedIndex = 0; } else { cbMcIp.Items.Add("Unknown"); cbMcIp.SelectedIndex = 0; }
            // With zero or one address there is nothing to choose, so the list is locked.
            if (localIps.Length <= 1) cbMcIp.Enabled = false;

            var portLabel = new Label { Text = "Port:", AutoSize = true, Anchor = AnchorStyles.Left, Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(5, 7, 5, 5) };
            txtMcPort = new TextBox { Text = "5000", Width = 50, Margin = new Padding(5, 5, 10, 5) };
            var writeLabel = new Label { Text = "IN Start Addr:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(5, 7, 5, 5) };
            txtMcWriteStart = new TextBox { Text = "0", Width = 50, Margin = new Padding(5, 5, 10, 5) };
            var readLabel = new Label { Text = "OUT Start Addr:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(5, 7, 5, 5) };
            // Defaults put the write (IN) block at D0 and the read (OUT) block at D1000; these
            // only seed the row IDs set at the end of this method.
            txtMcReadStart = new TextBox { Text = "1000", Width = 50, Margin = new Padding(5, 5, 10, 5) };
            btnMcConnect = new Button { Text = "Open Port", Width = 100, Height = 30, Margin = new Padding(5, 4, 15, 5) };
            btnMcConnect.Click += BtnMcConnect_Click;
            lblMcStatus = new Label { Text = "Port Closed", AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.Red, Margin = new Padding(5, 7, 5, 5) };
            var btnMonitor = CreateFrameMonitorButton("MC");

            // The lambdas read dgvMcRead and dgvMcWrite when they run, not when they are attached;
            // the grids are created further down. The text boxes got their initial Text before
            // these subscriptions, so nothing fires early.
            txtMcReadStart.TextChanged += (s, e) => UpdateMcGridIds(dgvMcRead, txtMcReadStart.Text);
            txtMcWriteStart.TextChanged += (s, e) => UpdateMcGridIds(dgvMcWrite, txtMcWriteStart.Text);

            topTools.Controls.AddRange(new Control[] { ipLabel, cbMcIp, portLabel, txtMcPort, writeLabel, txtMcWriteStart, readLabel, txtMcReadStart, btnMcConnect, lblMcStatus, btnMonitor });
            var ioSplit = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(5, 10, 5, 5), RowCount = 1, ColumnCount = 2 };
            ioSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F)); ioSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            page.Controls.Add(ioSplit);
            ioSplit.BringToFront();

            var groupRead = new GroupBox { Text = "Robot -> PC (Read) 128W", Dock = DockStyle.Fill };
            dgvMcRead = CreateEipGrid("Value", true);
            AddInPlace32BitMenu(dgvMcRead);
            for (int i = 0; i < 128; i++)
            {
                // The "D[i]" text is only a placeholder; UpdateMcGridIds below replaces it with
                // the prefixed ID and D address.
                int rowIdx = dgvMcRead.Rows.Add(new object[] { "+", $"D[{i}]", "0" });
                dgvMcRead.Rows[rowIdx].Cells[0].Style.BackColor = Color.LightGray;
                SetHierarchyIdStyle(dgvMcRead, rowIdx, true);
            }
            groupRead.Controls.Add(dgvMcRead);
            ioSplit.Controls.Add(groupRead, 0, 0);

            var groupWrite = new GroupBox { Text = "PC -> Robot (Write) 128W", Dock = DockStyle.Fill };
            dgvMcWrite = CreateEipGrid("Value", false);
            // As on the Virtual Bus tab, only the write grid validates numbers; the read grid is
            // left without this handler.
            dgvMcWrite.CellValidating += DgvNumber_CellValidating;
            AddInPlace32BitMenu(dgvMcWrite);
            for (int i = 0; i < 128; i++)
            {
                int rowIdx = dgvMcWrite.Rows.Add(new object[] { "+", $"D[{i}]", "0" });
                dgvMcWrite.Rows[rowIdx].Cells[0].Style.BackColor = Color.LightGray;
                SetHierarchyIdStyle(dgvMcWrite, rowIdx, true);
            }
            groupWrite.Controls.Add(dgvMcWrite);
            ioSplit.Controls.Add(groupWrite, 1, 0);

            // Sets the first real IDs from the default text. With the read start at "1000", row 0
            // reads "OutW[EIP_START_INDEX] (D1000)" and row 1 "OutW[EIP_START_INDEX + 1] (D1001)".
            UpdateMcGridIds(dgvMcRead, txtMcReadStart.Text);
            UpdateMcGridIds(dgvMcWrite, txtMcWriteStart.Text);
        }
        /// <summary>
        /// Relabels the ID column of an MC grid from a start address. Text that uint.TryParse
        /// rejects, such as "", "-5" or "abc", leaves every row as it was.
        /// </summary>
        private void UpdateMcGridIds(DataGridView dgv, string startStr)
        {
            if (uint.TryParse(startStr, out uint startAddr))
            {
                // Counts word rows only, so the numbering stays continuous whatever child rows sit
                // between words.
                int idOffsetCounter = 0;
                // The prefix is picked by comparing the reference to dgvMcWrite: the write grid
                // gets "InW" and any other grid passed in gets "OutW".
                string prefix = (dgv == dgvMcWrite) ? "InW" : "OutW";
                for (int i = 0; i < dgv.Rows.Count; i++)
                {
                    // Expanded child rows are skipped and keep their cells. If row 1 is a child of
                    // row 0, rows 0 and 2 become D1000 and D1001 for a start of 1000.
                    if (!IsExpandedChildRow(dgv.Rows[i]))
                    {
                        // uint plus int is computed as long, so the address cannot wrap. A start
                        // of 4294967295 gives D4294967295 for the first word and D4294967296 for
                        // the next.
                        dgv.Rows[i].Cells[1].Value = $"{prefix}[{EIP_START_INDEX + idOffsetCounter}] (D{startAddr + idOffsetCounter})";
                        SetHierarchyIdStyle(dgv, i, true);
                        // Runs for each word row right after its ID text changes, passing that
                        // row's index in the grid.
                        RefreshExpandedLabelsForWord(dgv, i);
                        idOffsetCounter++;
                    }
                }
            }
        }
    }
}
