/*
 * Mirrors values between the data grids and the widgets on the HMI canvas. A timer tick reads each
 * widget's HmiTag value through ResolveGrid and ReadHmiValue, then shows it as text or as a color.
 * ResolveGrid uses FindRowByIdKey to locate a tag's row in hmiGridMap and caches the chosen grid
 * key on the tag. ToggleHmiBit and WriteHmiWord write back into the same cells. The remaining
 * helpers build the Modbus and EIP grids, expand words into bit rows, validate edits, and pair two
 * adjacent rows into one 32-bit Int32 or Float view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Text;
using NModbus;

namespace Communications_tool
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs once per timer tick and visits every canvas control, so each tick re-resolves and
        /// re-reads every tagged widget.
        /// </summary>
        private void HmiUpdateTimer_Tick(object sender, System.EventArgs e)
        {
            foreach (System.Windows.Forms.Control ctrl in pnlHmiCanvas.Controls)
            {
                // Controls without an HmiTag, such as labels, are skipped.
                HmiTag tag = ctrl.Tag as HmiTag;
                if (tag == null) continue;

                string val = ReadHmiValue(tag);
                // The appearance update runs before the type-specific branches, so the BackColor
                // set below for Lamp and Button widgets is the one that remains.
                UpdateWidgetAppearance(ctrl, tag);

                if (tag.Type == "Word")
                {
                    // Word widgets hold a child TextBox; while it has focus it is left alone so a
                    // value being typed is not overwritten on each tick.
                    var txt = ctrl.Controls.OfType<System.Windows.Forms.TextBox>().FirstOrDefault();
                    if (txt != null && !txt.Focused)
                    {
                        string display = val;
                        // Hex display needs a value that parses as ushort, e.g. "4660" shows as
                        // 0x1234. Negative Int32 or Float text fails the parse and is shown
                        // unchanged.
                        if (tag.DisplayFormat == "Hex" && ushort.TryParse(val, out ushort word))
                            display = $"0x{word:X4}";
                        txt.Text = display;
                    }
                }
                else if (tag.Type == "Lamp")
                {
                    // A lamp is on for "1" or any casing of "true"; a null value counts as off.
                    bool isOn = (val == "1" || val?.ToLower() == "true");
                    ctrl.BackColor = isOn ? Color.LimeGreen : Color.DarkGray;
                }
                else if (tag.Type == "Button" && !chkEditMode.Checked)
                {
                    // Button colors follow the value only outside edit mode.
                    bool isOn = (val == "1" || val?.ToLower() == "true");
                    ctrl.BackColor = isOn ? Color.LightGreen : Color.LightGray;
                }
            }
        }

        /// <summary>
        /// Finds a row whose ID cell matches idKey, trying three levels of strictness. An exact
        /// match returns at once. Otherwise the first row matched by a looser rule is kept. An
        /// empty key returns null.
        /// </summary>
        private System.Windows.Forms.DataGridViewRow FindRowByIdKey(
            System.Windows.Forms.DataGridView dgv, string idKey, int idCol)
        {
            if (string.IsNullOrEmpty(idKey)) return null;
            // Removes the arrow marker that expanded bit rows carry in their ID, so a label like "
            // ↪ In[3]" compares as "In[3]".
            string search = idKey.Trim().Replace("↪", "").Trim();

            System.Windows.Forms.DataGridViewRow looseMatch = null;
            foreach (System.Windows.Forms.DataGridViewRow row in dgv.Rows)
            {
                // The placeholder new-row at the bottom has no data and is skipped.
                if (row.IsNewRow) continue;

                string cellVal = (row.Cells[idCol].Value?.ToString() ?? "")
                                    .Replace("↪", "").Trim();

                // 1. 精確比對（最嚴格，優先）
                if (cellVal == search) return row;

                // 2. 前綴比對：cellVal 開頭是 "M" 然後後面是空白
                //    避免 "MI" 被當作 "M" 的 prefix 誤判
                int space = cellVal.IndexOf(' ');
                // Prefix rule: the text before the first space must equal the search, so search
                // "M" matches "M 100" but not "MI 100". A leading space (space == 0) does not
                // count.
                if (looseMatch == null && space > 0 && cellVal.Substring(0, space) == search) looseMatch = row;

                // 3. 最寬鬆：Regex word boundary
                if (looseMatch == null && System.Text.RegularExpressions.Regex.IsMatch(cellVal,
                    "(^|\\W)" + System.Text.RegularExpressions.Regex.Escape(search) + "(\\W|$)"))
                    looseMatch = row;
            }
            // Null when nothing matched. An exact match in a later row wins over an earlier loose
            // match, because loose matches are only remembered and never returned inside the loop.
            return looseMatch;
        }

        /// <summary>
        /// Picks the grid, row and ID/value column range for a tag. It first tries the cached
        /// GridKey, then scans all grids. It prefers a grid whose key fits the tag's device prefix
        /// and whose protocol is connected. It writes the winning key back to tag.GridKey, so later
        /// calls take the fast path.
        /// </summary>
        private (System.Windows.Forms.DataGridView Grid, System.Windows.Forms.DataGridViewRow Row,
                 int Start, int End) ResolveGrid(HmiTag tag)
        {
            if (string.IsNullOrEmpty(tag.IdKey))
                return (null, null, 0, 0);

            // ── Step 1: GridKey 已知且有效 → 直接用 ──────────────────
            if (!string.IsNullOrEmpty(tag.GridKey) && hmiGridMap.ContainsKey(tag.GridKey))
            {
                var g = hmiGridMap[tag.GridKey];
                // EIP grids start with an "exp" button column, so their ID sits in column 1;
                // Modbus grids have ID in column 0. The last column always holds the value.
                int sc = (g.Columns.Count > 0 && g.Columns[0].Name == "exp") ? 1 : 0;
                int ec = g.Columns.Count - 1;
                var r = FindRowByIdKey(g, tag.IdKey, sc);
                // If the cached grid no longer holds the row, execution falls through to the full
                // scan rather than failing.
                if (r != null) return (g, r, sc, ec);
            }

            // ── Step 2: 掃描所有 grid，選最佳候選 ───────────────────
            // 取出 device 前綴（M, Y, X, D, W, B, L...）
            // IdKey 可能是 "M" / "M[8]" / "X[100]"
            string devPrefix = tag.IdKey.Contains("[")
                ? tag.IdKey.Substring(0, tag.IdKey.IndexOf('['))
                : tag.IdKey;

            // 候選：(grid, row, sc, ec, key, modeMatch, connMatch)
            (System.Windows.Forms.DataGridView g, System.Windows.Forms.DataGridViewRow r,
             int sc, int ec, string key, bool mode, bool conn)? best = null;

            // Grids are visited in dictionary order. The first grid that matches both mode and
            // connection wins immediately.
            foreach (var kv in hmiGridMap)
            {
                var g = kv.Value;
                int sc = (g.Columns.Count > 0 && g.Columns[0].Name == "exp") ? 1 : 0;
                int ec = g.Columns.Count - 1;

                var r = FindRowByIdKey(g, tag.IdKey, sc);
                if (r == null) continue;

                // ── 模式匹配 ──────────────────────────────────────
                // GridKey 中必須含有與 devPrefix 對應的關鍵字
                bool modeMatch = (kv.Key.Contains($"({devPrefix})") // EIP style (M)
                               || (devPrefix == "In" && kv.Key.Contains("(InW)"))
                               || (devPrefix == "Out" && kv.Key.Contains("(OutW)"))
                               || (devPrefix == "In" && kv.Key.Contains("Write Coils"))
                               || (devPrefix == "Out" && kv.Key.Contains("Read Coils"))
                               || (devPrefix == "InW" && kv.Key.Contains("[MC] Write"))
                               || (devPrefix == "OutW" && kv.Key.Contains("[MC] Read"))
                               || (devPrefix.StartsWith("D") && kv.Key.Contains("[MC]"))); // MC Device D

                // ── 連線狀態匹配 ──────────────────────────────────
                bool connMatch = (isEipConnected     && kv.Key.Contains("[EIP]"))
                              || (isModbusConnected  && kv.Key.Contains("[Modbus]"))
                              || (isMcConnected      && kv.Key.Contains("[MC]"));

                // Caching the key here means the next tick resolves through the fast path.
                if (modeMatch && connMatch)
                {
                    tag.GridKey = kv.Key;
                    return (g, r, sc, ec);
                }

                // 保存最佳候選（模式對的比模式錯的好；連線對的比連線錯的好）
                bool replace = (best == null)
                    || (!best.Value.conn && connMatch)
                    || (best.Value.conn == connMatch && !best.Value.mode && modeMatch);
                // Ranking rule: a connected grid beats a disconnected one. Among equal connection
                // state, a mode match beats a mismatch. Ties keep the earlier grid, e.g. (mode
                // true, conn false) is replaced by (mode false, conn true).
                if (replace) best = (g, r, sc, ec, kv.Key, modeMatch, connMatch);
            }

            // ── Step 3: 用掃描中所有 grid 的最佳候選 ────────────────
            if (best != null)
            {
                // The fallback candidate is cached too, even if its mode or connection did not
                // match.
                tag.GridKey = best.Value.key;
                return (best.Value.g, best.Value.r, best.Value.sc, best.Value.ec);
            }

            // No grid held the ID; callers treat a null row as "nothing to do".
            return (null, null, 0, 0);
        }

        /// <summary>
        /// Returns the tag's value as text. Unresolved tags give "0". Bit widgets on word grids
        /// extract one bit. Int32 and Float words combine this row, the low word, with the next
        /// row, the high word.
        /// </summary>
        private string ReadHmiValue(HmiTag tag)
        {
            var (g, r, sc, ec) = ResolveGrid(tag);
            if (r == null) return "0";
            var val = g.Rows[r.Index].Cells[ec].Value?.ToString() ?? "0";
            if (tag.Type == "Button" || tag.Type == "Lamp")
            {
                // Coil grids keep one bit per row, so their cell value is returned as is.
                if (tag.GridKey.Contains("Coil"))
                    return val;
                else
                {
                    if (ushort.TryParse(val, out ushort word))
                    {
                        // Example: word 5 (binary 101) with BitIndex 2 gives "1", with BitIndex 1
                        // gives "0". Unparsable text reads as "0".
                        return ((word & (1 << tag.BitIndex)) != 0) ? "1" : "0";
                    }
                    return "0";
                }
            }
            else if (tag.Type == "Word")
            {
                if (tag.DataType == "UInt16")
                    return val;
                // A 32-bit value needs a following row for the high word; without it the raw low
                // word is returned.
                if (r.Index + 1 >= g.Rows.Count)
                    return val;
                string highWordVal = g.Rows[r.Index + 1].Cells[ec].Value?.ToString() ?? "0";
                // A failed parse leaves the word at 0, so a "---" high-word cell reads as 0.
                ushort lw, hw; ushort.TryParse(val, out lw); ushort.TryParse(highWordVal, out hw);
                byte[] b = new byte[4];
                // Low word goes in bytes 0-1 and high word in bytes 2-3. On a little-endian
                // machine lw=1, hw=1 gives Int32 65537, and lw=0, hw=16256 gives Float 1.000.
                BitConverter.GetBytes(lw).CopyTo(b, 0); BitConverter.GetBytes(hw).CopyTo(b, 2);
                if (tag.DataType == "Int32") return BitConverter.ToInt32(b, 0).ToString();
                if (tag.DataType == "Float") return BitConverter.ToSingle(b, 0).ToString("0.000");
            }
            // UInt16 and unrecognised data types return the raw cell text.
            return val;
        }

        /// <summary>
        /// Flips one bit of a Button tag in the grid. On coil grids it flips the row's 0/1 value.
        /// On word grids it XORs the bit into the word and refreshes the matching expanded bit row.
        /// Any exception is swallowed, so a failed toggle leaves the grid as it was at that point.
        /// </summary>
        private void ToggleHmiBit(HmiTag tag)
        {
            try
            {
                var (g, r, sc, ec) = ResolveGrid(tag);
                if (r == null) return;
                var row = g.Rows[r.Index];

                var valCell = row.Cells[ec];
                string currVal = valCell.Value?.ToString() ?? "0";

                // Coil grids hold one address per row, so only this cell changes.
                if (tag.GridKey.Contains("Coil"))
                {
                    // ✅ 只改目標位址
                    valCell.Value = (currVal == "1" || currVal?.ToLower() == "true") ? "0" : "1";
                    // 不重設同字其他 bit，不影響其他 tag
                }
                else
                {
                    // A non-numeric word cell is left untouched.
                    if (ushort.TryParse(currVal, out ushort word))
                    {
                        // ✅ Toggle 只改這一個 bit
                        word ^= (ushort)(1 << tag.BitIndex);
                        // Example: word 4 with BitIndex 0 becomes 5, and toggling again returns 4.
                        row.Cells[ec].Value = word.ToString();

                        bool isSet = ((word & (1 << tag.BitIndex)) != 0);
                        // Expanded bit rows sit directly under their word. Only the next 16 rows
                        // are searched for the row tagged with this bit.
                        for (int i = 1; i <= 16; i++)
                        {
                            int rIdx = row.Index + i;
                            if (rIdx >= g.Rows.Count) break;
                            if (g.Rows[rIdx].Tag?.ToString() == $"BIT_{tag.BitIndex}")
                            {
                                // ✅ 重設時保留同字所有其他 bit 的顯示
                                g.Rows[rIdx].Cells[ec].Value = isSet ? "1" : "0";
                                // Read-only bit rows use green for set and white for clear,
                                // matching how DgvEip_CellContentClick colors them.
                                if (g.Rows[rIdx].Cells[ec].ReadOnly)
                                    g.Rows[rIdx].Cells[ec].Style.BackColor =
                                        isSet ? Color.LightGreen : Color.White;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes typed text into the tag's grid cells. Read-only tags, unresolved rows and
        /// unparsable input are ignored. Int32 and Float values are split into low and high words
        /// across this row and the next.
        /// </summary>
        private void WriteHmiWord(HmiTag tag, string val)
        {
            if (tag.IsReadOnly) return;
            var (g, r, sc, ec) = ResolveGrid(tag);
            if (r == null) return;
            if (tag.DataType == "UInt16")
            {
                // Only 0-65535 is accepted; anything else leaves the cell unchanged.
                if (ushort.TryParse(val, out ushort v))
                    g.Rows[r.Index].Cells[ec].Value = v.ToString();
            }
            else if (tag.DataType == "Int32" || tag.DataType == "Float")
            {
                // 拆成兩個 cell
                int rowIdx = r.Index;
                // The value column is the grid's last column, the same one ReadHmiValue reads.
                int colIdx = ec;
                bool isInt = tag.DataType == "Int32";

                // 確保有兩行可用
                if (isInt && int.TryParse(val, out int iv) && rowIdx + 1 < g.Rows.Count)
                {
                    // Example: -1 gives bytes FF FF FF FF, so both rows become 65535.
                    var b = BitConverter.GetBytes(iv);
                    g.Rows[rowIdx].Cells[colIdx].Value = BitConverter.ToUInt16(b, 0).ToString();
                    g.Rows[rowIdx + 1].Cells[colIdx].Value = BitConverter.ToUInt16(b, 2).ToString();
                }
                else if (!isInt && float.TryParse(val, out float fv) && rowIdx + 1 < g.Rows.Count)
                {
                    // Example: 1.0f has bits 0x3F800000, so the low row gets 0 and the high row
                    // gets 16256.
                    var b = BitConverter.GetBytes(fv);
                    g.Rows[rowIdx].Cells[colIdx].Value = BitConverter.ToUInt16(b, 0).ToString();
                    g.Rows[rowIdx + 1].Cells[colIdx].Value = BitConverter.ToUInt16(b, 2).ToString();
                }
            }
        }


        /// <summary>
        /// DataGridView.DoubleBuffered is protected, so it is set through reflection with the flags
        /// in doubleBufferedFlags.
        /// </summary>
        private static void SetDoubleBuffered(DataGridView dgv)
        {
            typeof(DataGridView).InvokeMember(
                "DoubleBuffered", doubleBufferedFlags, null, dgv, new object[] { true });
        }

        /// <summary>
        /// Builds a Modbus grid with ID, Addr and value columns. The value column is last and is
        /// the only one editable, when readOnly is false.
        /// </summary>
        private DataGridView CreateModbusGrid(string valHeader, bool readOnly)
        {
            DataGridView d = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing
            };
            SetDoubleBuffered(d);

            // The ID column is first here, so ResolveGrid uses start column 0 for these grids.
            d.Columns.Add("id", "ID"); d.Columns[0].Width = 125; d.Columns[0].ReadOnly = true; d.Columns[0].DefaultCellStyle.BackColor = Color.LightGray; d.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; d.Columns[0].FillWeight = 40;
            d.Columns.Add("addr", "Addr"); d.Columns[1].Width = 50; d.Columns[1].ReadOnly = true;
            d.Columns.Add("val", valHeader); d.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; d.Columns[2].ReadOnly = readOnly; d.Columns[2].FillWeight = 60;
            d.Columns[2].DefaultCellStyle.Font = new Font("Arial", 9, FontStyle.Bold); d.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // Sorting is disabled because 32-bit pairs rely on two rows staying adjacent.
            foreach (DataGridViewColumn col in d.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            return d;
        }


        /// <summary>
        /// Builds an EIP grid: an "exp" expand button column, then ID and value columns.
        /// ResolveGrid recognises the "exp" name and shifts the ID column to 1.
        /// </summary>
        private DataGridView CreateEipGrid(string valHeader, bool readOnly)
        {
            DataGridView d = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing
            };
            SetDoubleBuffered(d);

            var btn = new DataGridViewButtonColumn
            {
                Name = "exp",
                HeaderText = "",
                Width = 25,
                DefaultCellStyle = { Padding = new Padding(0) }
            };
            // The button column must be added first; the handlers below assume column 0 is the
            // expand button and column 2 the value.
            d.Columns.Add(btn);
            d.Columns.Add("id", "ID"); d.Columns[1].Width = 125; d.Columns[1].ReadOnly = true; d.Columns[1].DefaultCellStyle.BackColor = Color.LightGray; d.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; d.Columns[1].FillWeight = 40;
            d.Columns.Add("val", valHeader); d.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; d.Columns[2].ReadOnly = readOnly; d.Columns[2].FillWeight = 60;
            d.Columns[2].DefaultCellStyle.Font = new Font("Arial", 9, FontStyle.Bold); d.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            // Clicking the button column expands or collapses bit rows, and editing a bit row
            // writes back into its parent word.
            d.CellContentClick += DgvEip_CellContentClick; d.CellValueChanged += DgvEip_CellValueChanged;
            // Bit rows are inserted right under their word and found by position, so sorting would
            // break that link.
            foreach (DataGridViewColumn col in d.Columns) col.SortMode = DataGridViewColumnSortMode.NotSortable;
            return d;
        }


        /// <summary>
        /// Builds the label for a bit row from its parent's ID. For InW and OutW words it gives the
        /// global bit address. D words and unrecognised IDs get a plain "Bit n".
        /// </summary>
        private string GetBitLabel(string parentId, int bitIndex)
        {
            if (string.IsNullOrEmpty(parentId)) return $"Bit {bitIndex}";
            var m = System.Text.RegularExpressions.Regex.Match(parentId, @"(InW|OutW|D)\[(\d+)\]");
            if (!m.Success) return $"Bit {bitIndex}";
            string prefix = m.Groups[1].Value;
            int regIdx = int.Parse(m.Groups[2].Value);
            // Example: parent "InW[2]" with bit 5 gives 2*16+5 = 37, so the label is "In[37]".
            int globalIdx = regIdx * 16 + bitIndex;
            if (prefix == "InW") return $"In[{globalIdx}]";
            if (prefix == "OutW") return $"Out[{globalIdx}]";
            if (prefix == "D") return $"Bit {bitIndex}";
            return $"Bit {bitIndex}";
        }

        /// <summary>
        /// Toggles a word row between "-" (expanded) and any other button text (collapsed).
        /// Collapsing deletes the BIT_ rows below it. Expanding inserts 16 bit rows built from the
        /// current word value.
        /// </summary>
        private void DgvEip_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
            DataGridView d = sender as DataGridView;
            string tag = d.Rows[e.RowIndex].Tag?.ToString();
            string val = d.Rows[e.RowIndex].Cells[0].Value?.ToString();
            // Bit rows, 32-bit rows and their linked second rows have no expansion.
            if (tag != null && tag.StartsWith("BIT_")) return; if (tag == "INT32" || tag == "FLOAT" || tag == "LINKED") return;
            // Collapse removes up to 16 consecutive BIT_ rows right under the word and stops
            // removing once a non-bit row is reached.
            if (val == "-") { d.Rows[e.RowIndex].Cells[0].Value = "+"; for (int i = 15; i >= 0; i--) { if (e.RowIndex + 1 < d.Rows.Count) { var nextTag = d.Rows[e.RowIndex + 1].Tag?.ToString(); if (nextTag != null && nextTag.StartsWith("BIT_")) d.Rows.RemoveAt(e.RowIndex + 1); } } }
            else
            {
                // An unparsable word expands as all zeros. The bit rows inherit the value column's
                // read-only state.
                d.Rows[e.RowIndex].Cells[0].Value = "-"; ushort wordVal = 0; ushort.TryParse(d.Rows[e.RowIndex].Cells[2].Value?.ToString(), out wordVal); bool isRo = d.Columns[2].ReadOnly; string parentId = d.Rows[e.RowIndex].Cells[1].Value?.ToString();
                // Each row is inserted at the same index, starting from bit 15, so bit 0 ends up
                // directly under the word and bit 15 last.
                for (int i = 15; i >= 0; i--) { int insertAt = e.RowIndex + 1; d.Rows.Insert(insertAt, 1); d.Rows[insertAt].Tag = $"BIT_{i}"; d.Rows[insertAt].Cells[0].Value = " "; d.Rows[insertAt].Cells[0].ReadOnly = true; d.Rows[insertAt].Cells[1].Value = "  ↪ " + GetBitLabel(parentId, i); d.Rows[insertAt].Cells[1].Style.BackColor = Color.WhiteSmoke; bool isSet = (wordVal & (1 << i)) != 0; d.Rows[insertAt].Cells[2].Value = isSet ? "1" : "0"; d.Rows[insertAt].Cells[2].Style.BackColor = isRo ? (isSet ? Color.LightGreen : Color.White) : Color.White; d.Rows[insertAt].Cells[2].ReadOnly = isRo; }
            }
        }

        /// <summary>
        /// Keeps a parent word in step when one of its bit rows is edited, by setting or clearing
        /// that bit.
        /// </summary>
        private void DgvEip_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 2) return;
            DataGridView d = sender as DataGridView; string tag = d.Rows[e.RowIndex].Tag?.ToString();
            if (tag != null && tag.StartsWith("BIT_"))
            {
                int bitIdx = int.Parse(tag.Split('_')[1]);
                int parentIdx = e.RowIndex;
                // Walks upward past sibling bit rows to the first non-bit row, which is the parent
                // word.
                while (parentIdx > 0)
                {
                    string pTag = d.Rows[parentIdx].Tag?.ToString();
                    if (pTag == null || !pTag.StartsWith("BIT_")) break;
                    parentIdx--;
                }

                if (ushort.TryParse(d.Rows[parentIdx].Cells[2].Value?.ToString(), out ushort word))
                {
                    string val = d.Rows[e.RowIndex].Cells[2].Value?.ToString();
                    // Example: word 8 with bit 0 set to "1" becomes 9; setting bit 3 to "0" then
                    // gives 1.
                    bool isSet = (val == "1" || val?.ToLower() == "true"); if (isSet) word |= (ushort)(1 << bitIdx); else word &= (ushort)~(1 << bitIdx);
                    // The handler is detached while writing the parent so that write does not
                    // raise CellValueChanged into this method again.
                    d.CellValueChanged -= DgvEip_CellValueChanged; d.Rows[parentIdx].Cells[2].Value = word.ToString(); d.CellValueChanged += DgvEip_CellValueChanged;
                }
            }
        }
        /// <summary>
        /// Coil value cells accept only "0" or "1". Other text cancels the edit and shows a
        /// message.
        /// </summary>
        private void DgvCoil_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.ColumnIndex == 2)
            {
                string v = e.FormattedValue.ToString().Trim();
                if (v != "0" && v != "1") { e.Cancel = true; MessageBox.Show("0 or 1 only.", "Error"); }
            }
        }

        /// <summary>
        /// Value cells on number grids must parse as 0-65535.
        /// </summary>
        private void DgvNumber_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            DataGridView d = sender as DataGridView;
            // 32-bit rows hold Int32 or Float text, which would fail the ushort check, so they are
            // skipped.
            string tag = d.Rows[e.RowIndex].Tag?.ToString(); if (tag == "INT32" || tag == "FLOAT") return;
            int actualValIdx = d.Columns.Count - 1;
            if (e.ColumnIndex == actualValIdx)
            {
                string v = e.FormattedValue.ToString().Trim();
                // "---" is the placeholder shown in a linked high-word row and is allowed through.
                if (v == "---") return;
                ushort dummy;
                if (!ushort.TryParse(v, out dummy)) { e.Cancel = true; MessageBox.Show("Valid Number (0~65535) required.", "Error"); }
            }
        }

        /// <summary>
        /// Attaches the right-click menu that switches the current row between 16-bit and 32-bit
        /// views. Every action works on dgv.CurrentRow.
        /// </summary>
        private void AddInPlace32BitMenu(DataGridView dgv)
        {
            ContextMenuStrip cms = new ContextMenuStrip();
            ToolStripMenuItem i32 = new ToolStripMenuItem("Mode: Int32 (32-bit)"); i32.Click += (s, e) => Toggle32BitMode(dgv, "INT32");
            ToolStripMenuItem f32 = new ToolStripMenuItem("Mode: Float (32-bit)"); f32.Click += (s, e) => Toggle32BitMode(dgv, "FLOAT");
            ToolStripMenuItem split = new ToolStripMenuItem("Check Raw Low/High (Split View)"); split.Click += (s, e) => ShowSplitValues(dgv);
            ToolStripMenuItem w16 = new ToolStripMenuItem("Mode: Word (16-bit) [Reset]"); w16.Click += (s, e) => Toggle32BitMode(dgv, "RESET");
            cms.Items.Add(i32); cms.Items.Add(f32); cms.Items.Add(split); cms.Items.Add(new ToolStripSeparator()); cms.Items.Add(w16);
            dgv.ContextMenuStrip = cms;
        }

        /// <summary>
        /// Shows the low and high 16-bit words that make up the current 32-bit row's value.
        /// </summary>
        private void ShowSplitValues(DataGridView dgv)
        {
            if (dgv.CurrentRow == null) return; string tag = dgv.CurrentRow.Tag?.ToString();
            if (tag != "INT32" && tag != "FLOAT") { MessageBox.Show("This option is only for 32-bit cells.", "Info"); return; }
            int actualCol = dgv.Columns.Count - 1; string valStr = dgv.CurrentRow.Cells[actualCol].Value?.ToString();
            try
            {
                byte[] b = new byte[4];
                // A value that fails to parse throws, and the catch below drops it silently, so no
                // dialog appears.
                if (tag == "INT32") b = BitConverter.GetBytes(int.Parse(valStr ?? "0")); else b = BitConverter.GetBytes(float.Parse(valStr ?? "0"));
                ushort low = BitConverter.ToUInt16(b, 0); ushort high = BitConverter.ToUInt16(b, 2);
                MessageBox.Show($"[32-bit Value]: {valStr}\n\n[Low]: {low}\n[High]: {high}", "Split Value");
            }
            catch { }
        }

        /// <summary>
        /// Pairs the current row with the next into a 32-bit Int32 or Float view, or with "RESET"
        /// returns both to plain 16-bit words. The last row has no partner, so nothing happens
        /// there.
        /// </summary>
        private void Toggle32BitMode(DataGridView dgv, string mode)
        {
            if (dgv.CurrentRow == null) return;
            int r1 = dgv.CurrentRow.Index;
            if (r1 + 1 >= dgv.Rows.Count) return;
            int actualCol = dgv.Columns.Count - 1;
            if (mode == "RESET")
            {
                // Reset sets both values to "0" instead of restoring the raw words, because the
                // first cell now holds the converted 32-bit text.
                dgv.Rows[r1].Tag = null; dgv.Rows[r1].DefaultCellStyle.BackColor = Color.White; for (int i = 0; i < actualCol; i++) dgv.Rows[r1].Cells[i].Style.BackColor = Color.LightGray; dgv.Rows[r1].Cells[actualCol].Value = "0";
                dgv.Rows[r1 + 1].Tag = null; dgv.Rows[r1 + 1].DefaultCellStyle.BackColor = Color.White; for (int i = 0; i < actualCol; i++) dgv.Rows[r1 + 1].Cells[i].Style.BackColor = Color.LightGray; dgv.Rows[r1 + 1].Cells[actualCol].Value = "0";
                dgv.Rows[r1 + 1].ReadOnly = false;
            }
            else
            {
                // The row's Tag records the mode; DgvNumber_CellValidating and
                // DgvEip_CellContentClick read it to skip this row.
                dgv.Rows[r1].Tag = mode; dgv.Rows[r1].DefaultCellStyle.BackColor = Color.LightCyan; for (int i = 0; i < actualCol; i++) dgv.Rows[r1].Cells[i].Style.BackColor = Color.LightCyan;
                // Conversion must run before the next row is overwritten with "---", since it
                // reads the high word from that row.
                UpdateDisplayedValue32(dgv, r1, actualCol);
                dgv.Rows[r1 + 1].Tag = "LINKED"; dgv.Rows[r1 + 1].Cells[actualCol].Value = "---"; dgv.Rows[r1 + 1].DefaultCellStyle.BackColor = Color.LightGray; for (int i = 0; i < actualCol; i++) dgv.Rows[r1 + 1].Cells[i].Style.BackColor = Color.LightGray;
                dgv.Rows[r1 + 1].ReadOnly = true;
            }
        }

        /// <summary>
        /// Replaces the value at rowIdx with the 32-bit number built from it and the next row,
        /// based on the row's Tag. Parse failures count as 0, and exceptions such as a missing next
        /// row are swallowed.
        /// </summary>
        private void UpdateDisplayedValue32(DataGridView dgv, int rowIdx, int colIdx)
        {
            try
            {
                // Both words must still be raw ushort text; once converted, text like "-1" or
                // "1.000" reads as 0.
                ushort lw = 0, hw = 0; ushort.TryParse(dgv.Rows[rowIdx].Cells[colIdx].Value?.ToString(), out lw); ushort.TryParse(dgv.Rows[rowIdx + 1].Cells[colIdx].Value?.ToString(), out hw);
                byte[] b = new byte[4]; BitConverter.GetBytes(lw).CopyTo(b, 0); BitConverter.GetBytes(hw).CopyTo(b, 2);
                string tag = dgv.Rows[rowIdx].Tag?.ToString();
                // Rows whose Tag is neither INT32 nor FLOAT keep their value unchanged.
                if (tag == "INT32") dgv.Rows[rowIdx].Cells[colIdx].Value = BitConverter.ToInt32(b, 0).ToString(); else if (tag == "FLOAT") dgv.Rows[rowIdx].Cells[colIdx].Value = BitConverter.ToSingle(b, 0).ToString("0.000");
            }
            catch { }
        }
    }
}
