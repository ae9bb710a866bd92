/*
 * Builds and shows a settings dialog for one operator-panel widget, binds the widget to an address
 * in one of the register or coil grids, and writes the chosen options back to its HmiTag when OK
 * is pressed. The widget's type decides which rows the dialog gets, and several local lambdas
 * share those controls through captured variables so that changing direction, data type or address
 * rebuilds the dependent lists. The connected protocol picks which grid supplies addresses, and
 * the OK handler repeats the same grid choice, so the two must be kept in step. Script blocks and
 * multi-write buttons open as modeless windows, because the user may need to pick targets on the
 * main form while they are open. Every other widget type opens a modal dialog. Closing the dialog
 * clears the shared onTargetSelected callback so that a pending pick cannot reach a closed window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using NModbus;
using System.IO.Ports;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Media;
using System.Linq;
using Microsoft.Win32;
using System.Text.Json;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using ComboBox = System.Windows.Forms.ComboBox;
using DataGridView = System.Windows.Forms.DataGridView;
using Font = System.Drawing.Font;
using Label = System.Windows.Forms.Label;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Timer = System.Windows.Forms.Timer;

namespace Communications_tool
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Opens the settings window for the double-clicked widget. The code handles the types
        /// Lamp, Button, Word, WordBtn, CodeBlock and Text.
        /// </summary>
        private void HmiControl_DoubleClick(object sender, EventArgs e)
        {
            // Settings open only while the panel is in edit mode, so a double-click during normal
            // operation does nothing here.
            if (!chkEditMode.Checked) return;
            // The sender may be an inner child of the widget, so it is resolved to the widget
            // control first; if nothing is resolved, no dialog opens.
            Control c = FindWidget(sender as Control);
            if (c == null) return;

            HmiTag tag = c.Tag as HmiTag;
            // Large dialogs are the script block and the write-value button; they get extra height
            // and are later shown modeless instead of modal.
            bool isLargeDialog = (tag.Type == "CodeBlock" || tag.Type == "WordBtn");
            // The result is 900x780 for CodeBlock, 460x780 for WordBtn and 460x580 for every other
            // type.
            Size dialogSize = tag.Type == "CodeBlock" ? new Size(900, 780) : new Size(460, isLargeDialog ? 780 : 580);
            Form f = new Form() { Text = "Widget Settings", Size = dialogSize, StartPosition = FormStartPosition.Manual, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, AutoScaleMode = AutoScaleMode.None };
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            // Centres the dialog over the main form. For example, Left=100 and Width=1200 with a
            // 460-wide dialog give 100+(1200-460)/2 = 470.
            int centeredLeft = Left + (Width - f.Width) / 2;
            int centeredTop = Top + (Height - f.Height) / 2;
            // Clamps the centred position into the screen's working area, so a main form near a
            // screen edge still yields a fully visible dialog; the left and top edges win if the
            // dialog is larger than the area.
            f.Location = new Point(
                Math.Max(workingArea.Left, Math.Min(centeredLeft, workingArea.Right - f.Width)),
                Math.Max(workingArea.Top, Math.Min(centeredTop, workingArea.Bottom - f.Height)));

            // Two-column grid of label and editor rows; the first column sizes to the longest
            // label and the second takes the remaining width.
            TableLayoutPanel tlp = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(10) };
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            // The OK button is placed at a fixed x of 340, which fits the 460-wide dialogs; the
            // 900-wide script dialog keeps it at the same spot.
            Panel footer = new Panel() { Dock = DockStyle.Bottom, Height = 50 };
            Button btnOk = new Button() { Text = "OK", Width = 90, Height = 30, Location = new Point(340, 10) };
            footer.Controls.Add(btnOk);

            f.Controls.Add(tlp);
            f.Controls.Add(footer);
            // Docking is laid out in reverse z-order, so bringing the fill panel to the front lets
            // the bottom footer reserve its 50 pixels first and keeps the rows from running under
            // the OK button.
            tlp.BringToFront();

            // Adds one label and control pair, which fills one row of the two-column layout. It
            // returns the label so a caller can hide the whole row later by hiding both the label
            // and the control.
            Func<string, Control, Label> addRow = (lblText, ctrl) => {
                Label lbl = new Label() { Text = lblText, Anchor = AnchorStyles.Left, AutoSize = true };
                ctrl.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                ctrl.Margin = new Padding(3, 3, 3, 10);
                tlp.Controls.Add(lbl); tlp.Controls.Add(ctrl);
                return lbl;
            };

            // Declared early and filled in only for CodeBlock further down; the lambdas below
            // capture these variables, not their current values, so they see the script editor
            // once it is created, and the null checks cover events raised before that.
            RichTextBox txtScriptCode = null;
            Label lblScriptStatus = null;
            RadioButton rbSequenceMode = null;
            RadioButton rbManualMode = null;
            Button btnOpenSequenceBuilder = null;
            // Script blocks get a mode choice between a generated sequence and a hand-written
            // script; any ProgramMode other than SequenceBuilder, ignoring case, starts on Manual
            // Script.
            if (tag.Type == "CodeBlock")
            {
                // Set on the tag as soon as the dialog opens, not only on OK.
                tag.UseScriptMode = true;
                FlowLayoutPanel modePanel = new FlowLayoutPanel() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
                rbSequenceMode = new RadioButton() { Text = "Sequence Builder", AutoSize = true, Checked = string.Equals(tag.ProgramMode, "SequenceBuilder", StringComparison.OrdinalIgnoreCase) };
                rbManualMode = new RadioButton() { Text = "Manual Script", AutoSize = true, Checked = !rbSequenceMode.Checked };
                modePanel.Controls.Add(rbSequenceMode);
                modePanel.Controls.Add(rbManualMode);
                addRow("Program Mode:", modePanel);

                btnOpenSequenceBuilder = new Button
                {
                    Text = "Open Sequence Builder",
                    AutoSize = true,
                    Height = 30
                };
                // Edits the stored sequence in a child dialog owned by this one. The result is
                // written straight onto the tag, so it stays even if this settings dialog is later
                // closed without OK.
                btnOpenSequenceBuilder.Click += (s, ev) =>
                {
                    using (SequenceBuilderForm builder = new SequenceBuilderForm(SequenceDefinitionStore.Deserialize(tag.SequenceJson), GetSequenceTargetOptions()))
                    {
                        // A cancelled builder leaves the tag and the editor unchanged.
                        if (builder.ShowDialog(f) != DialogResult.OK) return;

                        // The JSON is kept as the editable source, and the script text is
                        // regenerated from it so the two match.
                        tag.ProgramMode = "SequenceBuilder";
                        tag.SequenceJson = SequenceDefinitionStore.Serialize(builder.Result);
                        tag.CodeContent = SequenceCodeGenerator.Generate(builder.Result);
                        rbSequenceMode.Checked = true;
                        // Generated code is shown read-only, since manual edits would be
                        // overwritten the next time the sequence is generated.
                        if (txtScriptCode != null)
                        {
                            txtScriptCode.Text = tag.CodeContent;
                            txtScriptCode.ReadOnly = true;
                            txtScriptCode.BackColor = Color.WhiteSmoke;
                        }
                        if (lblScriptStatus != null)
                        {
                            lblScriptStatus.Text = "Sequence generated";
                            lblScriptStatus.ForeColor = Color.DarkGreen;
                        }
                    }
                };
                addRow("", btnOpenSequenceBuilder);

                // Keeps the tag's ProgramMode and the editor's read-only state in line with the
                // selected radio button. Both radios call it, so one switch runs it twice, once
                // for the button that unchecks and once for the one that checks; the result is the
                // same.
                Action updateCodeBlockModeUi = () =>
                {
                    bool sequenceMode = rbSequenceMode.Checked;
                    tag.ProgramMode = sequenceMode ? "SequenceBuilder" : "Manual";
                    if (txtScriptCode != null)
                    {
                        txtScriptCode.ReadOnly = sequenceMode;
                        txtScriptCode.BackColor = sequenceMode ? Color.WhiteSmoke : Color.White;
                    }
                };
                rbSequenceMode.CheckedChanged += (s, ev) => updateCodeBlockModeUi();
                rbManualMode.CheckedChanged += (s, ev) => updateCodeBlockModeUi();
            }

            ComboBox cbDir = null;
            // Word widgets choose between the input word direction (index 0, InW) and the output
            // word direction (index 1, OutW).
            if (tag.Type == "Word")
            {
                cbDir = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
                cbDir.Items.AddRange(new object[] { "InW", "OutW" });
                // An existing grid key containing "Write" or "InW" selects index 0, and any other
                // key, including a null one, selects index 1.
                cbDir.SelectedIndex = tag.GridKey?.Contains("Write") == true || tag.GridKey?.Contains("InW") == true ? 0 : 1;
                addRow("Direction:", cbDir);
            }

            ComboBox cbId = null;
            Label lblAddressRow = null;
            // Every type except script blocks and plain text is bound to an address.
            if (tag.Type != "CodeBlock" && tag.Type != "Text")
            {
                cbId = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
                lblAddressRow = addRow("Address:", cbId);
            }

            ComboBox cbBit = null;
            // Lamps and buttons address a single bit; the list starts as "Bit 0" to "Bit 15" and
            // is relabelled once an address is known.
            if (tag.Type == "Lamp" || tag.Type == "Button") { 
                cbBit = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
                cbBit.Items.AddRange(Enumerable.Range(0, 16).Select(i => $"Bit {i}").ToArray());
                // The stored BitIndex is used directly as the list index, so it must lie between 0
                // and 15 here.
                cbBit.SelectedIndex = tag.BitIndex; addRow("Bit Index:", cbBit); 
            }

            ComboBox cbDataType = null;
            if (tag.Type == "Word" || tag.Type == "WordBtn")
            {
                cbDataType = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
                cbDataType.Items.AddRange(new string[] { "UInt16", "UInt8", "BitField", "Int32", "Float" });
                cbDataType.SelectedItem = tag.DataType;
                // A stored data type that is not in the list, or is missing, leaves no selection,
                // so the first entry is chosen instead.
                if (cbDataType.SelectedIndex < 0) cbDataType.SelectedIndex = 0; // Default to UInt16
                addRow("Data Type:", cbDataType);
            }

            TextBox txtBitFieldStart = null;
            NumericUpDown numBitFieldLength = null;
            Label lblBitFieldPreview = null;
            Label lblBitFieldStartRow = null;
            Label lblBitFieldLengthRow = null;
            Label lblBitFieldPreviewRow = null;
            // Bit-field rows are always created for word widgets but stay hidden unless a
            // bit-field data type is selected; see updateBitFieldControls.
            if (tag.Type == "Word" || tag.Type == "WordBtn")
            {
                // The start text is filled only when the tag is already a bit field; it stays
                // empty otherwise, so syncBitFieldStartFromAddress can fill it from the chosen
                // address.
                txtBitFieldStart = new TextBox() { Text = IsBitFieldDataType(tag.DataType) ? GetBitFieldStartLabel(tag) : "", Width = 120 };
                // The length is limited to 1 to 16 bits, one 16-bit word.
                numBitFieldLength = new NumericUpDown() { Minimum = 1, Maximum = 16, Value = NormalizeBitLength(tag.BitLength), Width = 80 };
                lblBitFieldPreview = new Label() { AutoSize = true, ForeColor = Color.Gray, Text = "" };
                lblBitFieldStartRow = addRow("Start Bit:", txtBitFieldStart);
                lblBitFieldLengthRow = addRow("Length:", numBitFieldLength);
                lblBitFieldPreviewRow = addRow("Preview:", lblBitFieldPreview);
            }

            ComboBox cbDisplay = null;
            if (tag.Type == "Word")
            {
                cbDisplay = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
                cbDisplay.Items.AddRange(new object[] { "Dex", "Hex" });
                // An empty or "Dec" format maps onto the list entry "Dex"; any value not in the
                // list leaves no selection, and the next line falls back to the first entry.
                cbDisplay.SelectedItem = string.IsNullOrEmpty(tag.DisplayFormat) || tag.DisplayFormat == "Dec" ? "Dex" : tag.DisplayFormat;
                if (cbDisplay.SelectedIndex < 0) cbDisplay.SelectedIndex = 0;
                addRow("Display Type:", cbDisplay);
            }

            CheckBox chkReadOnly = null;
            if (tag.Type == "Word")
            {
                chkReadOnly = new CheckBox() { Text = "Read Only", Checked = tag.IsReadOnly, AutoSize = true };
                // Checking Read Only forces the direction to index 0, which runs the direction
                // handler and so refills the address list.
                chkReadOnly.CheckedChanged += (s, ev) =>
                {
                    if (chkReadOnly.Checked && cbDir != null) cbDir.SelectedIndex = 0;
                };
                addRow("", chkReadOnly);
            }

            CheckBox chkShowAddr = null;
            CheckBox chkShowAddrAndText = null;
            // The two display options exclude each other: checking one unchecks the other, and
            // both may be off.
            if (tag.Type != "CodeBlock" && tag.Type != "Text")
            {
                chkShowAddr = new CheckBox() { Text = "Show IO Address as Text", Checked = tag.ShowAddressAsText, AutoSize = true };
                addRow("", chkShowAddr);
                chkShowAddrAndText = new CheckBox() { Text = "Show Address + Text", Checked = tag.ShowAddressAndText, AutoSize = true };
                addRow("", chkShowAddrAndText);
                chkShowAddr.CheckedChanged += (s, ev) =>
                {
                    if (chkShowAddr.Checked) chkShowAddrAndText.Checked = false;
                };
                chkShowAddrAndText.CheckedChanged += (s, ev) =>
                {
                    if (chkShowAddrAndText.Checked) chkShowAddr.Checked = false;
                };
            }

            ComboBox cbAlign = null;
            if (tag.Type == "Word" || tag.Type == "WordBtn")
            {
                cbAlign = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
                cbAlign.Items.AddRange(new object[] { "Left", "Center", "Right" });
                // Only middle-left and middle-right map to their own entries; any other stored
                // alignment shows as Center.
                if (tag.TextAlign == ContentAlignment.MiddleLeft) cbAlign.SelectedIndex = 0;
                else if (tag.TextAlign == ContentAlignment.MiddleRight) cbAlign.SelectedIndex = 2;
                else cbAlign.SelectedIndex = 1;
                addRow("Alignment:", cbAlign);
            }

            ComboBox cbAction = null;
            if (tag.Type == "Button")
            {
                cbAction = new ComboBox() { DropDownStyle = ComboBoxStyle.DropDownList };
                cbAction.Items.AddRange(new object[] { "Toggle", "Momentary" });
                // An empty action type shows as Toggle.
                cbAction.SelectedItem = string.IsNullOrEmpty(tag.ActionType) ? "Toggle" : tag.ActionType;
                addRow("Action Type:", cbAction);
            }

            // Refills the address list from the grid that matches the widget type, the direction
            // and the connected protocol, then restores the saved address. It runs once at start
            // and again whenever the direction or the data type changes.
            Action populateAddresses = () =>
            {
                if (cbId == null) return;
                cbId.Items.Clear();
                // A disabled address list is left empty.
                if (!cbId.Enabled) return;

                // Protocol priority is Modbus, then MC, then EIP as the fallback. For Word
                // widgets, direction index 1 selects the read grid and index 0 the write grid.
                string gridKey = "";
                if (tag.Type == "Word" && cbDir != null)
                {
                    bool isRead = cbDir.SelectedIndex == 1;
                    if (isModbusConnected) gridKey = isRead ? "[Modbus] Read Regs" : "[Modbus] Write Regs";
                    else if (isMcConnected) gridKey = isRead ? "[MC] Read (D)" : "[MC] Write (D)";
                    else gridKey = isRead ? "[EIP] Read (OutW)" : "[EIP] Write (InW)";
                }
                else if (tag.Type == "Lamp" || tag.Type == "Word")
                {
                    // Lamps read coils on Modbus, while word values read holding registers; on MC
                    // and EIP both use the same read word grid.
                    if (isModbusConnected) gridKey = tag.Type == "Lamp" ? "[Modbus] Read Coils" : "[Modbus] Read Regs";
                    else if (isMcConnected) gridKey = "[MC] Read (D)";
                    else gridKey = "[EIP] Read (OutW)";
                }
                else if (tag.Type == "Button" || tag.Type == "WordBtn" || tag.Type == "CodeBlock")
                {
                    // Buttons write Modbus coils, while WordBtn and CodeBlock write registers.
                    if (isModbusConnected) gridKey = tag.Type == "Button" ? "[Modbus] Write Coils" : "[Modbus] Write Regs";
                    else if (isMcConnected) gridKey = "[MC] Write (D)";
                    else gridKey = "[EIP] Write (InW)";
                }

                // A virtual bus uses the same grids as EIP under another prefix, so "[EIP] Read
                // (OutW)" becomes "[Virtual Bus] Read (OutW)".
                if (isVirtualBusConnected && gridKey.Contains("[EIP]"))
                    gridKey = gridKey.Replace("[EIP]", "[Virtual Bus]");

                // A grid key that is not registered leaves the list empty, with no error.
                if (!string.IsNullOrEmpty(gridKey) && hmiGridMap.ContainsKey(gridKey))
                {
                    DataGridView grid = hmiGridMap[gridKey];
                    // When the first column is named "exp", the address sits in the second column.
                    int primaryColIndex = (grid.Columns.Count > 0 && grid.Columns[0].Name == "exp") ? 1 : 0;

                    // UInt8 on EIP, virtual bus or MC splits each word into two byte addresses, so
                    // a grid with 8 word rows lists 16 entries. Modbus keeps one entry per
                    // register.
                    bool isByteAddress = cbDataType?.SelectedItem?.ToString() == "UInt8" && (gridKey.Contains("[EIP]") || gridKey.Contains("[Virtual Bus]") || gridKey.Contains("[MC]"));
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        if (IsExpandedChildRow(row)) continue;
                        string addr = row.Cells[primaryColIndex].Value?.ToString() ?? "";
                        // Child rows shown under an expanded row are skipped, so each address
                        // appears once.
                        if (isByteAddress)
                        {
                            cbId!.Items.Add(GetByteLabel(addr, 0));
                            cbId!.Items.Add(GetByteLabel(addr, 1));
                        }
                        else
                        {
                            cbId!.Items.Add(addr);
                        }
                    }

                    // The stored address is first matched exactly.
                    int targetIdx = cbId.Items.IndexOf(tag.IdKey);
                    // If there is no exact match, the first item made of the stored key followed
                    // by a space and more text is taken.
                    if (targetIdx < 0 && !string.IsNullOrEmpty(tag.IdKey))
                    {
                        // Legacy data may store only "0x01" even though the grid shows "0x0001 (0x01)".
                        for (int i = 0; i < cbId.Items.Count; i++)
                        {
                            string item = cbId.Items[i]?.ToString() ?? "";
                            if (item == tag.IdKey || item.StartsWith(tag.IdKey + " "))
                            {
                                targetIdx = i;
                                break;
                            }
                        }
                    }

                    // With no match the first address is preselected, so reopening a widget whose
                    // address has left the grid silently moves it to the first entry once OK is
                    // pressed.
                    if (targetIdx >= 0) cbId.SelectedIndex = targetIdx;
                    else if (cbId.Items.Count > 0) cbId.SelectedIndex = 0;

                    if (cbBit != null)
                    {
                        // A bit choice makes sense only on word grids (Regs, InW, OutW, MC D
                        // words); on coil grids the bit list is disabled, and OK then keeps the
                        // stored BitIndex.
                        cbBit.Enabled = gridKey.Contains("Regs") || gridKey.Contains("InW") || gridKey.Contains("OutW") || gridKey.Contains("(D)");
                    }
                }
            };

            // Shows either a preview of the bit-field target or the validation error in red. It
            // runs on every change to the start text or the length.
            Action refreshBitFieldPreview = () =>
            {
                if (txtBitFieldStart == null || numBitFieldLength == null || lblBitFieldPreview == null) return;
                int parsedStartBit;
                string normalizedIdKey;
                int normalizedBitLength;
                string errorMessage;
                if (TryBuildBitFieldParts(txtBitFieldStart.Text, (int)numBitFieldLength.Value, out normalizedIdKey, out parsedStartBit, out normalizedBitLength, out errorMessage))
                {
                    string inputKey = txtBitFieldStart.Text.Trim();
                    // For an input such as "In[3]" with a parsed start bit of 5, the preview reads
                    // "In[3:5]"; any other accepted text is shown as typed.
                    Match matcher = Regex.Match(inputKey, @"^\s*(In|Out)\[(\d+)\]\s*$");
                    lblBitFieldPreview.Text = matcher.Success
                        ? $"{matcher.Groups[1].Value}[{matcher.Groups[2].Value}:{parsedStartBit}]"
                        : inputKey;
                    lblBitFieldPreview.ForeColor = Color.Gray;
                }
                else
                {
                    lblBitFieldPreview.Text = errorMessage;
                    lblBitFieldPreview.ForeColor = Color.Firebrick;
                }
            };

            // Fills an empty start-bit box from the selected address, so switching to a bit field
            // starts from the current binding. Text the user typed is never overwritten.
            Action syncBitFieldStartFromAddress = () =>
            {
                if (txtBitFieldStart == null || cbId == null) return;
                if (!string.IsNullOrWhiteSpace(txtBitFieldStart.Text)) return;

                // Falls back to the stored address when nothing is selected in the list.
                string selectedIdKey = cbId.SelectedItem?.ToString() ?? tag.IdKey;
                if (string.IsNullOrWhiteSpace(selectedIdKey)) return;

                // A temporary tag converts a byte address to its word and clamps the stored bit
                // into 0 to 15; for example, 20 becomes 15 and -1 becomes 0.
                HmiTag preview = new HmiTag
                {
                    IdKey = GetWordIdForByteAddress(selectedIdKey),
                    BitIndex = Math.Max(0, Math.Min(15, tag.BitIndex))
                };
                txtBitFieldStart.Text = GetBitFieldStartLabel(preview);
            };

            // Swaps the address row for the start, length and preview rows when a bit-field data
            // type is selected, and back again when it is not.
            Action updateBitFieldControls = () =>
            {
                if (txtBitFieldStart == null || numBitFieldLength == null || lblBitFieldPreview == null) return;
                bool bitFieldType = cbDataType != null && IsBitFieldDataType(cbDataType.SelectedItem?.ToString());
                if (lblAddressRow != null) lblAddressRow.Visible = !bitFieldType;
                if (cbId != null) cbId.Visible = !bitFieldType;
                if (lblBitFieldStartRow != null) lblBitFieldStartRow.Visible = bitFieldType;
                if (txtBitFieldStart != null) txtBitFieldStart.Visible = bitFieldType;
                if (lblBitFieldLengthRow != null) lblBitFieldLengthRow.Visible = bitFieldType;
                if (numBitFieldLength != null) numBitFieldLength.Visible = bitFieldType;
                if (lblBitFieldPreviewRow != null) lblBitFieldPreviewRow.Visible = bitFieldType;
                if (lblBitFieldPreview != null) lblBitFieldPreview.Visible = bitFieldType;
                // On entering bit-field mode the start box is filled from the address before the
                // preview is computed, so the first preview reflects it.
                if (bitFieldType)
                {
                    syncBitFieldStartFromAddress();
                    refreshBitFieldPreview();
                }
            };

            if (cbDir != null)
            {
                // A direction change lists addresses from a different grid, so the start text is
                // cleared to let it be rebuilt from the new selection.
                cbDir.SelectedIndexChanged += (s, ev) => {
                    populateAddresses();
                    if (cbDataType != null && IsBitFieldDataType(cbDataType.SelectedItem?.ToString()))
                    {
                        txtBitFieldStart.Text = "";
                        syncBitFieldStartFromAddress();
                        refreshBitFieldPreview();
                    }
                };
            }
            if (cbDataType != null)
            {
                // The address list runs before the visibility update, because a UInt8 choice
                // changes the list that the start text is filled from.
                cbDataType.SelectedIndexChanged += (s, ev) => { populateAddresses(); updateBitFieldControls(); };
            }
            populateAddresses();
            if (txtBitFieldStart != null)
            {
                txtBitFieldStart.TextChanged += (s, ev) => refreshBitFieldPreview();
            }
            if (numBitFieldLength != null)
            {
                numBitFieldLength.ValueChanged += (s, ev) => refreshBitFieldPreview();
            }
            updateBitFieldControls();

            if (cbId != null && cbBit != null)
            {
                // Relabels the 16 bits for the newly selected address and keeps the previous bit
                // position where possible.
                cbId.SelectedIndexChanged += (s, ev) =>
                {
                    int oldBitIdx = cbBit.SelectedIndex;
                    cbBit.Items.Clear();
                    string selectedIdKey = cbId.SelectedItem?.ToString();
                    for (int i = 0; i < 16; i++) cbBit.Items.Add(GetBitLabel(selectedIdKey, i));

                    // Clearing the items resets the selection, so the index saved before clearing
                    // is restored here.
                    if (oldBitIdx >= 0 && oldBitIdx < 16) cbBit.SelectedIndex = oldBitIdx;
                    else if (cbBit.Items.Count > 0) cbBit.SelectedIndex = 0;
                };

                string selectedIdKey = cbId.SelectedItem?.ToString();
                if (!string.IsNullOrEmpty(selectedIdKey))
                {
                    cbBit.Items.Clear();
                    for (int i = 0; i < 16; i++) cbBit.Items.Add(GetBitLabel(selectedIdKey, i));
                    // The saved bit is restored only when it is in range; otherwise the rebuilt
                    // list is left without a selection.
                    if (tag.BitIndex >= 0 && tag.BitIndex < 16) cbBit.SelectedIndex = tag.BitIndex;
                }
            }

            TextBox txtMain = null;
            // Both branches create the same multi-line box; only the row label differs for Text
            // widgets.
            if (tag.Type != "Text")
            {
                txtMain = new TextBox() { Multiline = true, Height = 60, ScrollBars = ScrollBars.Vertical, Text = tag.Text };
                addRow("Widget Text:", txtMain);
            }
            else
            {
                txtMain = new TextBox() { Multiline = true, Height = 60, ScrollBars = ScrollBars.Vertical, Text = tag.Text };
                addRow("Display Text:", txtMain);
            }

            TextBox txtWriteValue = null; CheckBox chkMulti = null;
            // Ten fixed target rows, each holding its address box, its value box and the encoded
            // prefix of its chosen target; an empty prefix marks a row that is not set.
            List<(TextBox addr, TextBox val, string prefix)> multiRows = null;
            if (tag.Type == "WordBtn")
            {
                txtWriteValue = new TextBox() { Text = tag.WriteValue, Enabled = !tag.UseMultiTarget };
                chkMulti = new CheckBox() { Text = "Multiple Write (Max 10)", Checked = tag.UseMultiTarget, AutoSize = true };
                // Panel width 160+100+60 for address, value and Set button; it spans both layout
                // columns.
                TableLayoutPanel pnlMulti = new TableLayoutPanel() { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Visible = tag.UseMultiTarget, Padding = new Padding(0, 5, 0, 5) };
                pnlMulti.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
                pnlMulti.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
                pnlMulti.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F)); // 셋버튼 컬럼 추가

                addRow("Write Value:", txtWriteValue);
                addRow("Options:", chkMulti);
                Label lblMulti = new Label() { Text = "Multi Targets:", AutoSize = true };
                // The label spans both columns too, so the panel starts its own row; Mono's table
                // layout throws on a two-column span that starts in the second column.
                tlp.Controls.Add(lblMulti); tlp.SetColumnSpan(lblMulti, 2); tlp.Controls.Add(pnlMulti); tlp.SetColumnSpan(pnlMulti, 2);

                // Targets are stored as entries separated by ';', with empty entries removed.
                // Entry n fills row n, and the rows after the last entry stay blank.
                string[] parsed = (tag.MultiTargetInfo ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                multiRows = new List<(TextBox addr, TextBox val, string prefix)>();
                for (int row = 0; row < 10; row++)
                {
                    // An entry that does not parse leaves the address blank and the prefix empty,
                    // so that row is dropped on save unless a new target is picked.
                    bool hasEntry = TryParseMultiTargetEntry(row < parsed.Length ? parsed[row] : "", out HmiTag parsedTarget, out string parsedVal, out string parsedPrefix);
                    string inlineAddr = hasEntry ? GetHmiAddressText(parsedTarget) : "";
                    TextBox tAddr = new TextBox() { Text = inlineAddr, Width = 150, ReadOnly = true, BackColor = Color.WhiteSmoke };
                    TextBox tVal = new TextBox() { Text = parsedVal, Width = 90 };
                    Button bSel = new Button() { Text = "Set", Width = 50, Height = 25 };

                    // 독립적인 라운드 클로저 보호
                    int rowIdx = row;
                    // Marks the row yellow and arms the shared onTargetSelected callback; when it
                    // is invoked with a target, this row's address text and prefix are replaced.
                    // Pressing Set on another row rearms the callback, so only the last pressed
                    // row receives the pick.
                    bSel.Click += (s, ev) => {
                        bSel.BackColor = Color.Yellow;
                        onTargetSelected = (hmiTag) =>
                        {
                            tAddr.Text = GetHmiAddressText(hmiTag);
                            // The tuple is replaced rather than edited because tuple elements in a
                            // list cannot be assigned in place.
                            multiRows[rowIdx] = (tAddr, tVal, BuildMultiTargetPrefix(hmiTag));
                            bSel.BackColor = Color.Transparent;
                        };
                    };

                    pnlMulti.Controls.Add(tAddr); pnlMulti.Controls.Add(tVal); pnlMulti.Controls.Add(bSel);
                    multiRows.Add((tAddr, tVal, hasEntry ? parsedPrefix : ""));
                }
                // Multiple write and the single write value exclude each other, so the single
                // value box is disabled while multi-target is on.
                chkMulti.CheckedChanged += (s, ev) => { pnlMulti.Visible = chkMulti.Checked; txtWriteValue.Enabled = !chkMulti.Checked; };
            }
            else if (tag.Type == "CodeBlock")
            {
                // Large dialogs are modeless, so another settings window may still be open; in
                // that case this script dialog is never shown, although the changes made to the
                // tag above remain.
                if (Application.OpenForms.OfType<Form>().Any(x => x.Text == "Widget Settings" && x != f))
                    return;
                tag.UseScriptMode = true;
                // An empty script is replaced with the default script.
                string scriptCode = string.IsNullOrWhiteSpace(tag.CodeContent) ? GetDefaultHmiScript() : tag.CodeContent;
                // On open, the stored sequence is rebound to the current target options and
                // regenerated, so the tag's JSON and code are refreshed before any edit.
                if (string.Equals(tag.ProgramMode, "SequenceBuilder", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(tag.SequenceJson))
                {
                    SequenceDefinition sequence = SequenceDefinitionStore.Deserialize(tag.SequenceJson);
                    SequenceTargetBinding.Bind(sequence, GetSequenceTargetOptions());
                    tag.SequenceJson = SequenceDefinitionStore.Serialize(sequence);
                    scriptCode = SequenceCodeGenerator.Generate(sequence);
                    tag.CodeContent = scriptCode;
                }
                Control scriptPanel = CreateHmiScriptEditor(scriptCode, out txtScriptCode, out lblScriptStatus);
                // Generated code is read-only in sequence mode, the same as after the builder
                // runs.
                if (string.Equals(tag.ProgramMode, "SequenceBuilder", StringComparison.OrdinalIgnoreCase) && txtScriptCode != null)
                {
                    txtScriptCode.ReadOnly = true;
                    txtScriptCode.BackColor = Color.WhiteSmoke;
                }
                addRow("Script:", scriptPanel);
            }

            // Validates the inputs and writes them to the tag. Any failed check shows a warning
            // and returns with the dialog still open; fields assigned before that check remain on
            // the tag.
            btnOk.Click += (s, ev) => {
                // A read-only word is forced to the InW direction first, which refills the address
                // list, so the grid key below follows the forced direction.
                if (tag.Type == "Word" && chkReadOnly != null && chkReadOnly.Checked && cbDir != null) cbDir.SelectedIndex = 0;
                // Same grid choice as populateAddresses, so the saved key names the grid the
                // address was listed from.
                string gridKey = "";
                if (tag.Type == "Word" && cbDir != null) {
                    bool isRead = cbDir.SelectedIndex == 1;
                    if (isModbusConnected) gridKey = isRead ? "[Modbus] Read Regs" : "[Modbus] Write Regs";
                    else if (isMcConnected) gridKey = isRead ? "[MC] Read (D)" : "[MC] Write (D)";
                    else gridKey = isRead ? "[EIP] Read (OutW)" : "[EIP] Write (InW)";
                } else if (tag.Type == "Lamp" || tag.Type == "Word") {
                    if (isModbusConnected) gridKey = tag.Type == "Lamp" ? "[Modbus] Read Coils" : "[Modbus] Read Regs";
                    else if (isMcConnected) gridKey = "[MC] Read (D)";
                    else gridKey = "[EIP] Read (OutW)";
                } else if (tag.Type == "Button" || tag.Type == "WordBtn" || tag.Type == "CodeBlock") {
                    if (isModbusConnected) gridKey = tag.Type == "Button" ? "[Modbus] Write Coils" : "[Modbus] Write Regs";
                    else if (isMcConnected) gridKey = "[MC] Write (D)";
                    else gridKey = "[EIP] Write (InW)";
                }

                if (isVirtualBusConnected && gridKey.Contains("[EIP]"))
                    gridKey = gridKey.Replace("[EIP]", "[Virtual Bus]");

                string selectedDataType = cbDataType?.SelectedItem?.ToString() ?? tag.DataType;
                // The bit-field path validates the start text and length and stores the normalised
                // address, bit and length instead of the list selection.
                if (cbDataType != null && IsBitFieldDataType(selectedDataType))
                {
                    int bitFieldLength = numBitFieldLength != null ? (int)numBitFieldLength.Value : tag.BitLength;
                    int normalizedBit;
                    string normalizedIdKey;
                    int normalizedBitLength;
                    string errorMessage;
                    if (!TryBuildBitFieldParts(txtBitFieldStart?.Text ?? "", bitFieldLength, out normalizedIdKey, out normalizedBit, out normalizedBitLength, out errorMessage))
                    {
                        MessageBox.Show(errorMessage, "BitField", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // A single write value must fit the field, from 0 to the mask for its bit
                    // length. Multi-target values are checked further down instead.
                    if (tag.Type == "WordBtn" && (chkMulti == null || !chkMulti.Checked) && txtWriteValue != null)
                    {
                        int maxValue = GetBitFieldMask(normalizedBitLength);
                        if (!int.TryParse(txtWriteValue.Text, out int writeValue) || writeValue < 0 || writeValue > maxValue)
                        {
                            MessageBox.Show($"Write Value must be 0 ~ {maxValue} for this BitField.", "BitField", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                    }

                    // The grid key is resolved from the normalised address, with the protocol grid
                    // key passed along with it.
                    tag.GridKey = ResolveGridKeyForIdKey(normalizedIdKey, gridKey);
                    tag.IdKey = normalizedIdKey;
                    tag.BitIndex = normalizedBit;
                    tag.BitLength = normalizedBitLength;
                }
                else
                {
                    tag.GridKey = gridKey;
                    tag.IdKey = cbId?.SelectedItem?.ToString() ?? "";
                    if (cbBit != null && cbBit.Enabled) tag.BitIndex = cbBit.SelectedIndex;
                    tag.BitLength = 1;
                }
                if (cbDataType != null) tag.DataType = selectedDataType;
                // A missing display choice is saved as "Dex", the default entry.
                if (cbDisplay != null) tag.DisplayFormat = cbDisplay.SelectedItem?.ToString() ?? "Dex";
                if (chkReadOnly != null) tag.IsReadOnly = chkReadOnly.Checked;
                if (chkShowAddr != null)
                {
                    tag.ShowAddressAsText = chkShowAddr.Checked;
                }
                if (cbAlign != null) {
                    if (cbAlign.SelectedIndex == 0) tag.TextAlign = ContentAlignment.MiddleLeft;
                    else if (cbAlign.SelectedIndex == 2) tag.TextAlign = ContentAlignment.MiddleRight;
                    else tag.TextAlign = ContentAlignment.MiddleCenter;
                }
                if (txtMain != null) tag.Text = txtMain.Text;
                if (txtWriteValue != null) tag.WriteValue = txtWriteValue.Text;
                if (tag.Type == "CodeBlock")
                {
                    tag.UseScriptMode = true;
                    // The mode is read again from the radio buttons here, and sequence mode
                    // rebinds and validates before saving.
                    tag.ProgramMode = rbSequenceMode?.Checked == true ? "SequenceBuilder" : "Manual";
                    if (tag.ProgramMode == "SequenceBuilder")
                    {
                        SequenceDefinition sequence = SequenceDefinitionStore.Deserialize(tag.SequenceJson);
                        // Binding errors and validation errors are collected into one list, so the
                        // user sees all of them in a single message.
                        List<string> bindingErrors = SequenceTargetBinding.Bind(sequence, GetSequenceTargetOptions());
                        bindingErrors.AddRange(SequenceValidator.Validate(sequence));
                        if (bindingErrors.Count > 0)
                        {
                            MessageBox.Show(string.Join(Environment.NewLine, bindingErrors), "Sequence Builder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        tag.SequenceJson = SequenceDefinitionStore.Serialize(sequence);
                        tag.CodeContent = SequenceCodeGenerator.Generate(sequence);
                    }
                    else
                    {
                        // In manual mode the editor text is saved, and an empty result falls back
                        // to the default script.
                        if (txtScriptCode != null)
                            tag.CodeContent = txtScriptCode.Text;
                        if (string.IsNullOrWhiteSpace(tag.CodeContent))
                            tag.CodeContent = GetDefaultHmiScript();
                    }
                    // Every script, generated or manual, must parse before it is saved; a parse
                    // error keeps the dialog open and shows the error in the status label.
                    try
                    {
                        HmiScriptEngine.Parse(tag.CodeContent);
                    }
                    catch (HmiScriptEngine.ScriptParseException ex)
                    {
                        // The reported line is at least 1, so a line number of 0 is shown as "L1".
                        string error = $"Script Error L{Math.Max(1, ex.LineNumber)}: {ex.Message}";
                        if (lblScriptStatus != null)
                        {
                            lblScriptStatus.Text = error;
                            lblScriptStatus.ForeColor = Color.Firebrick;
                        }
                        MessageBox.Show(error, "Script", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }

                if (tag.Type == "WordBtn" && chkMulti != null)
                {
                    tag.UseMultiTarget = chkMulti.Checked;
                    // Each set row with a non-blank value is encoded as prefix + "|" + value, and
                    // the entries are joined with ';', giving for example "A|5;B|7" for rows with
                    // prefixes A and B. Rows missing either part are skipped.
                    if (tag.UseMultiTarget && multiRows != null)
                    {
                        List<string> encoded = new List<string>();
                        foreach (var row in multiRows)
                        {
                            if (!string.IsNullOrEmpty(row.prefix) && !string.IsNullOrWhiteSpace(row.val.Text))
                            {
                                string targetSpec = row.prefix + "|" + row.val.Text;
                                // Only bit-field targets get a range check; other targets are
                                // saved with any value text.
                                if (TryParseMultiTargetEntry(targetSpec, out HmiTag multiTarget, out string multiTargetValue, out string multiTargetPrefix)
                                    && IsBitFieldDataType(multiTarget.DataType))
                                {
                                    int maxValue = GetBitFieldMask(multiTarget.BitLength);
                                    if (!int.TryParse(multiTargetValue, out int multiValue) || multiValue < 0 || multiValue > maxValue)
                                    {
                                        MessageBox.Show($"Multi Target value for {GetHmiAddressText(multiTarget)} must be 0 ~ {maxValue}.", "BitField", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                        return;
                                    }
                                }
                                encoded.Add(targetSpec);
                            }
                        }
                        tag.MultiTargetInfo = string.Join(";", encoded);
                    }
                    else
                    {
                        // Turning multi-target off clears the stored targets.
                        tag.MultiTargetInfo = "";
                    }
                }
                if (chkShowAddrAndText != null) tag.ShowAddressAndText = chkShowAddrAndText.Checked;
                if (cbAction != null) tag.ActionType = cbAction.SelectedItem?.ToString() ?? "Toggle";

                // Refresh appearance
                UpdateWidgetAppearance(c, tag);
                // The widget is redrawn from the updated tag before the undo snapshot, so the
                // snapshot records the new settings.
                c.Tag = tag;
                SaveStateForUndo();
                // Clears the target callback so that a pending Set press cannot write into rows of
                // the closed dialog.
                onTargetSelected = null; f.Close();
            };

            // Also covers closing with the window's close button, where OK never runs.
            f.FormClosed += (s, ev) => {
                onTargetSelected = null;
            };

            // Empty last row, so the final editor row does not sit directly against the footer
            // when the panel scrolls.
            tlp.Controls.Add(new Label() { Height = 20 });

            // Modeless for script blocks and multi-write buttons, so the main form stays usable
            // for picking targets; other types block until the dialog closes.
            if (isLargeDialog) f.Show(this);
            else { f.ShowDialog(this); f.Dispose(); }
        }
    }
}
