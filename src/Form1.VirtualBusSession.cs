/*
 * Handles the Form1 side of the virtual bus client. It turns status messages into connected,
 * waiting or disconnected UI state, answers the hello handshake, and folds bursts of output
 * snapshots into a UI refresh throttled to about 100 ms. It also builds and fills the
 * project-label grid and the remote IO mapping grid, and drives remote commands as timed pulses.
 * The client's event handlers can run off the UI thread, so UI work is marshalled through
 * RunSocketOnUiAsync. The pending snapshot fields are shared only under
 * virtualBusOutputRefreshSync. The isVirtualBusOpen, isVirtualBusConnected and
 * virtualBusGridUpdating flags decide which renders and sends go ahead.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Text.Json;
using System.Net.WebSockets;
using NModbus;

namespace Communications_tool
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Classifies a status message by case-insensitive substring, and the waiting test wins.
        /// For example, "Master connected, waiting for OLP" turns the label orange and clears the
        /// connected flag. "Connection error: reset" takes the disconnected branch. Any other text
        /// is shown as it stands in orange.
        /// </summary>
        private void VirtualBusClient_StatusChanged(string message)
        {
            RunSocketOnUi(delegate
            {
                // Once the disconnected branch has cleared isVirtualBusOpen, later status messages
                // from the old client end here and leave the UI alone.
                if (!isVirtualBusOpen || lblVirtualBusStatus == null)
                    return;
                bool waitingForOlp = message.Contains("master connected", StringComparison.OrdinalIgnoreCase) ||
                                     message.Contains("waiting for OLP", StringComparison.OrdinalIgnoreCase);
                bool disconnected = message.Contains("disconnected", StringComparison.OrdinalIgnoreCase) ||
                                    message.Contains("connection error", StringComparison.OrdinalIgnoreCase);
                if (waitingForOlp)
                {
                    // The connected flag is set again only by
                    // PromoteVirtualBusConnectionFromOutput when output values arrive. Until then
                    // the remote buttons stay disabled.
                    isVirtualBusConnected = false;
                    lblVirtualBusStatus.Text = "Waiting for OLP";
                    lblVirtualBusStatus.ForeColor = Color.Orange;
                }
                else if (disconnected)
                {
                    // Runs before the connection flags and the client field are cleared, while the
                    // old connection state is still in place.
                    ReleaseActiveMomentaryHmiButton();
                    isVirtualBusConnected = false;
                    isVirtualBusOpen = false;
                    // The client is moved into a local and the field is nulled before disposal
                    // starts. Code that reads virtualBusClient afterwards, such as
                    // SendVirtualBusFallbackReadyAsync, then finds null and sends nothing.
                    VirtualBusClient oldClient = virtualBusClient;
                    virtualBusClient = null;
                    if (virtualBusCts != null)
                    {
                        // Cancels before disposing, so sends that were given this token are
                        // signalled before the source goes away.
                        virtualBusCts.Cancel();
                        virtualBusCts.Dispose();
                        virtualBusCts = null;
                    }
                    if (oldClient != null)
                        oldClient.DisposeAsync();
                    btnVirtualBusOpen.Text = "Connect";
                    if (txtVirtualBusPort != null)
                        txtVirtualBusPort.Enabled = true;
                    lblVirtualBusStatus.Text = "Disconnected";
                    lblVirtualBusStatus.ForeColor = Color.Red;
                }
                else
                {
                    lblVirtualBusStatus.Text = message;
                    lblVirtualBusStatus.ForeColor = Color.Orange;
                }
                // After the disconnected branch the flag is false, so the IO line reads "IO:
                // waiting for OLP".
                UpdateVirtualBusIoStatus(isVirtualBusConnected ? "IO: connected; waiting for values" : "IO: waiting for OLP");
                RenderVirtualBusRemoteCommands();
                RenderVirtualBusRemoteMapping();
                ReResolveHmiGrids();
            });
        }

        /// <summary>
        /// Async void because it is an event handler. The current client is read into a local
        /// before the await, so the ready message goes to the client instance that was active when
        /// the hello arrived.
        /// </summary>
        private async void VirtualBusClient_HelloReceived(JsonElement hello)
        {
            VirtualBusIoDescriptor descriptor = VirtualBusIoDescriptor.FromHello(hello);
            VirtualBusClient expectedClient = virtualBusClient;
            await SendVirtualBusNeededWordsReadyAsync(expectedClient, descriptor);
        }

        /// <summary>
        /// Stores only the latest snapshot. If three snapshots arrive within one flush interval,
        /// only the last is applied. At most one flush loop runs at a time.
        /// </summary>
        private void VirtualBusClient_OutputSnapshotReceived(ushort[] words, IReadOnlyDictionary<string, int> mappedValues)
        {
            PromoteVirtualBusConnectionFromOutput();
            lock (virtualBusOutputRefreshSync)
            {
                pendingVirtualBusOutputWords = VirtualBusProtocol.NormalizeWords(words);
                // A null mapping becomes an empty dictionary. The copy uses case-insensitive keys,
                // so later lookups by label address ignore case.
                pendingVirtualBusOutputValues = (mappedValues ?? new Dictionary<string, int>()).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
                // A flush loop is already running and will pick up these newer pending values on
                // its next pass.
                if (virtualBusOutputRefreshScheduled)
                    return;
                virtualBusOutputRefreshScheduled = true;
            }
            _ = FlushVirtualBusOutputRefreshAsync();
        }

        private void PromoteVirtualBusConnectionFromOutput()
        {
            // Quick check before marshalling to the UI. The delegate checks the flags again,
            // because they can change before it runs.
            if (!isVirtualBusOpen || isVirtualBusConnected)
                return;
            _ = RunSocketOnUiAsync(delegate
            {
                if (!isVirtualBusOpen || isVirtualBusConnected || lblVirtualBusStatus == null)
                    return;
                isVirtualBusConnected = true;
                lblVirtualBusStatus.Text = "OLP connected (output received)";
                lblVirtualBusStatus.ForeColor = Color.Green;
                UpdateVirtualBusIoStatus("IO: connected; output values received");
                RenderVirtualBusRemoteCommands();
                RenderVirtualBusRemoteMapping();
                ReResolveHmiGrids();
            });
            // Only the caller that swaps the flag from 0 to 1 sends the fallback ready, so it goes
            // out once however many snapshots arrive. It is sent without waiting for the UI
            // delegate above.
            if (Interlocked.Exchange(ref virtualBusFallbackReadySent, 1) == 0)
                _ = SendVirtualBusFallbackReadyAsync();
        }

        /// <summary>
        /// Uses whatever client is in the field when it runs, and does nothing if that is null.
        /// Callers discard the returned task, so errors are logged instead of thrown.
        /// </summary>
        private async Task SendVirtualBusFallbackReadyAsync()
        {
            VirtualBusClient client = null;
            try
            {
                client = virtualBusClient;
                if (client != null)
                    await client.SendReadyAsync(null, null, virtualBusCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("Virtual Bus fallback ready error: " + ex.Message);
            }
        }

        /// <summary>
        /// Each pass waits 100 ms, takes the pending snapshot and applies it on the UI thread. The
        /// loop exits only when nothing new arrived during that work.
        /// </summary>
        private async Task FlushVirtualBusOutputRefreshAsync()
        {
            while (!IsDisposed && !Disposing)
            {
                await Task.Delay(100).ConfigureAwait(false);
                ushort[] words;
                Dictionary<string, int> mappedValues;
                lock (virtualBusOutputRefreshSync)
                {
                    words = pendingVirtualBusOutputWords;
                    mappedValues = pendingVirtualBusOutputValues;
                    pendingVirtualBusOutputWords = null;
                    pendingVirtualBusOutputValues = null;
                }

                // Both fields are null when no snapshot arrived since the last swap. No UI call is
                // made then.
                if (words != null && mappedValues != null)
                {
                    await RunSocketOnUiAsync(delegate
                    {
                        ApplyVirtualBusOutputSnapshot(words, mappedValues);
                    }).ConfigureAwait(false);
                }

                // The check and the flag reset share the lock that the snapshot handler uses. A
                // snapshot that arrives at the same moment is either seen here or finds the flag
                // false and starts a new loop, so none is left unapplied.
                lock (virtualBusOutputRefreshSync)
                {
                    if (pendingVirtualBusOutputWords == null)
                    {
                        virtualBusOutputRefreshScheduled = false;
                        return;
                    }
                }
            }

            // Reached only when the form is disposing. The flag is cleared so the state stays
            // consistent.
            lock (virtualBusOutputRefreshSync)
                virtualBusOutputRefreshScheduled = false;
        }

        /// <summary>
        /// Runs the action inline when already on the UI thread. Otherwise it queues the action
        /// with BeginInvoke and returns a task that finishes when the action has run. If the form
        /// is disposed or has no handle, the action is dropped and a completed task is returned.
        /// </summary>
        private Task RunSocketOnUiAsync(Action action)
        {
            if (action == null || IsDisposed || Disposing || !IsHandleCreated)
                return Task.CompletedTask;
            if (!InvokeRequired)
            {
                action();
                return Task.CompletedTask;
            }

            // RunContinuationsAsynchronously keeps the awaiting code from continuing inline on the
            // UI thread inside the BeginInvoke callback.
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                BeginInvoke((Action)delegate
                {
                    try
                    {
                        action();
                        completion.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        // An exception from the action faults the returned task instead of
                        // escaping into the message loop.
                        completion.TrySetException(ex);
                    }
                });
            }
            catch (ObjectDisposedException)
            {
                // If the handle is torn down between the checks above and BeginInvoke, the throw
                // is treated as completion with the action skipped.
                completion.TrySetResult(true);
            }
            catch (InvalidOperationException)
            {
                completion.TrySetResult(true);
            }
            return completion.Task;
        }

        /// <summary>
        /// Replaces the mapped values wholesale, so a label missing from the latest snapshot no
        /// longer keeps an old value. Then it writes the words into the input grid and refreshes
        /// the value columns.
        /// </summary>
        private void ApplyVirtualBusOutputSnapshot(ushort[] words, IReadOnlyDictionary<string, int> mappedValues)
        {
            if (!isVirtualBusOpen)
                return;

            // Held true while grids are written, so RenderVirtualBusRemoteMapping skips a rebuild
            // during the update. The finally block resets it even if a grid write throws.
            virtualBusGridUpdating = true;
            try
            {
                virtualBusMappedOutputValues.Clear();
                foreach (KeyValuePair<string, int> pair in mappedValues)
                    virtualBusMappedOutputValues[pair.Key] = pair.Value;

                ApplyEipWordsToGrid(dgvVirtualBusInput, words);
                RefreshVirtualBusValueDisplays();
            }
            finally
            {
                virtualBusGridUpdating = false;
            }

            string firstOut = GetFirstVirtualBusProjectAddress("OUT");
            string firstOutw = GetFirstVirtualBusProjectAddress("OUTW");
            // Joins "address=value" for the first OUT and first OUTW addresses and drops blank
            // parts. If only the OUT address exists, the text is that single pair. If neither
            // exists, it is empty and the "no mapped project output labels" text is used.
            string summary = string.Join(", ", new[]
            {
                string.IsNullOrWhiteSpace(firstOut) ? null : (firstOut + "=" + ReadVirtualBusAddressValue(firstOut)),
                string.IsNullOrWhiteSpace(firstOutw) ? null : (firstOutw + "=" + ReadVirtualBusAddressValue(firstOutw))
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
            if (lblVirtualBusLastRx != null)
                lblVirtualBusLastRx.Text = string.IsNullOrWhiteSpace(summary)
                    ? "RX: no mapped project output labels  " + DateTime.Now.ToString("HH:mm:ss.fff")
                    : "RX: " + summary + "  " + DateTime.Now.ToString("HH:mm:ss.fff");
            UpdateVirtualBusIoStatus(string.IsNullOrWhiteSpace(summary)
                ? "RX OLP -> Tester: no mapped project output labels"
                : "RX OLP -> Tester: " + summary);
        }

        /// <summary>
        /// Updates only the value column in place: column 3 of the label grid and column 4 of the
        /// remote grid. Each row's Tag supplies the address or mapping. A cell is written only when
        /// its text differs, so unchanged cells are left alone.
        /// </summary>
        private void RefreshVirtualBusValueDisplays()
        {
            if (dgvVirtualBusLabels != null && !dgvVirtualBusLabels.IsDisposed)
            {
                foreach (DataGridViewRow row in dgvVirtualBusLabels.Rows)
                {
                    string address = row.Tag as string;
                    if (address == null)
                        continue;
                    bool configured = IsVirtualBusInputAddress(address) || IsVirtualBusOutputAddress(address);
                    string value = configured ? ReadVirtualBusAddressValue(address).ToString() : "--";
                    if (!Equals(row.Cells[3].Value?.ToString(), value))
                        row.Cells[3].Value = value;
                    // Rows with a configured non-zero value get a light green tint, and all others
                    // are white.
                    row.DefaultCellStyle.BackColor = configured && value != "0" ? Color.FromArgb(232, 248, 234) : Color.White;
                }
            }
            if (dgvVirtualBusRemoteMapping != null && !dgvVirtualBusRemoteMapping.IsDisposed)
            {
                foreach (DataGridViewRow row in dgvVirtualBusRemoteMapping.Rows)
                {
                    VirtualBusRemoteIoMapping mapping = row.Tag as VirtualBusRemoteIoMapping;
                    if (mapping == null)
                        continue;
                    bool configured = mapping.Mapped && TryParseVirtualBusAddress(mapping.Address, out _, out _);
                    string value = configured ? ReadVirtualBusAddressValue(mapping.Address).ToString() : "--";
                    if (!Equals(row.Cells[4].Value?.ToString(), value))
                        row.Cells[4].Value = value;
                    // Rows without a parseable mapped address are grey, non-zero values green, and
                    // zero values white.
                    row.DefaultCellStyle.BackColor = !configured ? Color.FromArgb(242, 242, 242) : value != "0" ? Color.FromArgb(232, 248, 234) : Color.White;
                }
            }
        }

        /// <summary>
        /// Buttons start disabled. RenderVirtualBusRemoteCommands enables them once connected and a
        /// mapping exists. The clearAlarm button is wider for its longer caption.
        /// </summary>
        private Button CreateVirtualBusRemoteButton(string caption, string command)
        {
            Button button = new Button
            {
                Text = caption,
                Width = command == "clearAlarm" ? 92 : 72,
                Height = 28,
                Enabled = false,
                Margin = new Padding(2, 4, 2, 5)
            };
            button.Click += async delegate
            {
                await SendMappedRemoteCommandAsync(command);
            };
            return button;
        }

        /// <summary>
        /// Returns the first entry marked Mapped whose command matches in any case, in list order;
        /// an unmapped entry counts as none, so its button stays disabled.
        /// </summary>
        private VirtualBusRemoteIoMapping FindVirtualBusRemoteCommand(string command)
        {
            return virtualBusRemoteIoMappings.FirstOrDefault(mapping => mapping.Mapped && string.Equals(mapping.Command, command, StringComparison.OrdinalIgnoreCase));
        }

        private void RenderVirtualBusRemoteCommands()
        {
            // Builds captions such as "Start (unmapped)" when no entry exists, or "Start "
            // followed by the mapped address.
            string Format(string caption, string command)
            {
                VirtualBusRemoteIoMapping mapping = FindVirtualBusRemoteCommand(command);
                return mapping == null ? caption + " (unmapped)" : caption + " " + mapping.Address;
            }
            if (lblVirtualBusRemote != null)
                lblVirtualBusRemote.Text = virtualBusRemoteIoMappings.Count == 0
                    ? "Remote IO: mapping not found"
                    : "Remote IO: " + virtualBusRemoteIoMappings.Count + " entries / " + virtualBusRemoteIoMappings.Count(mapping => mapping.Mapped) + " mapped";
            if (btnVirtualBusRemoteStart != null)
            {
                btnVirtualBusRemoteStart.Text = Format("Start", "start");
                btnVirtualBusRemoteStart.Enabled = isVirtualBusConnected && FindVirtualBusRemoteCommand("start") != null;
            }
            if (btnVirtualBusRemoteStop != null)
            {
                btnVirtualBusRemoteStop.Text = Format("Stop", "stop");
                btnVirtualBusRemoteStop.Enabled = isVirtualBusConnected && FindVirtualBusRemoteCommand("stop") != null;
            }
            if (btnVirtualBusRemoteReset != null)
            {
                btnVirtualBusRemoteReset.Text = Format("Reset", "reset");
                btnVirtualBusRemoteReset.Enabled = isVirtualBusConnected && FindVirtualBusRemoteCommand("reset") != null;
            }
            if (btnVirtualBusRemoteClearAlarm != null)
            {
                btnVirtualBusRemoteClearAlarm.Text = Format("Clear alarm", "clearAlarm");
                btnVirtualBusRemoteClearAlarm.Enabled = isVirtualBusConnected && FindVirtualBusRemoteCommand("clearAlarm") != null;
            }
        }

        /// <summary>
        /// Pulses the mapped address: off, then on after 50 ms, held for 200 ms, then off. The
        /// leading off gives an off-to-on change even if the bit was already set. The connection is
        /// not checked again between steps.
        /// </summary>
        private async Task SendMappedRemoteCommandAsync(string command)
        {
            VirtualBusRemoteIoMapping mapping = FindVirtualBusRemoteCommand(command);
            if (mapping == null || !isVirtualBusConnected)
                return;
            UpdateVirtualBusIoStatus("Remote IO " + command + ": " + mapping.Address + " pulse");
            SetVirtualBusAddress(mapping.Address, false);
            await Task.Delay(50);
            SetVirtualBusAddress(mapping.Address, true);
            await Task.Delay(200);
            SetVirtualBusAddress(mapping.Address, false);
        }

        /// <summary>
        /// Column order matters: value is index 3 for RefreshVirtualBusValueDisplays, and indices 4
        /// to 6 are the ON, OFF and Pulse buttons. The grid is read-only, but button cells still
        /// raise CellContentClick.
        /// </summary>
        private DataGridView CreateVirtualBusLabelGrid()
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Top,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                ColumnHeadersHeight = 28,
                EnableHeadersVisualStyles = false,
                MultiSelect = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(225, 232, 242);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "direction", HeaderText = "Direction", FillWeight = 13 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "address", HeaderText = "Address", FillWeight = 16 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "label", HeaderText = "Project label", FillWeight = 35 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "value", HeaderText = "Value", FillWeight = 12 });
            grid.Columns.Add(new DataGridViewButtonColumn { Name = "on", HeaderText = "", Text = "ON", UseColumnTextForButtonValue = true, FillWeight = 8 });
            grid.Columns.Add(new DataGridViewButtonColumn { Name = "off", HeaderText = "", Text = "OFF", UseColumnTextForButtonValue = true, FillWeight = 8 });
            grid.Columns.Add(new DataGridViewButtonColumn { Name = "pulse", HeaderText = "", Text = "Pulse", UseColumnTextForButtonValue = true, FillWeight = 12 });
            grid.CellContentClick += VirtualBusLabels_CellContentClick;
            return grid;
        }

        /// <summary>
        /// Value sits at index 4 and the ON, OFF and Pulse buttons at 5 to 7. These are the indices
        /// that VirtualBusRemoteMapping_CellContentClick and RefreshVirtualBusValueDisplays use.
        /// </summary>
        private DataGridView CreateVirtualBusRemoteMappingGrid()
        {
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Top,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                ColumnHeadersHeight = 28,
                EnableHeadersVisualStyles = false,
                MultiSelect = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(225, 232, 242);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font, FontStyle.Bold);
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "direction", HeaderText = "Direction", FillWeight = 10 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "address", HeaderText = "Address", FillWeight = 13 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "length", HeaderText = "Length", FillWeight = 7 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "Function / description", FillWeight = 39 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "value", HeaderText = "Value", FillWeight = 11 });
            grid.Columns.Add(new DataGridViewButtonColumn { Name = "on", HeaderText = "", Text = "ON / SET", UseColumnTextForButtonValue = true, FillWeight = 10 });
            grid.Columns.Add(new DataGridViewButtonColumn { Name = "off", HeaderText = "", Text = "OFF / 0", UseColumnTextForButtonValue = true, FillWeight = 10 });
            grid.Columns.Add(new DataGridViewButtonColumn { Name = "pulse", HeaderText = "", Text = "Pulse", UseColumnTextForButtonValue = true, FillWeight = 10 });
            grid.CellContentClick += VirtualBusRemoteMapping_CellContentClick;
            return grid;
        }

        /// <summary>
        /// Rebuilds every row from virtualBusRemoteIoMappings, sorted by IoType, then MemAddr, then
        /// FuncId. It is skipped while virtualBusGridUpdating is set, so it never runs in the
        /// middle of a snapshot apply or inside itself.
        /// </summary>
        private void RenderVirtualBusRemoteMapping()
        {
            if (dgvVirtualBusRemoteMapping == null || dgvVirtualBusRemoteMapping.IsDisposed || virtualBusGridUpdating)
                return;
            virtualBusGridUpdating = true;
            try
            {
                dgvVirtualBusRemoteMapping.Rows.Clear();
                foreach (VirtualBusRemoteIoMapping mapping in virtualBusRemoteIoMappings.OrderBy(entry => entry.IoType).ThenBy(entry => entry.MemAddr).ThenBy(entry => entry.FuncId))
                {
                    // IoType 0 entries are listed as INPUT and are the only rows given active
                    // buttons.
                    bool isInput = mapping.IoType == 0;
                    bool parsed = mapping.Mapped && TryParseVirtualBusAddress(mapping.Address, out _, out _);
                    int value = parsed ? ReadVirtualBusAddressValue(mapping.Address) : 0;
                    // Button text is blank for rows that cannot be written. Pulse appears only for
                    // one-unit entries. A nameless entry shows as, for example, "FuncId 7".
                    int rowIndex = dgvVirtualBusRemoteMapping.Rows.Add(
                        isInput ? "INPUT" : "OUTPUT",
                        parsed ? mapping.Address : "unmapped",
                        mapping.Length,
                        string.IsNullOrWhiteSpace(mapping.Name) ? "FuncId " + mapping.FuncId : mapping.Name,
                        parsed ? value.ToString() : "--",
                        isInput && parsed ? "ON / SET" : "",
                        isInput && parsed ? "OFF / 0" : "",
                        isInput && parsed && mapping.Length == 1 ? "Pulse" : "");
                    DataGridViewRow row = dgvVirtualBusRemoteMapping.Rows[rowIndex];
                    row.Tag = mapping;
                    row.DefaultCellStyle.BackColor = !parsed ? Color.FromArgb(242, 242, 242) : value != 0 ? Color.FromArgb(232, 248, 234) : Color.White;
                    // Button cells from index 5 onward are greyed out for read-only or unmapped
                    // rows.
                    if (!isInput || !parsed)
                    {
                        for (int cellIndex = 5; cellIndex < dgvVirtualBusRemoteMapping.Columns.Count; cellIndex++)
                            row.Cells[cellIndex].Style.ForeColor = Color.Gray;
                    }
                }
            }
            finally
            {
                virtualBusGridUpdating = false;
            }
        }

        private void VirtualBusRemoteMapping_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Only button clicks in columns 5 to 7 on data rows are acted on.
            if (e.RowIndex < 0 || e.ColumnIndex < 5 || e.ColumnIndex > 7)
                return;
            VirtualBusRemoteIoMapping mapping = dgvVirtualBusRemoteMapping.Rows[e.RowIndex].Tag as VirtualBusRemoteIoMapping;
            // The mapping is checked again here, because blank button cells on read-only rows
            // still raise click events.
            if (mapping == null || mapping.IoType != 0 || !mapping.Mapped || !TryParseVirtualBusAddress(mapping.Address, out string device, out int bitIndex))
                return;
            if (e.ColumnIndex == 7 && mapping.Length != 1)
                return;
            if (e.ColumnIndex == 5)
            {
                // A one-unit entry is set to 1. A wider entry takes the trimmed value box. For
                // example, " 300 " gives 300, while "abc" or an empty box gives 1.
                int value = mapping.Length == 1
                    ? 1
                    : (int.TryParse(txtVirtualBusValue?.Text?.Trim(), out int parsedValue) ? parsedValue : 1);
                SetVirtualBusAddressValue(device, bitIndex, value, mapping.Address);
            }
            else if (e.ColumnIndex == 6)
                SetVirtualBusAddressValue(device, bitIndex, 0, mapping.Address);
            else
                PulseVirtualBusAddressAsync(mapping.Address);
        }
    }
}
