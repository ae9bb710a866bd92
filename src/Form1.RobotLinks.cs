/*
 * Drives the tool's two robot links and the grid editing around them. The Modbus connect handler
 * opens TCP port 502 and runs a loop on a worker thread; each pass copies the write grids into
 * coils and registers, sends them, and copies the read results back on the UI thread. The
 * EtherNet/IP connect handler starts a session-stamped background connect; a shared lock, a
 * cancellation source and a version counter make sure a stale attempt cannot overwrite a newer
 * one. The grid handlers keep word rows, their bit and byte child rows, and Int32/Float register
 * pairs consistent. Both links use the row Tag values "INT32", "FLOAT" and "LINKED".
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net.Sockets;
using NModbus;
using System.Collections.Generic;
using System.Drawing;
using Sres.Net.EEIP; // 기존 라이브러리
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.IO;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;

namespace Communications_tool
{
    public partial class Form1 : Form
    {
        // Events

        private void DgvEip_CellValueChanged(object? sender, DataGridViewCellEventArgs e)
        {
            // Only edits to the value column (index 2) matter; header rows (index -1) and name
            // cells are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex != 2) return;

            DataGridView dgv = (DataGridView)sender!;

            string? tag = dgv.Rows[e.RowIndex].Tag?.ToString();

            // A bit or byte child row writes its change back into the parent word. A plain word
            // row instead refreshes its own children.
            if (IsBitRow(dgv.Rows[e.RowIndex]))
            {
                // 비트 행(BIT_0 ~ BIT_15) 수동 수정 시 부모 워드 값 갱신
                if (!TryParseRowIndexTag(tag, "BIT_", out int bitIndex)) return;
                // A child whose parent word row cannot be found is left as edited, with no parent
                // update.
                int wordRowIdx = FindParentWordRowIndex(dgv, e.RowIndex);
                if (wordRowIdx < 0) return;
                // An unparsable parent word skips the update. Example: word 5 with BIT_1 set to
                // "1" gives 5 | 2 = 7; word 5 with BIT_0 cleared gives 5 & ~1 = 4.
                if (ushort.TryParse(dgv.Rows[wordRowIdx].Cells[2].Value?.ToString(), out ushort wordVal))
                {
                    string? val = dgv.Rows[e.RowIndex].Cells[2].Value?.ToString();
                    if (val == "1" || val?.ToLower() == "true")
                        wordVal |= (ushort)(1 << bitIndex);
                    else
                        wordVal &= (ushort)~(1 << bitIndex);

                    // The handler is detached while it writes the parent so that write does not
                    // re-enter this method as a word-row edit. The children are then refreshed
                    // once, explicitly.
                    dgv.CellValueChanged -= DgvEip_CellValueChanged;
                    dgv.Rows[wordRowIdx].Cells[2].Value = wordVal.ToString();
                    dgv.CellValueChanged += DgvEip_CellValueChanged;
                    UpdateExpandedRowsForWord(dgv, wordRowIdx);
                }
            }
            else if (IsByteRow(dgv.Rows[e.RowIndex]))
            {
                // 바이트 행(BYTE_0 ~ BYTE_1) 수동 수정 시 부모 워드 값 갱신
                if (!TryParseRowIndexTag(tag, "BYTE_", out int byteIndex)) return;
                int wordRowIdx = FindParentWordRowIndex(dgv, e.RowIndex);
                if (wordRowIdx < 0) return;
                if (int.TryParse(dgv.Rows[e.RowIndex].Cells[2].Value?.ToString(), out int newByte))
                {
                    // If the parent text does not parse, wordVal stays 0 and only the edited byte
                    // ends up set.
                    ushort.TryParse(dgv.Rows[wordRowIdx].Cells[2].Value?.ToString(), out ushort wordVal);
                    wordVal = SetByteValue(wordVal, byteIndex, newByte);

                    dgv.CellValueChanged -= DgvEip_CellValueChanged;
                    dgv.Rows[wordRowIdx].Cells[2].Value = wordVal.ToString();
                    dgv.CellValueChanged += DgvEip_CellValueChanged;
                    UpdateExpandedRowsForWord(dgv, wordRowIdx);
                }
            }
            else
            {
                UpdateExpandedRowsForWord(dgv, e.RowIndex);
            }
        }

        private void DgvCoil_CellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.ColumnIndex == 2)
            {
                // Only the exact texts "0" and "1" pass. "true" is rejected here even though the
                // Modbus loop would read it as set.
                string val = e.FormattedValue?.ToString()?.Trim() ?? "";
                if (val != "0" && val != "1") { e.Cancel = true; MessageBox.Show("0 or 1 only.", "Error"); }
            }
        }

        private void DgvNumber_CellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
        {
            var dgv = (DataGridView)sender!;
            // Int32/Float rows hold combined values wider than 16 bits or with decimals, so they
            // skip all range checks.
            if (Is32BitModeRow(dgv.Rows[e.RowIndex])) return;
            // Number grids keep their value in the last column, whatever the column count.
            int valCol = dgv.Columns.Count - 1;
            if (e.ColumnIndex == valCol)
            {
                string val = e.FormattedValue?.ToString()?.Trim() ?? "";
                // This accepts the "---" text that Toggle32BitMode writes into the read-only
                // LINKED partner row.
                if (val == "---") return; // 연결된 하이(High) 행 자동 병합 표시값 허용
                if (IsBitRow(dgv.Rows[e.RowIndex]))
                {
                    if (val != "0" && val != "1") { e.Cancel = true; MessageBox.Show("0 or 1 only.", "Error"); }
                    return;
                }
                if (IsByteRow(dgv.Rows[e.RowIndex]))
                {
                    if (!byte.TryParse(val, out _)) { e.Cancel = true; MessageBox.Show("Valid Byte (0~255) required.", "Error"); }
                    return;
                }
                if (!ushort.TryParse(val, out _)) { e.Cancel = true; MessageBox.Show("Valid Number (0~65535) required.", "Error"); }
            }
        }

        #region Advanced Communication Methods
        private void AddInPlace32BitMenu(DataGridView dgv)
        {
            // The menu is shared by the whole grid. Every item acts on whichever row is current
            // when it is clicked, not on the row under the mouse.
            ContextMenuStrip menu = new ContextMenuStrip();
            var miInt32 = new ToolStripMenuItem("Mode: Int32 (32-bit)"); miInt32.Click += (s, e) => Toggle32BitMode(dgv, "INT32");
            var miFloat = new ToolStripMenuItem("Mode: Float (32-bit)"); miFloat.Click += (s, e) => Toggle32BitMode(dgv, "FLOAT");
            var miSplit = new ToolStripMenuItem("Check Raw Low/High (Split View)"); miSplit.Click += (s, e) => ShowSplitValues(dgv);
            var miReset = new ToolStripMenuItem("Mode: Word (16-bit) [Reset]"); miReset.Click += (s, e) => Toggle32BitMode(dgv, "RESET");
            menu.Items.Add(miInt32);
            menu.Items.Add(miFloat);
            menu.Items.Add(miSplit);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(miReset);
            dgv.ContextMenuStrip = menu;
        }

        private void ShowSplitValues(DataGridView dgv)
        {
            if (dgv.CurrentRow == null) return;
            // Bit and byte expansion rows are refused because only word rows carry the INT32/FLOAT
            // tag.
            if (IsExpandedChildRow(dgv.CurrentRow)) { MessageBox.Show("This option is only for word rows.", "Info"); return; }
            string? tag = dgv.CurrentRow.Tag?.ToString();
            if (tag != "INT32" && tag != "FLOAT") { MessageBox.Show("This option is only for 32-bit cells.", "Info"); return; }

            int valCol = dgv.Columns.Count - 1;
            string? displayedVal = dgv.CurrentRow.Cells[valCol].Value?.ToString();
            try
            {
                // The conversion runs backwards from the shown value to the raw words. Example:
                // INT32 70000 gives bytes 70 11 01 00, so Low is 4464 and High is 1. FLOAT 1.000
                // gives Low 0 and High 16256.
                byte[] bytes = new byte[4];
                if (tag == "INT32")
                {
                    bytes = BitConverter.GetBytes(int.Parse(displayedVal ?? "0"));
                }
                else
                {
                    // Parsing uses the current culture, and text that fails to parse ends in the
                    // catch with no message shown.
                    bytes = BitConverter.GetBytes(float.Parse(displayedVal ?? "0"));
                }

                ushort rawLow = BitConverter.ToUInt16(bytes, 0);
                ushort rawHigh = BitConverter.ToUInt16(bytes, 2);
                MessageBox.Show($"[32-bit Value]: {displayedVal}\n\n[Low]: {rawLow}\n[High]: {rawHigh}", "Split Value");
            }
            catch { }
        }

        private void Toggle32BitMode(DataGridView dgv, string mode)
        {
            if (dgv.CurrentRow == null) return;
            int rowIdx = dgv.CurrentRow.Index;
            // Modes apply only to word rows; the call does nothing when the current row is a child
            // row.
            if (IsExpandedChildRow(dgv.Rows[rowIdx])) return;

            // 먼저 기존에 표시된 하위 비트/바이트 확장 행들을 제거
            RemoveExpandedChildren(dgv, rowIdx, includeByteRows: true);

            // A 32-bit mode needs a partner row below. On the last row nothing changes, apart from
            // the children already removed above.
            if (rowIdx + 1 >= dgv.Rows.Count) return;

            int valCol = dgv.Columns.Count - 1;
            // RESET zeroes both rows instead of splitting the combined value back into 16-bit
            // words. It also clears the LINKED tag and read-only flag left on the partner.
            if (mode == "RESET")
            {
                dgv.Rows[rowIdx].Tag = null; dgv.Rows[rowIdx].DefaultCellStyle.BackColor = Color.White;
                for (int i = 0; i < valCol; i++) dgv.Rows[rowIdx].Cells[i].Style.BackColor = Color.LightGray;
                dgv.Rows[rowIdx].Cells[valCol].Value = "0";

                dgv.Rows[rowIdx + 1].Tag = null; dgv.Rows[rowIdx + 1].DefaultCellStyle.BackColor = Color.White;
                for (int i = 0; i < valCol; i++) dgv.Rows[rowIdx + 1].Cells[i].Style.BackColor = Color.LightGray;
                dgv.Rows[rowIdx + 1].Cells[valCol].Value = "0";

                dgv.Rows[rowIdx + 1].ReadOnly = false;
            }
            else
            {
                // The current row holds the low word and the row below holds the high word. Both
                // Modbus loops rely on this order when they pack and unpack registers.
                dgv.Rows[rowIdx].Tag = mode; dgv.Rows[rowIdx].DefaultCellStyle.BackColor = Color.LightCyan;
                for (int i = 0; i < valCol; i++) dgv.Rows[rowIdx].Cells[i].Style.BackColor = Color.LightCyan;

                // The current low-row text is reinterpreted using the new tag, with the partner's
                // raw text as the high word.
                UpdateDisplayedValue32(dgv, rowIdx, valCol);

                // The partner's raw text is replaced by "---" only after nothing still reads it.
                dgv.Rows[rowIdx + 1].Tag = "LINKED"; dgv.Rows[rowIdx + 1].Cells[valCol].Value = "---";
                dgv.Rows[rowIdx + 1].DefaultCellStyle.BackColor = Color.LightGray;
                for (int i = 0; i < valCol; i++) dgv.Rows[rowIdx + 1].Cells[i].Style.BackColor = Color.LightGray;
                dgv.Rows[rowIdx + 1].ReadOnly = true;
            }
        }

        private void UpdateDisplayedValue32(DataGridView dgv, int rowIdx, int colIdx)
        {
            try
            {
                // TryParse leaves 0 for text that is not a plain 16-bit number, such as an earlier
                // combined value or "---".
                ushort.TryParse(dgv.Rows[rowIdx].Cells[colIdx].Value?.ToString(), out ushort low);
                ushort.TryParse(dgv.Rows[rowIdx + 1].Cells[colIdx].Value?.ToString(), out ushort high);
                byte[] bytes = new byte[4];
                // Words are laid low-first into a 4-byte buffer. Example: low 4464 and high 1 give
                // 70000 for INT32.
                BitConverter.GetBytes(low).CopyTo(bytes, 0);
                BitConverter.GetBytes(high).CopyTo(bytes, 2);

                string? tag = dgv.Rows[rowIdx].Tag?.ToString();
                // The low row's cell is overwritten with the combined value. Any tag other than
                // INT32 or FLOAT leaves the cell unchanged.
                if (tag == "INT32") dgv.Rows[rowIdx].Cells[colIdx].Value = BitConverter.ToInt32(bytes, 0).ToString();
                else if (tag == "FLOAT") dgv.Rows[rowIdx].Cells[colIdx].Value = BitConverter.ToSingle(bytes, 0).ToString("0.000");
            }
            catch { }
        }
        #endregion

        #region Init Rows

        private void InitModbusRows(DataGridView dgv, int idStart, int count, string prefix, int addrStart, string initVal)
        {
            // Each row gets a display name, a consecutive address and a starting value, in grid
            // column order.
            for (int i = 0; i < count; i++) dgv.Rows.Add($"{prefix}[{idStart + i}]", addrStart + i, initVal);
        }

        private void InitEipRows(DataGridView dgv, int idStart, int count, string prefix, string initVal, bool showBitStartAddress = false)
        {
            for (int i = 0; i < count; i++)
            {
                int wordRegIdx = idStart + i;
                string rowName = $"{prefix}[{wordRegIdx}]";

                // 16비트 워드 시작 비트 비용 (예: DI[9] (DI[144]~))
                if (showBitStartAddress)
                {
                    string bitPrefix = BitPrefixFromWordPrefix(prefix);
                    if (!string.IsNullOrEmpty(bitPrefix))
                    {
                        rowName += $" ({bitPrefix}[{wordRegIdx * 16}]~)";
                    }
                }

                // The first cell holds the "+" expander marker and the second the word name; the
                // value goes in column 2, the column the EIP handlers read.
                int ridx = dgv.Rows.Add("+", rowName, initVal);
                dgv.Rows[ridx].Cells[0].Style.BackColor = Color.LightGray;
                SetHierarchyIdStyle(dgv, ridx, bold: true);
            }
        }
        #endregion

        private void Log(string msg)
        {
        }

        private void AppendSocketLog(string msg)
        {
            // Socket events arrive on background threads, so the append is marshalled to the UI
            // thread and skipped once the log box has been disposed.
            RunSocketOnUi(() =>
            {
                if (txtSocketLog == null || txtSocketLog.IsDisposed) return;
                txtSocketLog.AppendText($"[{DateTime.Now:HH:mm:ss.fff}] {msg}\r\n");
            });
        }

        private void RunSocketOnUi(Action action)
        {
            // No marshalling is attempted before the window handle exists or after disposal
            // starts, because BeginInvoke would throw then.
            if (action == null || IsDisposed || Disposing || !IsHandleCreated) return;
            try
            {
                // BeginInvoke queues the call without blocking the background caller.
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (ObjectDisposedException) { /* 패널 닫힘 경쟁 조건 — 무시 */ }
            catch (InvalidOperationException) { /* 핸들 파괴 직전 — 무시 */ }
        }


        #region Modbus TCP 로직
        private void BtnModbusConnect_Click(object? sender, EventArgs e)
        {
            // Clearing the flag before cancelling stops the loop's while condition even if its
            // token check has already passed. The frame resource is disposed before the TCP client
            // is closed.
            if (isModbusConnected)
            {
                isModbusConnected = false;
                modbusCts?.Cancel();
                try { modbusFrameResource?.Dispose(); } catch { }
                modbusFrameResource = null;
                modbusClient?.Close();
                btnModbusConnect.Text = "Connect";
                lblModbusStatus.Text = "Disconnected"; lblModbusStatus.ForeColor = Color.Red;
                return;
            }

            lblModbusStatus.Text = "Connecting...";
            lblModbusStatus.ForeColor = Color.Orange;
            // The button stays disabled until the worker reports success or failure, so a second
            // connect cannot start in the meantime.
            btnModbusConnect.Enabled = false;

            Task.Run(() =>
            {
                try
                {
                    modbusClient = new TcpClient();
                    // BeginConnect plus a 1-second wait puts a time limit on reaching port 502. On
                    // timeout the client is closed and the catch below reports "Error".
                    var ar = modbusClient.BeginConnect(txtModbusIp.Text, 502, null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(1000))
                    {
                        modbusClient.Close();
                        throw new TimeoutException();
                    }
                    modbusClient.EndConnect(ar);

                    var tcpAdapter = new NModbus.IO.TcpClientAdapter(modbusClient);
                    // Requests and responses pass through a capture wrapper, so every frame is
                    // reported through CaptureFrame with its direction.
                    modbusFrameResource = new ModbusTcpCaptureResource(
                        tcpAdapter,
                        frame => CaptureFrame("Modbus TCP", FrameDirection.Transmit, frame, "TCP 요청"),
                        frame => CaptureFrame("Modbus TCP", FrameDirection.Receive, frame, "TCP 응답"));

                    IModbusFactory factory = new ModbusFactory();
                    modbusMaster = factory.CreateIpMaster(modbusFrameResource);

                    // Invoke blocks until the UI thread has created modbusCts, so the token read
                    // just after it is never null.
                    this.Invoke(new Action(() =>
                    {
                        isModbusConnected = true;
                        modbusCts = new System.Threading.CancellationTokenSource();
                        ReResolveHmiGrids();
                        btnModbusConnect.Text = "Disconnect";
                        btnModbusConnect.Enabled = true;
                        lblModbusStatus.Text = "Connected"; lblModbusStatus.ForeColor = Color.Green;
                    }));

                    // The loop is started on this worker thread after the UI shows "Connected".
                    ModbusCommunicationLoop(modbusCts!.Token);
                }
                catch
                {
                    modbusClient?.Close();
                    this.Invoke(new Action(() =>
                    {
                        btnModbusConnect.Enabled = true; lblModbusStatus.Text = "Error"; lblModbusStatus.ForeColor = Color.Red;
                    }));
                }
            });
        }

        private async Task ModbusCommunicationLoop(CancellationToken token)
        {
            // Start addresses and counts of the four blocks: write coils, write registers,
            // read inputs, read input registers. Each grid must have at least that many
            // rows, because rows are indexed from 0.
            ushort writeCoilStart = 4096;
            ushort writeCoilCount = 208;
            ushort writeRegStart = 34800;
            ushort writeRegCount = 115;
            ushort readCoilStart = 0;
            ushort readCoilCount = 208;
            ushort readRegStart = 2048;
            ushort readRegCount = 115;

            while (!token.IsCancellationRequested && isModbusConnected)
            {
                try
                {
                    bool[] wCoils = new bool[writeCoilCount];
                    // Grid cells are read on the UI thread and copied into a plain array, which is
                    // then sent off the UI thread. Only "1" or "true" count as set.
                    this.Invoke(new Action(() => { for (int i = 0; i < writeCoilCount; i++) { string? val = dgvMbWriteCoil.Rows[i].Cells[2].Value?.ToString(); wCoils[i] = (val == "1" || val?.ToLower() == "true"); } }));
                    await modbusMaster!.WriteMultipleCoilsAsync(1, writeCoilStart, wCoils);
                    ushort[] wRegs = new ushort[writeRegCount];
                    this.Invoke(new Action(() => {
                        for (int i = 0; i < writeRegCount; i++)
                        {
                            DataGridViewRow row = dgvMbWriteReg.Rows[i];
                            string? tag = row.Tag?.ToString();
                            string? val = row.Cells[2].Value?.ToString();

                            // LINKED rows are skipped because the INT32/FLOAT row above has
                            // already filled this slot with its high word.
                            if (tag == "LINKED") continue;

                            // A tagged row in the last slot has no partner. It falls to the 16-bit
                            // parse, where a value above 65535 or with decimals becomes 0.
                            if (tag == "INT32" && i + 1 < writeRegCount)
                            {
                                int valInt = 0; int.TryParse(val, out valInt);
                                byte[] bytes = BitConverter.GetBytes(valInt);
                                // The split uses the same low-first order as the display. Example:
                                // 70000 is sent as 4464 and then 1.
                                wRegs[i] = BitConverter.ToUInt16(bytes, 0);
                                wRegs[i + 1] = BitConverter.ToUInt16(bytes, 2);
                            }
                            else if (tag == "FLOAT" && i + 1 < writeRegCount)
                            {
                                float valFloat = 0; float.TryParse(val, out valFloat);
                                byte[] bytes = BitConverter.GetBytes(valFloat);
                                wRegs[i] = BitConverter.ToUInt16(bytes, 0);
                                wRegs[i + 1] = BitConverter.ToUInt16(bytes, 2);
                            }
                            else
                            {
                                ushort valUs = 0; ushort.TryParse(val, out valUs);
                                wRegs[i] = valUs;
                            }
                        }
                    }));
                    await modbusMaster!.WriteMultipleRegistersAsync(1, writeRegStart, wRegs);
                    // Every request goes to unit id 1. The write-then-read order gives each cycle
                    // a fresh echo of the inputs.
                    bool[] rCoils = await modbusMaster!.ReadInputsAsync(1, readCoilStart, readCoilCount);
                    this.Invoke(new Action(() => { for (int i = 0; i < rCoils.Length; i++) { dgvMbReadCoil.Rows[i].Cells[2].Value = rCoils[i] ? "1" : "0"; dgvMbReadCoil.Rows[i].Cells[2].Style.BackColor = rCoils[i] ? Color.LightGreen : Color.White; } }));
                    ushort[] rRegs = await modbusMaster!.ReadInputRegistersAsync(1, readRegStart, readRegCount);
                    this.Invoke(new Action(() => {
                        for (int i = 0; i < rRegs.Length; i++)
                        {
                            DataGridViewRow row = dgvMbReadReg.Rows[i];
                            string? tag = row.Tag?.ToString();

                            // The row below a 32-bit pair shows "---" instead of its raw high
                            // word.
                            if (tag == "LINKED") { row.Cells[2].Value = "---"; continue; }

                            if (tag == "INT32" || tag == "FLOAT")
                            {
                                // A tagged final row cannot be paired, so it shows its raw word.
                                if (i + 1 < rRegs.Length)
                                {
                                    byte[] combined = new byte[4];
                                    BitConverter.GetBytes(rRegs[i]).CopyTo(combined, 0);
                                    BitConverter.GetBytes(rRegs[i + 1]).CopyTo(combined, 2);
                                    if (tag == "INT32") row.Cells[2].Value = BitConverter.ToInt32(combined, 0).ToString();
                                    else row.Cells[2].Value = BitConverter.ToSingle(combined, 0).ToString("0.000");
                                    continue;
                                }
                            }

                            row.Cells[2].Value = rRegs[i].ToString();
                        }
                    }));
                    // After about 50 ms the cycle repeats. Any failure in a pass waits 1 second
                    // and then retries while the connection flag stays set.
                    await Task.Delay(50);
                }
                catch { await Task.Delay(1000); }
            }
        }
        #endregion

        #region EtherNet/IP Class 1 Logic

        private void BtnEipConnect_Click(object? sender, EventArgs e)
        {
            // The same button cancels a connect still in progress as well as an open connection.
            if (isEipConnected || isEipConnecting)
            {
                StopEipConnection("Disconnected", logMessage: false);
                return;
            }

            string ip = txtEipIp.Text.Trim();
            if (string.IsNullOrWhiteSpace(ip))
            {
                SetEipUi("Connect", "Error: Robot IP is empty.", Color.Red, logMessage: true);
                return;
            }

            // Each attempt gets its own cancellation source. The worker compares it by reference
            // with eipCts to learn whether it is still the current session.
            CancellationTokenSource sessionCts = new();
            lock (eipSync)
            {
                // 네트워크 대기가 끝난 뒤 예전 연결 작업이 새 세션을 덮어쓰지 못하게 현재 세션을 기록한다.
                isEipConnecting = true;
                eipCts = sessionCts;
                // Raising the version marks every earlier session as stale.
                eipConnectionVersion++;
            }

            SetEipUi("Connect", "Connecting Class 1 I/O...", Color.Orange, logMessage: false);
            Task.Run(() => StartEipConnection(ip, sessionCts));
        }

        private void StartEipConnection(string ip, CancellationTokenSource sessionCts)
        {
            RobotEipClient? newClient = null;
            // These flags record how far setup got, so on failure CloseEipClient tears down only
            // the steps that actually completed.
            bool sessionRegistered = false;
            bool forwardOpenStarted = false;
            bool connectionCommitted = false;
            int negotiatedInputBytes = 0;

            try
            {
                string targetAddress = ResolveEipTargetAddress(ip);

                // EDS parsing/register/forward open은 동기 블로킹 → Task.Run에서 수행 (UI 멈춤 방지)
                using (TcpClient probe = new TcpClient())
                {
                    // A plain TCP probe to port 44818 fails an unreachable robot within 3 seconds,
                    // before any EtherNet/IP session setup.
                    Task connectTask = probe.ConnectAsync(IPAddress.Parse(targetAddress), 44818);
                    if (!connectTask.Wait(TimeSpan.FromSeconds(3)))
                    {
                        throw new TimeoutException("EtherNet/IP TCP 44818 connection timed out.");
                    }
                    connectTask.GetAwaiter().GetResult();
                }

                sessionCts.Token.ThrowIfCancellationRequested();

                newClient = new RobotEipClient();
                // The T→O length is requested at the fixed EIP_IO_BYTES size.
                ConfigureEipClass1Client(newClient, targetAddress, EIP_IO_BYTES);
                newClient.FrameTransmitted += (frame, transport) =>
                    CaptureFrame("EtherNet/IP", FrameDirection.Transmit, frame, transport);
                newClient.FrameReceived += (frame, transport) =>
                    CaptureFrame("EtherNet/IP", FrameDirection.Receive, frame, transport);

                // Registration must come before ForwardOpen. A cancel between the two steps is
                // still honoured.
                newClient.RegisterSession(targetAddress);
                sessionRegistered = true;
                sessionCts.Token.ThrowIfCancellationRequested();

                newClient.ForwardOpen();
                forwardOpenStarted = true;

                negotiatedInputBytes = EIP_IO_BYTES;

                if (newClient == null || !forwardOpenStarted || negotiatedInputBytes <= 0)
                {
                    throw new InvalidOperationException("EtherNet/IP ForwardOpen did not complete.");
                }
                // The output buffer must cover the full EIP_IO_BYTES and the input buffer at least
                // one 16-bit word before the connection is accepted.
                if (newClient.O_T_IOData == null || newClient.O_T_IOData.Length < EIP_IO_BYTES)
                {
                    throw new InvalidDataException($"EDS Assembly 100 output size is not {EIP_IO_BYTES} bytes.");
                }
                if (newClient.T_O_IOData == null || newClient.T_O_IOData.Length < 2)
                {
                    throw new InvalidDataException("EDS Assembly 101 input buffer is unavailable.");
                }

                // Outputs start zeroed, so the first cyclic packets carry no leftover data.
                Array.Clear(newClient.O_T_IOData, 0, newClient.O_T_IOData.Length);

                int connectionVersion;
                lock (eipSync)
                {
                    // The connection is committed only if no newer connect or a disconnect has
                    // replaced or cancelled this session. Otherwise it throws, and the cancel path
                    // runs.
                    if (!ReferenceEquals(eipCts, sessionCts) || sessionCts.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(sessionCts.Token);
                    }

                    eipClient = newClient;
                    isEipConnecting = false;
                    isEipConnected = true;
                    // The version is captured under the same lock, so the loop can detect later
                    // sessions.
                    connectionVersion = eipConnectionVersion;
                    connectionCommitted = true;
                }

                RunSocketOnUi(() =>
                {
                    ReResolveHmiGrids();

                    string sizeNote = negotiatedInputBytes == EIP_IO_BYTES
                        ? ""
                        : $" (T→O {negotiatedInputBytes} B)";
                    SetEipUi("Disconnect", $"Class 1 I/O Connected{sizeNote}", Color.Green, logMessage: true);
                });

                // The cyclic loop runs on this worker thread until the session ends.
                EipCommunicationLoop(newClient, sessionCts, connectionVersion);
            }
            catch (OperationCanceledException) when (sessionCts.IsCancellationRequested)
            {
                // 취소는 정상 종료 경로이므로 사용자 오류로 변환하지 않는다.
                // A client set up before the cancel and not yet committed is closed here.
                if (!connectionCommitted) CloseEipClient(newClient, forwardOpenStarted, sessionRegistered);
            }
            catch (Exception ex)
            {
                string detail = ex.GetBaseException().Message;
                Log("EtherNet/IP Class 1 error: " + detail);
                // Only an uncommitted client is closed here. A committed one belongs to the shared
                // fields.
                if (!connectionCommitted) CloseEipClient(newClient, forwardOpenStarted, sessionRegistered);

                bool currentSession;
                lock (eipSync)
                {
                    // Shared state is reset only when this attempt is still the current session,
                    // so a failing old attempt cannot disconnect a newer one.
                    currentSession = ReferenceEquals(eipCts, sessionCts);
                    if (currentSession)
                    {
                        isEipConnecting = false;
                        isEipConnected = false;
                        eipCts = null;
                        eipClient = null;
                        eipConnectionVersion++;
                    }
                }

                // Errors from a cancelled or superseded attempt are not shown to the user.
                if (currentSession && !sessionCts.IsCancellationRequested)
                {
                    SetEipUi("Connect", "Error: " + FormatEipError(ex, ip), Color.Red, logMessage: true);
                }
            }
        }

        private static string ResolveEipTargetAddress(string addressText)
        {
            string address = (addressText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new InvalidOperationException("Robot IP/host is empty.");
            }

            if (IPAddress.TryParse(address, out IPAddress? parsedAddress))
            {
                // An IPv6 literal is rejected instead of falling through to DNS.
                if (parsedAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    throw new InvalidOperationException("EtherNet/IP requires an IPv4 robot address.");
                }
                // The parsed address is returned in normalised form, so the probe's
                // IPAddress.Parse gets a canonical IPv4 string.
                return parsedAddress.ToString();
            }

            // A host name resolves to its first IPv4 result. IPv6 results are filtered out.
            IPAddress[] addresses = Dns.GetHostAddresses(address)
                .Where(candidate => candidate.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .ToArray();
            if (addresses.Length == 0)
            {
                throw new InvalidOperationException($"No IPv4 address was found for host '{address}'.");
            }

            return addresses[0].ToString();
        }

        private static void ConfigureEipClass1Client(RobotEipClient client, string ip, int tODataLength)
        {
            // Instance 100 carries outputs (O→T) and instance 101 carries inputs (T→O), with
            // configuration instance 1, all in CIP Assembly object class 4.
            client.IPAddress = ip;

            // EDS generic 100/101 I/O only: O->T output assembly 100 and T->O input assembly 101.
            client.AssemblyObjectClass = 4;
            client.ConfigurationAssemblyInstanceID = 1;
            client.O_T_InstanceID = 100;
            client.T_O_InstanceID = 101;
            client.O_T_Length = EIP_IO_BYTES;
            // The checked cast throws OverflowException for a length above 65535 instead of
            // wrapping.
            client.T_O_Length = checked((ushort)tODataLength);
            // Fixed-length connections mean packets must match the configured sizes exactly.
            client.O_T_VariableLength = false;
            client.T_O_VariableLength = false;
            client.O_T_OwnerRedundant = false;
            client.T_O_OwnerRedundant = false;

            // Keep the wire format aligned with the controller EDS/UDT definition.
            client.O_T_ConnectionType = ConnectionType.Point_to_Point;
            // Outputs go point-to-point with a 32-bit run/idle header. Inputs arrive multicast
            // without a header, both at the same requested packet interval.
            client.T_O_ConnectionType = ConnectionType.Multicast;
            client.O_T_RealTimeFormat = RealTimeFormat.Header32Bit;
            client.T_O_RealTimeFormat = RealTimeFormat.Modeless;
            client.O_T_Priority = Priority.Scheduled;
            client.T_O_Priority = Priority.Scheduled;
            client.RequestedPacketRate_O_T = EIP_RPI_MICROSECONDS;
            client.RequestedPacketRate_T_O = EIP_RPI_MICROSECONDS;
        }
        #endregion

    }
}
