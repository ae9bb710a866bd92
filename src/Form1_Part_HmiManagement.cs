/*
 * Builds and runs the settings dialog that opens when a widget is double-clicked in edit mode. The
 * handler reads the widget's HmiTag and adds only the rows that fit its Type to a two-column
 * layout. It fills the address list from the grid in hmiGridMap chosen by the active connection:
 * Modbus first, then MC, otherwise EIP. Pressing OK writes the edited values back into the same
 * tag, redraws the widget and records an undo state. The Set and Sel buttons park a callback in
 * the shared onTargetSelected field, which is cleared when the dialog saves or closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Communications_tool
{
    public partial class Form1
    {
        /// <summary>
        /// Each optional control starts as null and is created only for the widget types that use
        /// it. The save handler at the end checks each one for null, so it writes back only the
        /// fields that had a row in the dialog.
        /// </summary>
        private void HmiControl_DoubleClick(object sender, EventArgs e)
        {
            // Outside edit mode a double-click does nothing, so in run mode it never reaches the
            // settings dialog.
            if (!chkEditMode.Checked) return;
            // The sender may be a child of the widget, so FindWidget resolves it to the widget
            // whose Tag holds the settings. If nothing is found, the handler stops.
            var ctrl = FindWidget(sender as Control);
            if (ctrl == null) return;
            HmiTag tag = ctrl.Tag as HmiTag;

            // CodeBlock and WordBtn get a 780-pixel-tall dialog instead of 580 because they add
            // the multi-target or conditional rows.
            bool isCodeBlock = (tag.Type == "CodeBlock" || tag.Type == "WordBtn");
            Form f = new Form { Text = "Widget Settings", Size = new Size(460, isCodeBlock ? 780 : 580), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, AutoScaleMode = AutoScaleMode.Dpi };

            // Column 0 sizes to the widest label and column 1 takes the rest, so every input
            // stretches to the dialog's right edge.
            var tlp = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(10) };
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            Panel pnlSave = new Panel { Dock = DockStyle.Bottom, Height = 50 };
            Button btnSave = new Button { Text = "OK", Width = 90, Height = 30, Location = new Point(340, 10) };
            pnlSave.Controls.Add(btnSave);

            f.Controls.Add(tlp);
            f.Controls.Add(pnlSave);
            // WinForms docks controls in reverse z-order. Bringing the fill panel to the front
            // makes it dock last, so it fills only the space above the bottom OK panel instead of
            // running under it.
            tlp.BringToFront();

            // Controls added to a two-column TableLayoutPanel fill it row by row, so each call
            // puts the label in column 0 and the control in column 1. The order of the calls is
            // the order of the rows on screen, and an empty label text leaves column 0 blank.
            Action<string, Control> AddRow = (lblText, ctrl2) =>
            {
                var lbl = new Label { Text = lblText, Anchor = AnchorStyles.Left, AutoSize = true };
                ctrl2.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                ctrl2.Margin = new Padding(3, 3, 3, 10);
                tlp.Controls.Add(lbl);
                tlp.Controls.Add(ctrl2);
            };

            ComboBox cbDir = null;
            if (tag.Type == "Word")
            {
                cbDir = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cbDir.Items.AddRange(new string[] { "InW", "OutW" });
                // Index 0 (InW) is chosen when GridKey contains "Write" or "InW". Otherwise index
                // 1 (OutW) is chosen, which includes a null GridKey. populateAddresses and the
                // save handler both treat index 1 as the read grid.
                cbDir.SelectedIndex = (tag.GridKey?.Contains("Write") == true || tag.GridKey?.Contains("InW") == true) ? 0 : 1;
                AddRow("Direction:", cbDir);
            }

            ComboBox cbId = null;
            if (tag.Type != "CodeBlock" && tag.Type != "Text")
            {
                cbId = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                AddRow("Address:", cbId);
            }

            ComboBox cbBit = null;
            if (tag.Type == "Lamp" || tag.Type == "Button")
            {
                cbBit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cbBit.Items.AddRange(Enumerable.Range(0, 16).Select(i => $"Bit {i}").ToArray());
                // The list holds Bit 0 to Bit 15, so BitIndex maps straight to the item index.
                cbBit.SelectedIndex = tag.BitIndex;
                AddRow("Bit Index:", cbBit);
            }

            ComboBox cbDataType = null;
            if (tag.Type == "Word" || tag.Type == "WordBtn")
            {
                cbDataType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cbDataType.Items.AddRange(new string[] { "UInt16", "Int32", "Float" });
                // If DataType is not one of the three items, nothing is selected, and on save the
                // empty selection falls back to "UInt16".
                cbDataType.SelectedItem = tag.DataType;
                AddRow("Data Type:", cbDataType);
            }

            ComboBox cbDisplay = null;
            if (tag.Type == "Word")
            {
                cbDisplay = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cbDisplay.Items.AddRange(new string[] { "Dex", "Hex" });
                // A stored "Dec" or an empty value shows as the "Dex" item. Any other value that
                // is not in the list leaves the index at -1, which the next line resets to the
                // first item.
                cbDisplay.SelectedItem = (string.IsNullOrEmpty(tag.DisplayFormat) || tag.DisplayFormat == "Dec") ? "Dex" : tag.DisplayFormat;
                if (cbDisplay.SelectedIndex < 0) cbDisplay.SelectedIndex = 0;
                AddRow("Display Type:", cbDisplay);
            }

            CheckBox chkReadOnly = null;
            if (tag.Type == "Word")
            {
                chkReadOnly = new CheckBox { Text = "Read Only", Checked = tag.IsReadOnly, AutoSize = true };
                // Checking Read Only forces Direction to index 0 (InW) straight away. The save
                // handler forces it again in case the box was already checked when the dialog
                // opened.
                chkReadOnly.CheckedChanged += (s, ev) => { if (chkReadOnly.Checked && cbDir != null) cbDir.SelectedIndex = 0; };
                AddRow("", chkReadOnly);
            }

            CheckBox chkShowAddr = null;
            CheckBox chkShowAddrAndText = null;
            if (tag.Type != "CodeBlock" && tag.Type != "Text")
            {
                chkShowAddr = new CheckBox { Text = "Show IO Address as Text", Checked = tag.ShowAddressAsText, AutoSize = true };
                AddRow("", chkShowAddr);

                chkShowAddrAndText = new CheckBox { Text = "Show Address + Text", Checked = tag.ShowAddressAndText, AutoSize = true };
                AddRow("", chkShowAddrAndText);

                // Dependency: Only one can be checked at a time
                chkShowAddr.CheckedChanged += (s, ev) => { if (chkShowAddr.Checked) chkShowAddrAndText.Checked = false; };
                chkShowAddrAndText.CheckedChanged += (s, ev) => { if (chkShowAddrAndText.Checked) chkShowAddr.Checked = false; };
            }

            ComboBox cbAlign = null;
            if (tag.Type == "Word" || tag.Type == "WordBtn")
            {
                cbAlign = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cbAlign.Items.AddRange(new string[] { "Left", "Center", "Right" });
                // Only MiddleLeft and MiddleRight keep their own entries. Any other alignment
                // shows as Center and is saved back as MiddleCenter.
                if (tag.TextAlign == ContentAlignment.MiddleLeft) cbAlign.SelectedIndex = 0;
                else if (tag.TextAlign == ContentAlignment.MiddleRight) cbAlign.SelectedIndex = 2;
                else cbAlign.SelectedIndex = 1;
                AddRow("Alignment:", cbAlign);
            }

            ComboBox cbAction = null;
            if (tag.Type == "Button")
            {
                cbAction = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                cbAction.Items.AddRange(new string[] { "Toggle", "Momentary" });
                cbAction.SelectedItem = string.IsNullOrEmpty(tag.ActionType) ? "Toggle" : tag.ActionType;
                AddRow("Action Type:", cbAction);
            }

            // Picks the grid name from the widget type, the direction and the connection flags,
            // then lists that grid's addresses in cbId. For example, a Word with Direction OutW
            // (index 1) while Modbus is connected reads "[Modbus] Read Regs". The mapping must
            // stay the same as the one in the save handler, or the listed addresses and the saved
            // GridKey will come from different grids.
            Action populateAddresses = () =>
            {
                if (cbId == null) return;
                cbId.Items.Clear();
                // The list is cleared first, so a disabled address box ends up empty rather than
                // keeping stale entries.
                if (!cbId.Enabled) return;
                string targetGrid = "";
                if (tag.Type == "Word" && cbDir != null)
                {
                    bool isRead = cbDir.SelectedIndex == 1;
                    if (isModbusConnected) targetGrid = isRead ? "[Modbus] Read Regs" : "[Modbus] Write Regs";
                    else if (isMcConnected) targetGrid = isRead ? "[MC] Read (D)" : "[MC] Write (D)";
                    else targetGrid = isRead ? "[EIP] Read (OutW)" : "[EIP] Write (InW)";
                }
                else if (tag.Type == "Lamp" || tag.Type == "Word")
                {
                    if (isModbusConnected) targetGrid = (tag.Type == "Lamp") ? "[Modbus] Read Coils" : "[Modbus] Read Regs";
                    else if (isMcConnected) targetGrid = "[MC] Read (D)";
                    else targetGrid = "[EIP] Read (OutW)";
                }
                else if (tag.Type == "Button" || tag.Type == "WordBtn" || tag.Type == "CodeBlock")
                {
                    if (isModbusConnected) targetGrid = (tag.Type == "Button") ? "[Modbus] Write Coils" : "[Modbus] Write Regs";
                    else if (isMcConnected) targetGrid = "[MC] Write (D)";
                    else targetGrid = "[EIP] Write (InW)";
                }

                if (!string.IsNullOrEmpty(targetGrid) && hmiGridMap.ContainsKey(targetGrid))
                {
                    var grid = hmiGridMap[targetGrid];
                    // When the first column is named "exp", the address text is taken from the
                    // second column.
                    int startCol = (grid.Columns.Count > 0 && grid.Columns[0].Name == "exp") ? 1 : 0;
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        // Rows whose Tag starts with "BIT_" are skipped so that only word-level
                        // addresses are listed.
                        if (row.Tag?.ToString().StartsWith("BIT_") == true) continue;
                        cbId.Items.Add(row.Cells[startCol].Value?.ToString() ?? "");
                    }
                    int idx = cbId.Items.IndexOf(tag.IdKey);
                    // The tag's current IdKey is kept when it is still in the list. Otherwise the
                    // first address is chosen.
                    if (idx >= 0) cbId.SelectedIndex = idx; else if (cbId.Items.Count > 0) cbId.SelectedIndex = 0;
                    // The bit selector is enabled only for register, InW/OutW or (D) grids. Coil
                    // grids such as "[Modbus] Read Coils" disable it, and the save handler then
                    // keeps the old BitIndex.
                    if (cbBit != null) cbBit.Enabled = (targetGrid.Contains("Regs") || targetGrid.Contains("InW") || targetGrid.Contains("OutW") || targetGrid.Contains("(D)"));
                }
            };

            if (cbDir != null) cbDir.SelectedIndexChanged += (s, ev) => { populateAddresses(); };
            // The first fill runs before the cbId change handler below is attached, so the bit
            // labels for the initial address are built separately further down.
            populateAddresses();

            if (cbId != null && cbBit != null)
            {
                // When the address changes, the 16 bit labels are rebuilt from GetBitLabel for the
                // new address. The previously chosen bit position is kept.
                cbId.SelectedIndexChanged += (s, ev) =>
                {
                    int idx = cbBit.SelectedIndex;
                    cbBit.Items.Clear();
                    string cur = cbId.SelectedItem?.ToString();
                    for (int i = 0; i < 16; i++) cbBit.Items.Add(GetBitLabel(cur, i));
                    if (idx >= 0 && idx < 16) cbBit.SelectedIndex = idx; else if (cbBit.Items.Count > 0) cbBit.SelectedIndex = 0;
                };
                string cIk = cbId.SelectedItem?.ToString();
                if (!string.IsNullOrEmpty(cIk))
                {
                    cbBit.Items.Clear();
                    for (int i = 0; i < 16; i++) cbBit.Items.Add(GetBitLabel(cIk, i));
                    // The initial labels come from the address chosen by populateAddresses, and
                    // the tag's own BitIndex is restored when it is between 0 and 15.
                    if (tag.BitIndex >= 0 && tag.BitIndex < 16) cbBit.SelectedIndex = tag.BitIndex;
                }
            }

            TextBox txtMain = null;
            TextBox txtWriteValue = null;
            // Both branches build the same multiline text box, and only the row label differs for
            // Text widgets.
            if (tag.Type != "Text")
            {
                txtMain = new TextBox { Multiline = true, Height = 60, ScrollBars = ScrollBars.Vertical, Text = tag.Text };
                AddRow("Widget Text:", txtMain);
            }
            else { txtMain = new TextBox { Multiline = true, Height = 60, ScrollBars = ScrollBars.Vertical, Text = tag.Text }; AddRow("Display Text:", txtMain); }

            ComboBox cbCondOp = null;
            TextBox txtCondVal = null, txtTrueVal = null, txtFalseVal = null;
            TextBox txtTrueDelay = null, txtFalseDelay = null;

            // A WordBtn writes either the single Write Value or, with Multiple Write checked, up
            // to ten address and value pairs.
            if (tag.Type == "WordBtn")
            {
                txtWriteValue = new TextBox { Text = tag.WriteValue };
                CheckBox chkMulti = new CheckBox { Text = "Multiple Write (Max 10)", Checked = tag.UseMultiTarget, AutoSize = true };
                TableLayoutPanel pnlMulti = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Visible = tag.UseMultiTarget, Padding = new Padding(0, 5, 0, 5) };
                pnlMulti.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
                pnlMulti.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
                pnlMulti.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));

                AddRow("Write Value:", txtWriteValue);
                AddRow("Options:", chkMulti);
                Label lblMultiHeader = new Label { Text = "Multi Targets:", AutoSize = true };
                tlp.Controls.Add(lblMultiHeader);
                tlp.Controls.Add(pnlMulti);
                tlp.SetColumnSpan(pnlMulti, 2);

                // Each stored entry has the form grid|address|value, and entries are separated by
                // ';'. For example, "G1|W0|5;G2|W1|7" fills row 0 with W0 and 5 and row 1 with W1
                // and 7. Rows past the last entry stay blank.
                string[] entries = (tag.MultiTargetInfo ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                List<(TextBox tAddr, TextBox tVal, string info)> rows = new List<(TextBox tAddr, TextBox tVal, string info)>();
                for (int i = 0; i < 10; i++)
                {
                    string[] sub = (i < entries.Length ? entries[i] : "").Split('|');
                    string sID = sub.Length >= 2 ? sub[1] : "", sVal = sub.Length >= 3 ? sub[2] : "";
                    // The address box is read-only, so an address can only be set through the
                    // row's Set button.
                    TextBox tAddr = new TextBox { Text = sID, Width = 150, ReadOnly = true, BackColor = Color.WhiteSmoke };
                    TextBox tVal = new TextBox { Text = sVal, Width = 90 };
                    Button bSel = new Button { Text = "Set", Width = 50, Height = 25 };
                    // The loop variable is copied so that each Set closure refers to its own row
                    // index.
                    int rowIdx = i;
                    // Set highlights the button and stores a callback in onTargetSelected. When
                    // that callback gets a target tag, it shows the target's IdKey and replaces
                    // the row's info with GridKey|IdKey. Pressing another Set first replaces the
                    // pending callback.
                    bSel.Click += (s, ev) => { bSel.BackColor = Color.Yellow; onTargetSelected = (tg) => { tAddr.Text = tg.IdKey; rows[rowIdx] = (tAddr, tVal, $"{tg.GridKey}|{tg.IdKey}"); bSel.BackColor = Color.Transparent; }; };
                    pnlMulti.Controls.Add(tAddr); pnlMulti.Controls.Add(tVal); pnlMulti.Controls.Add(bSel);
                    // A row's info is "grid|address" when the entry had at least two fields, or
                    // empty otherwise.
                    rows.Add((tAddr, tVal, sub.Length >= 2 ? $"{sub[0]}|{sub[1]}" : ""));
                }
                chkMulti.CheckedChanged += (s, ev) => { pnlMulti.Visible = chkMulti.Checked; txtWriteValue.Enabled = !chkMulti.Checked; };
                // This handler is attached before the general OK handler, so it runs first. Rows
                // are kept only when they have both info and a value. For example, info "G1|W0"
                // with value 5 becomes "G1|W0|5". With the box unchecked, MultiTargetInfo is left
                // unchanged.
                btnSave.Click += (s, ev) => { tag.UseMultiTarget = chkMulti.Checked; if (tag.UseMultiTarget) { List<string> final = new List<string>(); foreach (var r in rows) if (!string.IsNullOrEmpty(r.info) && !string.IsNullOrEmpty(r.tVal.Text)) final.Add(r.info + "|" + r.tVal.Text); tag.MultiTargetInfo = string.Join(";", final); } };
            }
            else if (tag.Type == "CodeBlock")
            {
                // The handler returns without showing this dialog while another form titled
                // "Widget Settings" is open.
                if (Application.OpenForms.OfType<Form>().Any(x => x.Text == "Widget Settings" && x != f)) return;
                // Makes the grey description for a stored target string. WordBtn forms show the
                // decoded text in field 1, and other forms need at least five fields. For example,
                // "Lamp|G|OutW[2]|3|UInt16" shows "OutW[2] (" plus GetBitLabel("OutW[2]", 3) plus
                // ")", while a Word target shows "address (Word)".
                Func<string, string> GetTargetDesc = (info) => {
                    string[] p = (info ?? "").Split('|'); if (p.Length < 1 || string.IsNullOrEmpty(p[0])) return "None";
                    if (p[0] == "WordBtnTrigger" || p[0] == "WordBtn") return "WordBtn: " + Decode(p[1]);
                    if (p.Length < 5) return "None"; return (p[0] == "Lamp" || p[0] == "Button") ? $"{p[2]} ({GetBitLabel(p[2], int.Parse(p[3]))})" : $"{p[2]} (Word)";
                };
                // Adds one target row: a text box, a Sel button, a clear button and a description
                // label. onUpdate writes the new target string straight into the matching tag
                // property, so target changes reach the tag at once and not only when OK is
                // pressed.
                Action<string, Color, string, Action<string>> AddTarget = (lblTitle, color, info, onUpdate) =>
                {
                    string[] initP = (info ?? "").Split('|'); string initTxt = "";
                    // The initial text is the decoded WordBtn text, taken from field 5 when there
                    // are at least six fields and from field 1 otherwise. Other targets show the
                    // address in field 2, and Lamp or Button targets show the bit label instead.
                    if ((initP.Length >= 2 && (initP[0] == "WordBtn" || initP[0] == "WordBtnTrigger"))) initTxt = Decode((initP[0] == "WordBtn" ? (initP.Length >= 6 ? initP[5] : initP[1]) : initP[1]));
                    else if (initP.Length >= 3) initTxt = initP[2];
                    if (initP.Length >= 4 && (initP[0] == "Lamp" || initP[0] == "Button")) initTxt = GetBitLabel(initP[2], int.Parse(initP[3]));

                    TextBox txtManual = new TextBox { Text = initTxt, Width = 110 };
                    Button btnSel = new Button { Text = "Sel", Width = 35, Margin = new Padding(0) };
                    Button btnClr = new Button { Text = "X", Width = 25, Margin = new Padding(0) };
                    Label lblDesc = new Label { Text = GetTargetDesc(info), AutoSize = true, ForeColor = Color.Gray, Font = new Font(this.Font.FontFamily, 8F) };
                    btnSel.Click += (s, ev) => { btnSel.BackColor = Color.Yellow; onTargetSelected = (tg) => {
                        // WordBtn targets are encoded as a seven-field "WordBtn" string for the
                        // Compare row and as "WordBtnTrigger|text|WidgetId" for the run rows. Any
                        // other widget is encoded as
                        // Type|GridKey|IdKey|BitIndex|DataType|WidgetId.
                        string n = ""; if (tg.Type == "WordBtn") { n = lblTitle.Contains("Compare") ? $"WordBtn|{Encode(tg.Text)}|{tg.GridKey}|{tg.IdKey}|{tg.DataType}|{Encode(tg.Text)}|{tg.WidgetId}" : $"WordBtnTrigger|{Encode(tg.Text)}|{tg.WidgetId}"; txtManual.Text = tg.Text; }
                        else { n = $"{tg.Type}|{tg.GridKey}|{tg.IdKey}|{tg.BitIndex}|{tg.DataType}|{tg.WidgetId}"; if (tg.Type == "Lamp" || tg.Type == "Button") txtManual.Text = GetBitLabel(tg.IdKey, tg.BitIndex); else txtManual.Text = tg.IdKey; }
                        // Setting txtManual.Text above fires its TextChanged parser first. Calling
                        // onUpdate afterwards makes the selected target's string override whatever
                        // the parser derived.
                        onUpdate(n); lblDesc.Text = GetTargetDesc(n); btnSel.BackColor = Color.LightGray; }; };
                    btnClr.Click += (s, ev) => { onUpdate(""); txtManual.Text = ""; lblDesc.Text = "None"; };
                    // Typing sets the target from the text: first as an absolute bit such as In[n]
                    // or Out[n], then by matching a grid row's address prefix. An empty box clears
                    // the target.
                    txtManual.TextChanged += (s, ev) => {
                        string txt = txtManual.Text.Trim(); 
                        if (string.IsNullOrEmpty(txt)) { onUpdate(""); return; }
                        // The pattern needs the bracket right after In or Out, so "OutW[2]" does
                        // not match. "Out[35]" does match and gives word 35/16 = 2 and bit 35%16 =
                        // 3, that is OutW[2] bit 3.
                        var exactMatch = System.Text.RegularExpressions.Regex.Match(txt, @"(In|Out)\[(\d+)\]");
                        if (exactMatch.Success)
                        {
                            string type = exactMatch.Groups[1].Value; int bit = int.Parse(exactMatch.Groups[2].Value);
                            int word = bit / 16; int bidx = bit % 16;
                            string wordAddr = $"{type}W[{word}]";
                            string bestKey = null;
                            foreach(var kvp in hmiGridMap)
                            {
                                bool isRead = kvp.Key.Contains("Read") || kvp.Key.Contains("Input");
                                bool isWrite = kvp.Key.Contains("Write") || kvp.Key.Contains("Output") || kvp.Key.Contains("Coil");
                                // Out bits are looked up in read or input grids, and In bits in
                                // write, output or coil grids.
                                bool match = (type == "Out" && isRead) || (type == "In" && isWrite);
                                if(match)
                                {
                                    bool isPriority = (isEipConnected && kvp.Key.Contains("[EIP]")) || 
                                                     (isModbusConnected && kvp.Key.Contains("[Modbus]")) || 
                                                     (isMcConnected && kvp.Key.Contains("[MC]"));
                                    // A matching grid of the connected protocol wins at once.
                                    // Otherwise the first matching key in the map's enumeration
                                    // order is kept as a fallback.
                                    if(isPriority)
                                    {
                                        bestKey = kvp.Key;
                                        break;
                                    }
                                    if(bestKey == null) bestKey = kvp.Key;
                                }
                            }

                            if (bestKey != null)
                            {
                                onUpdate($"Lamp|{bestKey}|{wordAddr}|{bidx}|UInt16");
                                lblDesc.Text = GetTargetDesc($"Lamp|{bestKey}|{wordAddr}|{bidx}|UInt16");
                                return;
                            }
                        }

                        // This fallback keeps at most one row per grid: the first row whose
                        // address prefix, the text before its first space, starts the typed text.
                        // A row with an empty address cell has an empty prefix and so matches any
                        // text.
                        var results = new List<(string key, string id, int bit, bool m1, bool m2, int p)>();
                        // rDir is the typed text before the first '[', for example "OutW" for
                        // "OutW[2]". It is compared with the bracketed direction in the grid
                        // names.
                        string rDir = txt.Contains("[") ? txt.Substring(0, txt.IndexOf('[')) : txt;
                        foreach (var kvp in hmiGridMap)
                        {
                            var g = kvp.Value; int startCol = (g.Columns.Count > 0 && g.Columns[0].Name == "exp") ? 1 : 0;
                            foreach (DataGridViewRow r in g.Rows)
                            {
                                string fil = r.Cells[startCol].Value?.ToString() ?? "", prefix = fil;
                                int sp = fil.IndexOf(' '); if (sp > 0) prefix = fil.Substring(0, sp);
                                if (!txt.StartsWith(prefix)) continue;
                                
                                // The bit is the number after the last "Bit " with any ')'
                                // removed. For example, text ending in "Bit 5)" gives 5, and text
                                // without "Bit " gives 0.
                                int bVal = 0; if(txt.Contains("Bit ")) int.TryParse(txt.Split(new string[]{"Bit "}, StringSplitOptions.None).Last().Replace(")", ""), out bVal);

                                var ma1 = (isEipConnected && kvp.Key.Contains("[EIP]")) || (isModbusConnected && kvp.Key.Contains("[Modbus]")) || (isMcConnected && kvp.Key.Contains("[MC]"));
                                var ma2 = (kvp.Key.Contains($"({rDir})") || (rDir == "In" && kvp.Key.Contains("(InW)")) || (rDir == "Out" && kvp.Key.Contains("(OutW)")));
                                var pr = kvp.Key.Contains("[EIP]") ? 3 : (kvp.Key.Contains("[Modbus]") ? 2 : 1);
                                results.Add((kvp.Key, fil, bVal, ma1, ma2, pr));
                                break;
                            }
                        }
                        if (results.Count > 0)
                        {
                            // Candidates are ranked by a grid of the connected protocol first,
                            // then by a matching direction, then by protocol rank: EIP 3, Modbus
                            // 2, others 1.
                            var b = results.OrderByDescending(x => x.m1).ThenByDescending(x => x.m2).ThenByDescending(x => x.p).First();
                            // Grids named with Coil, Lamp or Button are stored as Lamp targets,
                            // and all others as Word targets.
                            string dt = b.key.Contains("Coil") || b.key.Contains("Lamp") || b.key.Contains("Button") ? "Lamp" : "Word";
                            onUpdate($"{dt}|{b.key}|{b.id}|{b.bit}|UInt16");
                            lblDesc.Text = GetTargetDesc($"{dt}|{b.key}|{b.id}|{b.bit}|UInt16");
                        }
                    };
                    FlowLayoutPanel pnl = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                    pnl.Controls.Add(txtManual); pnl.Controls.Add(btnSel); pnl.Controls.Add(btnClr);
                    AddRow(lblTitle, pnl); AddRow("", lblDesc);
                };

                // Section headings use an empty grey label in column 1 so that they take a full
                // row.
                AddRow("--- CONDITIONAL ---", new Label { AutoSize = true, ForeColor = Color.Gray, Text = "" });
                AddTarget("Compare Target:", Color.Blue, tag.CondTargetInfo, (v) => tag.CondTargetInfo = v);
                cbCondOp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
                cbCondOp.Items.AddRange(new string[] { "==", "<>", ">", "<", ">=", "<=", "Triggered" });
                // A stored "!=" is shown as "<>", and an empty operator defaults to "==".
                string loadOp = tag.CondOp; if (loadOp == "!=") loadOp = "<>"; if (string.IsNullOrEmpty(loadOp)) loadOp = "==";
                cbCondOp.SelectedItem = loadOp;
                txtCondVal = new TextBox { Text = tag.CondVal, Width = 80 };
                FlowLayoutPanel pnlComp = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                pnlComp.Controls.Add(cbCondOp); pnlComp.Controls.Add(txtCondVal);
                AddRow("Compare:", pnlComp);
                AddRow("--- TRUE RUN ---", new Label { AutoSize = true, ForeColor = Color.Gray, Text = "" });
                AddTarget("Run Target:", Color.Green, tag.TrueTargetInfo, (v) => tag.TrueTargetInfo = v);
                txtTrueVal = new TextBox { Text = tag.TrueVal, Width = 140 };
                AddRow("Value:", txtTrueVal);
                // An empty delay is shown as "0" here and saved as "0" on OK.
                txtTrueDelay = new TextBox { Text = string.IsNullOrEmpty(tag.TrueDelay) ? "0" : tag.TrueDelay, Width = 80 };
                AddRow("Delay T[s]:", txtTrueDelay);
                AddRow("--- FALSE RUN ---", new Label { AutoSize = true, ForeColor = Color.Gray, Text = "" });
                AddTarget("Run Target:", Color.Red, tag.FalseTargetInfo, (v) => tag.FalseTargetInfo = v);
                txtFalseVal = new TextBox { Text = tag.FalseVal, Width = 140 };
                AddRow("Value:", txtFalseVal);
                txtFalseDelay = new TextBox { Text = string.IsNullOrEmpty(tag.FalseDelay) ? "0" : tag.FalseDelay, Width = 80 };
                AddRow("Delay T[s]:", txtFalseDelay);
            }

            // This general OK handler runs after the WordBtn multi-target handler when both are
            // attached.
            btnSave.Click += (s, ev) => {
                if (tag.Type == "Word" && chkReadOnly != null && chkReadOnly.Checked && cbDir != null) cbDir.SelectedIndex = 0;
                // The grid is computed again from the current connection flags, the same way as in
                // populateAddresses. Text widgets match no branch and are saved with an empty
                // GridKey. CodeBlock widgets have no address box and are saved with an empty
                // IdKey.
                string newGrid = ""; if (tag.Type == "Word" && cbDir != null)
                {
                    bool isRead = (cbDir.SelectedIndex == 1);
                    if (isModbusConnected) newGrid = isRead ? "[Modbus] Read Regs" : "[Modbus] Write Regs";
                    else if (isMcConnected) newGrid = isRead ? "[MC] Read (D)" : "[MC] Write (D)";
                    else newGrid = isRead ? "[EIP] Read (OutW)" : "[EIP] Write (InW)";
                }
                else if (tag.Type == "Lamp" || tag.Type == "Word")
                {
                    if (isModbusConnected) newGrid = tag.Type == "Lamp" ? "[Modbus] Read Coils" : "[Modbus] Read Regs";
                    else if (isMcConnected) newGrid = "[MC] Read (D)"; else newGrid = "[EIP] Read (OutW)";
                }
                else if (tag.Type == "Button" || tag.Type == "WordBtn" || tag.Type == "CodeBlock")
                {
                    if (isModbusConnected) newGrid = tag.Type == "Button" ? "[Modbus] Write Coils" : "[Modbus] Write Regs";
                    else if (isMcConnected) newGrid = "[MC] Write (D)"; else newGrid = "[EIP] Write (InW)";
                }
                
                tag.GridKey = newGrid; tag.IdKey = cbId?.SelectedItem?.ToString() ?? "";
                // BitIndex is written only while the bit selector is enabled, so a coil grid keeps
                // the previous value.
                if (cbBit != null && cbBit.Enabled) tag.BitIndex = cbBit.SelectedIndex;
                if (cbDataType != null) tag.DataType = cbDataType.SelectedItem?.ToString() ?? "UInt16";
                if (cbDisplay != null) tag.DisplayFormat = cbDisplay.SelectedItem?.ToString() ?? "Dex";
                if (chkReadOnly != null) tag.IsReadOnly = chkReadOnly.Checked;
                if (chkShowAddr != null) 
                {
                    tag.ShowAddressAsText = chkShowAddr.Checked;
                }
                if (cbAlign != null)
                {
                    if (cbAlign.SelectedIndex == 0) tag.TextAlign = ContentAlignment.MiddleLeft;
                    else if (cbAlign.SelectedIndex == 2) tag.TextAlign = ContentAlignment.MiddleRight;
                    else tag.TextAlign = ContentAlignment.MiddleCenter;
                }
                // tag.Text is always written back because txtMain is created for every widget
                // type.
                if (txtMain != null) tag.Text = txtMain.Text; if (txtWriteValue != null) tag.WriteValue = txtWriteValue.Text;
                
                if (chkShowAddrAndText != null)
                {
                    tag.ShowAddressAndText = chkShowAddrAndText.Checked;
                }
                if (cbAction != null) tag.ActionType = cbAction.SelectedItem?.ToString() ?? "Toggle";
                UpdateWidgetAppearance(ctrl, tag);
                if (tag.Type == "CodeBlock") {
                    if(cbCondOp != null) tag.CondOp = cbCondOp.SelectedItem?.ToString() ?? "=="; if(txtCondVal != null) tag.CondVal = txtCondVal.Text;
                    if(txtTrueVal != null) tag.TrueVal = txtTrueVal.Text; if(txtFalseVal != null) tag.FalseVal = txtFalseVal.Text;
                    if(txtTrueDelay != null) tag.TrueDelay = string.IsNullOrEmpty(txtTrueDelay.Text) ? "0" : txtTrueDelay.Text;
                    if(txtFalseDelay != null) tag.FalseDelay = string.IsNullOrEmpty(txtFalseDelay.Text) ? "0" : txtFalseDelay.Text;
                }
                // Clearing onTargetSelected stops a later widget click from writing into this
                // dialog's controls after it closes.
                ctrl.Tag = tag; SaveStateForUndo(); onTargetSelected = null;
                f.Close();
            };

            // Closing without OK also clears the pending target callback.
            f.FormClosed += (s, ev) => { onTargetSelected = null; };
            // A spacer label after the last row leaves some room at the bottom of the scrolling
            // layout.
            tlp.Controls.Add(new Label { Height = 20 }); 
            // The CodeBlock dialog is modeless and owned by the main form, so other widgets can
            // still be clicked to pick targets, and WinForms disposes it when it closes. The other
            // types use a modal dialog that is disposed explicitly once it returns.
            if (isCodeBlock) f.Show(this); else { f.ShowDialog(); f.Dispose(); }
        }
    }
}
