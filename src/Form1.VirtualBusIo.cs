/*
 * Shows and edits the tester's virtual I/O bus. Addresses written as In[n], InW[n], Out[n] or
 * OutW[n] are parsed, read from two word grids and shown in a searchable label grid and an input
 * picker. Values the tester sends live in dgvVirtualBusOutput, whose root rows are the outgoing
 * words, and values it receives are read from dgvVirtualBusInput. Addresses beyond the grid rows
 * fall back to the mapped-value dictionaries. Every input write goes through
 * SetVirtualBusAddressValue, which updates the word, the status text and both label views. A
 * background loop snapshots the input words on the UI thread every 50 ms and sends them, and the
 * shared virtualBusGridUpdating flag stops programmatic grid writes from re-entering rendering.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Communications_tool
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Rebuilds both the input picker and the label grid from virtualBusLabels, whose keys are
        /// label names and whose values are addresses.
        /// </summary>
        private void RenderVirtualBusLabels()
        {
            // The virtualBusGridUpdating check makes this a no-op while a word cell is being
            // written, so the CellValueChanged handler fired by that write does not rebuild
            // mid-update; callers render explicitly once the flag is cleared.
            if (dgvVirtualBusLabels == null || dgvVirtualBusLabels.IsDisposed || virtualBusGridUpdating) return;
            virtualBusGridUpdating = true;
            try
            {
                string filter = txtVirtualBusLabelSearch?.Text?.Trim() ?? "";
                // The selection is remembered by address, not by index, because the item list is
                // rebuilt from scratch below.
                string selectedAddress = (cbVirtualBusAddress?.SelectedItem as VirtualBusAddressChoice)?.Address ?? "";

                if (cbVirtualBusAddress != null)
                {
                    cbVirtualBusAddress.BeginUpdate();
                    try
                    {
                        cbVirtualBusAddress.Items.Clear();
                        // Only input addresses are offered, ordered by numeric index and then by
                        // label name, so In[512] comes before In[600] whatever the labels are.
                        foreach (var pair in virtualBusLabels
                            .Where(pair => IsVirtualBusInputAddress(pair.Value))
                            .OrderBy(pair => VirtualBusAddressSortKey(pair.Value))
                            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                        {
                            cbVirtualBusAddress.Items.Add(new VirtualBusAddressChoice(pair.Key, pair.Value));
                        }
                        // If the previously selected address is gone, index -1 leaves the picker
                        // with nothing selected.
                        int selectedIndex = -1;
                        for (int i = 0; i < cbVirtualBusAddress.Items.Count; i++)
                        {
                            if ((cbVirtualBusAddress.Items[i] as VirtualBusAddressChoice)?.Address.Equals(selectedAddress, StringComparison.OrdinalIgnoreCase) ?? false)
                            {
                                selectedIndex = i;
                                break;
                            }
                        }
                        cbVirtualBusAddress.SelectedIndex = selectedIndex;
                        // The picker stays disabled while disconnected, even when labels exist.
                        cbVirtualBusAddress.Enabled = cbVirtualBusAddress.Items.Count > 0 && isVirtualBusConnected;
                    }
                    finally
                    {
                        cbVirtualBusAddress.EndUpdate();
                    }
                }

                dgvVirtualBusLabels.Rows.Clear();
                // An empty filter keeps every label; otherwise the text may match either the label
                // or the address, ignoring case.
                foreach (var pair in virtualBusLabels
                    .Where(pair => string.IsNullOrWhiteSpace(filter)
                        || pair.Key.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || pair.Value.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(pair => VirtualBusAddressSortKey(pair.Value))
                    .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                {
                    bool isInput = IsVirtualBusInputAddress(pair.Value);
                    int addressValue = ReadVirtualBusAddressValue(pair.Value);
                    // Cells are filled in column order: kind, address, label, value, then the ON,
                    // OFF and Pulse buttons, which get blank text on output rows.
                    int rowIndex = dgvVirtualBusLabels.Rows.Add(
                        isInput ? "INPUT" : "OUTPUT",
                        pair.Value,
                        pair.Key,
                        isInput || IsVirtualBusOutputAddress(pair.Value) ? addressValue.ToString() : "--",
                        isInput ? "ON" : "",
                        isInput ? "OFF" : "",
                        isInput ? "Pulse" : "");
                    var row = dgvVirtualBusLabels.Rows[rowIndex];
                    // The address is kept in Tag so the click handler can act on it without
                    // re-reading the cells.
                    row.Tag = pair.Value;
                    // Any nonzero value, whether a set bit or a nonzero word, shades the row
                    // green.
                    row.DefaultCellStyle.BackColor = addressValue != 0 ? Color.FromArgb(232, 248, 234) : Color.White;

                    if (!isInput)
                    {
                        // Columns from index 4 onward are the button columns; they are greyed on
                        // output rows, and clicks on those rows are ignored by the click handler.
                        for (int i = 4; i < dgvVirtualBusLabels.Columns.Count; i++)
                            row.Cells[i].Style.ForeColor = Color.Gray;
                    }
                }
            }
            finally
            {
                virtualBusGridUpdating = false;
            }
        }

        private void VirtualBusLabels_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Only columns 4 to 6 (ON, OFF, Pulse) react; header clicks have row index -1.
            if (e.RowIndex < 0 || e.ColumnIndex < 4 || e.ColumnIndex > 6) return;
            string address = dgvVirtualBusLabels.Rows[e.RowIndex].Tag as string;
            if (address == null || !IsVirtualBusInputAddress(address)) return;

            if (e.ColumnIndex == 4)
                SetVirtualBusAddress(address, true);
            else if (e.ColumnIndex == 5)
                SetVirtualBusAddress(address, false);
            else
                PulseVirtualBusAddressAsync(address);
        }

        /// <summary>
        /// Accepts the four prefixes in any case, with optional spaces around the brackets: "inw [
        /// 40 ]" gives prefix "INW" and index 40. Null, other text, or digits too large for an int
        /// return false, leaving prefix "" and index 0.
        /// </summary>
        private static bool TryParseVirtualBusAddress(string address, out string prefix, out int index)
        {
            prefix = "";
            index = 0;
            var match = Regex.Match(address ?? "", @"^(InW|OutW|In|Out)\s*\[\s*(\d+)\s*\]$", RegexOptions.IgnoreCase);
            if (!match.Success || !int.TryParse(match.Groups[2].Value, out index)) return false;
            // The prefix is upper-cased here, so every comparison elsewhere uses "IN", "INW",
            // "OUT" and "OUTW".
            prefix = match.Groups[1].Value.ToUpperInvariant();
            return true;
        }

        private static bool IsVirtualBusInputAddress(string address)
        {
            return TryParseVirtualBusAddress(address, out string prefix, out _) && (prefix == "IN" || prefix == "INW");
        }

        private static bool IsVirtualBusOutputAddress(string address)
        {
            return TryParseVirtualBusAddress(address, out string prefix, out _) && (prefix == "OUT" || prefix == "OUTW");
        }

        private static int VirtualBusAddressSortKey(string address)
        {
            // Unparseable addresses get int.MaxValue so they sort after every real address.
            if (!TryParseVirtualBusAddress(address, out _, out int index)) return int.MaxValue;
            return index;
        }

        /// <summary>
        /// Returns the address of the label whose address matches the prefix and index, picking the
        /// alphabetically first label when several share it, or "" when none does. The prefix must
        /// be given in upper case.
        /// </summary>
        private string GetVirtualBusProjectAddress(string prefix, int index)
        {
            return virtualBusLabels
                .Where(pair => TryParseVirtualBusAddress(pair.Value, out string parsedPrefix, out int parsedIndex)
                    && parsedPrefix == prefix && parsedIndex == index)
                .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => pair.Value)
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Returns the lowest-indexed address with the given prefix, with ties broken by label
        /// name, or "" when there is none.
        /// </summary>
        private string GetFirstVirtualBusProjectAddress(string prefix)
        {
            return virtualBusLabels
                .Where(pair => TryParseVirtualBusAddress(pair.Value, out string parsedPrefix, out _) && parsedPrefix == prefix)
                .OrderBy(pair => VirtualBusAddressSortKey(pair.Value))
                .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .Select(pair => pair.Value)
                .FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Root rows are the word rows; expanded child rows are skipped, so list position equals
        /// word number. A null grid yields an empty list.
        /// </summary>
        private List<DataGridViewRow> GetVirtualBusRootRows(DataGridView grid)
        {
            return grid?.Rows?.Cast<DataGridViewRow>().Where(row => !IsExpandedChildRow(row)).ToList() ?? new List<DataGridViewRow>();
        }

        /// <summary>
        /// Returns 0 or 1 for bit addresses and the whole word for word addresses, or 0 when the
        /// address cannot be resolved.
        /// </summary>
        private int ReadVirtualBusAddressValue(string address)
        {
            if (!TryParseVirtualBusAddress(address, out string prefix, out int index)) return 0;
            bool isInput = prefix == "IN" || prefix == "INW";
            bool isOutput = prefix == "OUT" || prefix == "OUTW";
            if (!isInput && !isOutput) return 0;

            // Inputs to the simulator are what the tester sends, so IN and INW read from the
            // output grid and OUT and OUTW read from the input grid.
            DataGridView grid = (prefix == "IN" || prefix == "INW") ? dgvVirtualBusOutput : dgvVirtualBusInput;
            if (grid == null || grid.IsDisposed) return 0;
            var rows = GetVirtualBusRootRows(grid);
            int valueColumnIndex = grid.Columns.Count - 1;
            if (valueColumnIndex < 0) return 0;

            if (prefix == "INW" || prefix == "OUTW")
            {
                // Word rows start at EIP_START_INDEX, so InW[EIP_START_INDEX + 2] reads the third
                // root row.
                int wordIndex = index - EIP_START_INDEX;
                if (wordIndex < 0 || wordIndex >= rows.Count)
                {
                    // Out-of-range words fall back to the mapped dictionary, using the upper-case
                    // key form, for example "INW[500]".
                    return (isInput ? virtualBusMappedInputValues : virtualBusMappedOutputValues).TryGetValue($"{prefix}[{index}]", out int mappedWordValue) ? mappedWordValue : 0;
                }
                return int.TryParse(rows[wordIndex].Cells[valueColumnIndex].Value?.ToString(), out int value) ? value : 0;
            }

            // Bit addresses start at 512 and use 16 bits per word: In[530] gives bitIndex 18, so
            // it reads word row 1, bit 2.
            int bitIndex = index - VirtualBusProtocol.BitStart;
            int bitWordIndex = bitIndex / 16;
            if (bitIndex < 0 || bitWordIndex < 0 || bitWordIndex >= rows.Count)
            {
                // Fallback bit values are reduced to 0 or 1.
                return (isInput ? virtualBusMappedInputValues : virtualBusMappedOutputValues).TryGetValue($"{prefix}[{index}]", out int mappedBitValue) && mappedBitValue != 0 ? 1 : 0;
            }
            // A cell that does not parse as an int counts as word 0, so every bit in it reads as
            // 0.
            int word = int.TryParse(rows[bitWordIndex].Cells[valueColumnIndex].Value?.ToString(), out int v) ? v : 0;
            return ((word & (1 << (bitIndex % 16))) != 0) ? 1 : 0;
        }

        /// <summary>
        /// ON on an InW address writes the number from the value box when it parses, else 1; OFF
        /// always writes 0.
        /// </summary>
        private bool SetVirtualBusAddress(string address, bool enabled)
        {
            if (!TryParseVirtualBusAddress(address, out string prefix, out int index) || !IsVirtualBusInputAddress(address)) return false;
            int value = enabled ? 1 : 0;
            if (prefix == "INW" && enabled && int.TryParse(txtVirtualBusValue?.Text?.Trim(), out int numericValue))
                value = numericValue;
            return SetVirtualBusAddressValue(prefix, index, value, address);
        }

        /// <summary>
        /// Writes one input value into its word row, or into virtualBusMappedInputValues when the
        /// row does not exist, then refreshes the status, the last-TX label and both label views.
        /// </summary>
        private bool SetVirtualBusAddressValue(string prefix, int index, int value, string displayAddress)
        {
            if (prefix != "IN" && prefix != "INW")
            {
                UpdateVirtualBusIoStatus($"TX rejected: {displayAddress} is not an input address");
                return false;
            }

            var rows = GetVirtualBusRootRows(dgvVirtualBusOutput);
            int valueColumnIndex = (dgvVirtualBusOutput?.Columns.Count ?? 0) - 1;
            if (valueColumnIndex < 0) return false;

            int wordIndex;
            ushort newWord;
            if (prefix == "INW")
            {
                wordIndex = index - EIP_START_INDEX;
                // Word values are clamped to 0..65535 before narrowing, so -5 becomes 0 and 70000
                // becomes 65535.
                newWord = unchecked((ushort)Math.Clamp(value, 0, ushort.MaxValue));
            }
            else
            {
                int bitIndex = index - VirtualBusProtocol.BitStart;
                if (bitIndex < 0) return false;
                wordIndex = bitIndex / 16;
                // A bit write is read-modify-write on the current word, so other bits in the same
                // word are kept; a missing or unparseable cell starts from 0.
                ushort existingWord = wordIndex < 0 || wordIndex >= rows.Count || !ushort.TryParse(rows[wordIndex].Cells[valueColumnIndex].Value?.ToString(), out ushort word) ? (ushort)0 : word;
                int mask = 1 << (bitIndex % 16);
                // Example: In[513] ON gives bitIndex 1 and mask 2, so an existing word 5 becomes
                // 7; OFF on it gives 5 again.
                newWord = unchecked((ushort)(value != 0 ? (existingWord | mask) : (existingWord & ~mask)));
            }

            if (wordIndex < 0 || wordIndex >= rows.Count)
            {
                // Addresses beyond the grid rows are stored under the display address as given,
                // reduced to 0/1 for bits or clamped for words.
                virtualBusMappedInputValues[displayAddress] = prefix == "INW"
                    ? Math.Clamp(value, 0, ushort.MaxValue)
                    : value != 0 ? 1 : 0;
                // The status shows the value read back through the same path used for display, not
                // the raw requested value.
                int mappedValue = ReadVirtualBusAddressValue(displayAddress);
                UpdateVirtualBusIoStatus($"TX Tester -> OLP: {displayAddress}={mappedValue}");
                if (lblVirtualBusLastTx != null)
                    lblVirtualBusLastTx.Text = $"TX: {displayAddress}={mappedValue}  {DateTime.Now:HH:mm:ss.fff}";
                RenderVirtualBusLabels();
                RenderVirtualBusRemoteMapping();
                _ = SendVirtualBusSnapshotNowAsync();
                return true;
            }

            // The flag is set around the cell write so the CellValueChanged handler does not
            // rebuild the label views halfway; the explicit renders below run after it is cleared.
            virtualBusGridUpdating = true;
            try
            {
                rows[wordIndex].Cells[valueColumnIndex].Value = newWord.ToString();
                // Child rows that expand this word are refreshed to match the new value.
                UpdateExpandedRowsForWord(dgvVirtualBusOutput, rows[wordIndex].Index);
            }
            finally
            {
                virtualBusGridUpdating = false;
            }
            int shownValue = ReadVirtualBusAddressValue(displayAddress);
            UpdateVirtualBusIoStatus($"TX Tester -> OLP: {displayAddress}={shownValue}");
            if (lblVirtualBusLastTx != null)
                lblVirtualBusLastTx.Text = $"TX: {displayAddress}={shownValue}  {DateTime.Now:HH:mm:ss.fff}";
            RenderVirtualBusLabels();
            RenderVirtualBusRemoteMapping();
            // The task result is discarded; the background loop sends the updated word on its next
            // pass.
            _ = SendVirtualBusSnapshotNowAsync();
            return true;
        }

        /// <summary>
        /// Uses the picker's selected address and the value box; non-input addresses are rejected
        /// with a status message by SetVirtualBusAddressValue.
        /// </summary>
        private void SetVirtualBusQuickAddress(bool enabled)
        {
            string selectedAddress = (cbVirtualBusAddress?.SelectedItem as VirtualBusAddressChoice)?.Address ?? "";
            if (!TryParseVirtualBusAddress(selectedAddress, out string prefix, out int index))
            {
                UpdateVirtualBusIoStatus("Quick input is disabled until an OLP project provides input labels.");
                return;
            }

            int value = enabled ? 1 : 0;
            // A failed parse sets value to 0, so it is reset to 1 to keep ON meaning nonzero.
            if (prefix == "INW" && enabled && !int.TryParse(txtVirtualBusValue?.Text?.Trim(), out value))
                value = 1;
            SetVirtualBusAddressValue(prefix, index, value, selectedAddress);
        }

        /// <summary>
        /// Pulse is ON, a 200 ms wait, then OFF; the OFF step uses whatever is selected in the
        /// picker after the wait.
        /// </summary>
        private async Task PulseVirtualBusQuickAddressAsync()
        {
            SetVirtualBusQuickAddress(true);
            await Task.Delay(200);
            SetVirtualBusQuickAddress(false);
        }

        /// <summary>
        /// For an InW address the ON step writes the value box number and the OFF step writes 0.
        /// </summary>
        private async Task PulseVirtualBusAddressAsync(string address)
        {
            SetVirtualBusAddress(address, true);
            await Task.Delay(200);
            SetVirtualBusAddress(address, false);
        }

        /// <summary>
        /// Zeroes every root word in the output grid and drops all out-of-range mapped inputs, so
        /// the next snapshot sends all zeros.
        /// </summary>
        private void SetAllVirtualBusInputsOff()
        {
            var rows = GetVirtualBusRootRows(dgvVirtualBusOutput);
            int valueColumnIndex = (dgvVirtualBusOutput?.Columns.Count ?? 0) - 1;
            if (valueColumnIndex < 0) return;

            // The flag is held across the whole loop so the rows are written without a rebuild per
            // row; a single render follows.
            virtualBusGridUpdating = true;
            try
            {
                foreach (var row in rows)
                {
                    row.Cells[valueColumnIndex].Value = "0";
                    UpdateExpandedRowsForWord(dgvVirtualBusOutput, row.Index);
                }
            }
            finally
            {
                virtualBusGridUpdating = false;
            }
            virtualBusMappedInputValues.Clear();
            UpdateVirtualBusIoStatus("TX Tester -> OLP: all input words cleared");
            if (lblVirtualBusLastTx != null)
                lblVirtualBusLastTx.Text = $"TX: all inputs OFF  {DateTime.Now:HH:mm:ss.fff}";
            RenderVirtualBusLabels();
            RenderVirtualBusRemoteMapping();
            _ = SendVirtualBusSnapshotNowAsync();
        }

        private Task SendVirtualBusSnapshotNowAsync()
        {
            // VirtualBus communication is handled by the continuous background loop.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sets or clears bit 0 of the first root word only, leaving its other bits as they were.
        /// </summary>
        private void SetVirtualBusInputBit(bool enabled)
        {
            if (dgvVirtualBusOutput == null || dgvVirtualBusOutput.IsDisposed) return;
            var rows = dgvVirtualBusOutput.Rows.Cast<DataGridViewRow>().Where(row => !IsExpandedChildRow(row)).ToList();
            if (rows.Count == 0) return;

            var row = rows[0];
            ushort inW = ushort.TryParse(row.Cells[dgvVirtualBusOutput.Columns.Count - 1].Value?.ToString(), out ushort value) ? value : (ushort)0;
            // The mask 0x0001 selects bit 0; ~0x0001 clears only that bit.
            inW = enabled ? (ushort)(inW | 0x0001) : (ushort)(inW & ~0x0001);
            // This write is made without the updating flag, so CellValueChanged runs and rebuilds
            // the label views.
            row.Cells[dgvVirtualBusOutput.Columns.Count - 1].Value = inW.ToString();
            UpdateExpandedRowsForWord(dgvVirtualBusOutput, row.Index);
            UpdateVirtualBusIoStatus($"TX Tester → OLP: In[512]={(enabled ? 1 : 0)}, InW[32]={inW}");
        }

        /// <summary>
        /// Runs on any edit of an output-grid value cell, whether typed by the user or written by
        /// code.
        /// </summary>
        private void VirtualBusOutput_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || dgvVirtualBusOutput == null || e.ColumnIndex != dgvVirtualBusOutput.Columns.Count - 1) return;
            // The reported value is word 0 of the full snapshot until the changed word is known
            // below.
            ushort[] txWords = ReadEipWordsFromGrid(dgvVirtualBusOutput);
            ushort inW = txWords.FirstOrDefault();
            // The last-TX label is written only for user edits; during programmatic writes the
            // caller sets its own text.
            if (!virtualBusGridUpdating && lblVirtualBusLastTx != null)
                lblVirtualBusLastTx.Text = $"TX: input word={inW}  {DateTime.Now:HH:mm:ss.fff}";
            RenderVirtualBusLabels();
            RenderVirtualBusRemoteMapping();
            var rootRows = GetVirtualBusRootRows(dgvVirtualBusOutput);
            // A changed child row is not in the root list, so IndexOf gives -1 and the generic
            // "input word" text is used.
            int wordIndex = e.RowIndex < dgvVirtualBusOutput.Rows.Count && e.RowIndex >= 0
                ? rootRows.IndexOf(dgvVirtualBusOutput.Rows[e.RowIndex])
                : -1;
            string address = wordIndex >= 0 ? $"InW[{EIP_START_INDEX + wordIndex}]" : "input word";
            if (wordIndex >= 0)
            {
                inW = txWords.ElementAtOrDefault(wordIndex);
                // A project label address for this word, if one exists, replaces the generic
                // InW[n] form.
                string projectAddress = GetVirtualBusProjectAddress("INW", EIP_START_INDEX + wordIndex);
                if (!string.IsNullOrWhiteSpace(projectAddress)) address = projectAddress;
            }
            if (!virtualBusGridUpdating && lblVirtualBusLastTx != null)
                lblVirtualBusLastTx.Text = $"TX: {address}={inW}  {DateTime.Now:HH:mm:ss.fff}";
            UpdateVirtualBusIoStatus($"TX Tester → OLP: {address} changed; value={inW}");
        }

        private void UpdateVirtualBusIoStatus(string message)
        {
            if (lblVirtualBusIoStatus == null || lblVirtualBusIoStatus.IsDisposed) return;
            lblVirtualBusIoStatus.Text = message;
            // Green text means connected; otherwise the message is shown in a neutral colour.
            lblVirtualBusIoStatus.ForeColor = isVirtualBusConnected ? Color.DarkGreen : Color.DarkSlateGray;
        }

        /// <summary>
        /// Keeps sending the input snapshot about every 50 ms until the token is cancelled or
        /// isVirtualBusOpen becomes false; nothing is sent while no client is set or the bus is
        /// disconnected.
        /// </summary>
        private async Task VirtualBusCommunicationLoop(CancellationToken token)
        {
            while (!token.IsCancellationRequested && isVirtualBusOpen)
            {
                try
                {
                    // The client reference is copied once per pass so a concurrent reset cannot
                    // change it between the check and the send.
                    var client = virtualBusClient;
                    if (client != null && isVirtualBusConnected)
                    {
                        ushort[] txWords;
                        Dictionary<string, int> mappedInputs;
                        // After the first ConfigureAwait(false) the loop continues on a pool
                        // thread, so the grid and dictionary are read through Invoke on the UI
                        // thread. The dictionary is copied so the send works on a fixed copy while
                        // the UI keeps editing.
                        if (InvokeRequired)
                        {
                            (txWords, mappedInputs) = ((ushort[], Dictionary<string, int>))Invoke(new Func<(ushort[], Dictionary<string, int>)>(() => (
                                ReadEipWordsFromGrid(dgvVirtualBusOutput),
                                new Dictionary<string, int>(virtualBusMappedInputValues, StringComparer.OrdinalIgnoreCase))));
                        }
                        else
                        {
                            txWords = ReadEipWordsFromGrid(dgvVirtualBusOutput);
                            mappedInputs = new Dictionary<string, int>(virtualBusMappedInputValues, StringComparer.OrdinalIgnoreCase);
                        }
                        await client.SendInputSnapshotAsync(txWords, mappedInputs, token).ConfigureAwait(false);
                    }
                    await Task.Delay(50, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Any other error is logged and retried after a longer 250 ms pause, so a
                    // broken connection does not spin the loop.
                    Log("Virtual Bus loop error: " + ex.Message);
                    await Task.Delay(250, token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Always returns 128 words, with zeros past the last root row, where position i is root
        /// row i.
        /// </summary>
        private ushort[] ReadEipWordsFromGrid(DataGridView dgv)
        {
            var words = new ushort[128];
            if (dgv == null) return words;

            var rows = dgv.Rows.Cast<DataGridViewRow>().Where(row => !IsExpandedChildRow(row)).ToList();
            for (int i = 0; i < words.Length && i < rows.Count; i++)
            {
                var row = rows[i];
                string type = row.Tag?.ToString() ?? "";
                int valueIdx = dgv.Columns.Count - 1;
                // A missing value cell or null value counts as "0"; text that is not a number,
                // such as "---", also ends up as 0.
                string val = valueIdx >= 0 ? (row.Cells[valueIdx].Value?.ToString() ?? "0") : "0";

                // INT32 and FLOAT rows span two words, low half first from BitConverter's byte
                // order, and the next root row is skipped. For example, INT32 70000 gives words
                // 4464 and 1. A typed row in the last slot falls through to the single-word parse.
                if ((type == "INT32" || type == "FLOAT") && i + 1 < words.Length)
                {
                    byte[] b = type == "INT32"
                        ? BitConverter.GetBytes(int.TryParse(val, out int l) ? l : 0)
                        : BitConverter.GetBytes(float.TryParse(val, out float fl) ? fl : 0f);
                    words[i] = BitConverter.ToUInt16(b, 0);
                    words[i + 1] = BitConverter.ToUInt16(b, 2);
                    i++;
                    continue;
                }
                // Plain values outside 0..65535 fail to parse and stay 0.
                if (ushort.TryParse(val, out ushort ws)) words[i] = ws;
            }

            return words;
        }

        /// <summary>
        /// Inverse of ReadEipWordsFromGrid: writes received words back into root rows using the
        /// same two-word rule for INT32 and FLOAT.
        /// </summary>
        private void ApplyEipWordsToGrid(DataGridView dgv, ushort[] words)
        {
            if (dgv == null || dgv.IsDisposed) return;
            var rows = dgv.Rows.Cast<DataGridViewRow>().Where(row => !IsExpandedChildRow(row)).ToList();
            for (int i = 0; i < words.Length && i < rows.Count; i++)
            {
                var row = rows[i];
                string type = row.Tag?.ToString() ?? "";
                int valueIdx = dgv.Columns.Count - 1;
                if (valueIdx < 0) continue;
                // LINKED rows always show "---" and use only one word.
                if (type == "LINKED") row.Cells[valueIdx].Value = "---";
                else if ((type == "INT32" || type == "FLOAT") && i + 1 < words.Length)
                {
                    byte[] b = new byte[4];
                    BitConverter.GetBytes(words[i]).CopyTo(b, 0);
                    BitConverter.GetBytes(words[i + 1]).CopyTo(b, 2);
                    // The two words are joined low half first; floats are shown with three
                    // decimals.
                    row.Cells[valueIdx].Value = type == "INT32" ? BitConverter.ToInt32(b, 0).ToString() : BitConverter.ToSingle(b, 0).ToString("0.000");
                    UpdateExpandedRowsForWord(dgv, row.Index);
                    i++;
                }
                else
                {
                    row.Cells[valueIdx].Value = words[i].ToString();
                    UpdateExpandedRowsForWord(dgv, row.Index);
                }
            }
        }
    }
}
