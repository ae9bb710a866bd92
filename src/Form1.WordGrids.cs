/*
 * Keeps register tables of 16-bit words in step with HMI tags, and lets the user expand a word
 * into byte rows and bit rows. Each word row holds an unsigned 16-bit value as text in its value
 * column. Clicking the button column of an EIP grid inserts child rows directly below the word,
 * tagged BYTE_0/BYTE_1, and under a byte row its bits tagged BIT_n; these children are always
 * derived from the parent word. HMI writes change the word cell first and then call
 * UpdateExpandedRowsForWord to recompute any visible children. Int32 and Float values span a row
 * and the next word row. Address helpers convert between bit (In[n]), byte (InB[n]) and word
 * (InW[n]) forms at 16 bits per word, 8 per byte and 2 bytes per word.
 */
using NModbus;
using System;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Communications_tool
{
    public partial class Form1 : Form
    {
        private const int EIP_START_INDEX = 32;

        // 反射快取：表格雙緩衝設定
        private static readonly BindingFlags doubleBufferedFlags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty;

        /// <summary>
        /// Flips one bit of the tag's target. For grids whose key contains "Coil", the cell holds a
        /// single 0/1 value and is inverted. Otherwise the word is parsed, bit BitIndex is XORed,
        /// and the expanded rows are refreshed. Any exception is swallowed, so a failed toggle
        /// leaves the grid unchanged.
        /// </summary>
        private void ToggleHmiBit(HmiTag tag)
        {
            try
            {
                var (dgv, row, wIdx, vIdx) = ResolveGrid(tag);
                if (row == null) return;
                DataGridViewRow r = dgv.Rows[row.Index]; string curV = r.Cells[vIdx].Value?.ToString() ?? "0";
                // Both "1" and "true" (any case) count as set, so either becomes "0"; every other
                // value, including an empty cell, becomes "1".
                if (tag.GridKey.Contains("Coil")) { r.Cells[vIdx].Value = (curV == "1" || curV?.ToLower() == "true") ? "0" : "1"; }
                else
                {
                    // A cell that isn't a valid 0..65535 number is left as it is, and no bit is
                    // toggled.
                    if (ushort.TryParse(curV, out ushort val))
                    {
                        // Example: value 5 (0b101) with BitIndex 2 gives 5 ^ 4 = 1.
                        val ^= (ushort)(1 << tag.BitIndex);
                        r.Cells[vIdx].Value = val.ToString();
                        UpdateExpandedRowsForWord(dgv, r.Index);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes a typed value into the word row resolved for the tag. The text is parsed by
        /// DataType, and input that doesn't parse or is out of range is ignored without any
        /// message. After each write, the byte and bit rows under the changed word or words are
        /// recomputed.
        /// </summary>
        private void WriteHmiWord(HmiTag tag, string val)
        {
            if (tag.IsReadOnly) return;
            var (dgv, row, wIdx, vIdx) = ResolveGrid(tag);
            if (row == null) return;
            int rIdx = row.Index;

            if (IsBitFieldDataType(tag.DataType))
            {
                int maxValue = GetBitFieldMask(tag.BitLength);
                // The value must fit the field width. With BitLength 3 the mask is 7, so 0..7 is
                // accepted and 8 is dropped.
                if (int.TryParse(val, out int fieldValue) && fieldValue >= 0 && fieldValue <= maxValue)
                {
                    // If the current cell isn't numeric, curWord stays 0, so the field is written
                    // into an all-zero word.
                    ushort.TryParse(dgv.Rows[rIdx].Cells[vIdx].Value?.ToString(), out ushort curWord);
                    dgv.Rows[rIdx].Cells[vIdx].Value = SetBitFieldValue(curWord, tag.BitIndex, tag.BitLength, fieldValue).ToString();
                    UpdateExpandedRowsForWord(dgv, rIdx);
                }
            }
            else if (tag.DataType == "UInt8")
            {
                if (byte.TryParse(val, out byte b8))
                {
                    ushort.TryParse(dgv.Rows[rIdx].Cells[vIdx].Value?.ToString(), out ushort cur8);
                    // Only a byte address in IdKey selects the half of the word: OutB[5] gives
                    // offset 1, the high byte. A word address falls back to offset 0, the low
                    // byte.
                    int byteOffset = TryGetByteOffsetFromId(tag.IdKey, out int parsedOffset) ? parsedOffset : 0;
                    dgv.Rows[rIdx].Cells[vIdx].Value = SetByteValue(cur8, byteOffset, b8).ToString();
                    UpdateExpandedRowsForWord(dgv, rIdx);
                }
            }
            else if (tag.DataType == "UInt16") { if (ushort.TryParse(val, out ushort u16)) { dgv.Rows[rIdx].Cells[vIdx].Value = u16.ToString(); UpdateExpandedRowsForWord(dgv, rIdx); } }
            else if (tag.DataType == "Int32")
            {
                if (int.TryParse(val, out int i32))
                {
                    // The 32-bit value takes this row and the next word row, skipping any expanded
                    // byte or bit rows between them. If there is no next word row, nothing is
                    // written at all.
                    int nIdx = FindNextWordRowIndex(dgv, rIdx); if (nIdx < 0) return;
                    // The low 16 bits go into this row and the high 16 bits into the next.
                    // Example: 70000 = 0x00011170 gives 4464 here and 1 in the next row.
                    byte[] bytes = BitConverter.GetBytes(i32);
                    dgv.Rows[rIdx].Cells[vIdx].Value = BitConverter.ToUInt16(bytes, 0).ToString();
                    dgv.Rows[nIdx].Cells[vIdx].Value = BitConverter.ToUInt16(bytes, 2).ToString();
                    UpdateExpandedRowsForWord(dgv, rIdx);
                    UpdateExpandedRowsForWord(dgv, nIdx);
                }
            }
            else if (tag.DataType == "Float")
            {
                if (float.TryParse(val, out float f32))
                {
                    // Uses the same word order as Int32 but with IEEE single bits. Example: 1.0f =
                    // 0x3F800000 gives 0 here and 16256 in the next row.
                    int fIdx = FindNextWordRowIndex(dgv, rIdx); if (fIdx < 0) return;
                    byte[] bytes = BitConverter.GetBytes(f32);
                    dgv.Rows[rIdx].Cells[vIdx].Value = BitConverter.ToUInt16(bytes, 0).ToString();
                    dgv.Rows[fIdx].Cells[vIdx].Value = BitConverter.ToUInt16(bytes, 2).ToString();
                    UpdateExpandedRowsForWord(dgv, rIdx);
                    UpdateExpandedRowsForWord(dgv, fIdx);
                }
            }
        }

        /// <summary>
        /// Row roles come only from the Tag text. Word rows carry no BIT_ or BYTE_ tag, and a null
        /// Tag reads as empty.
        /// </summary>
        private static string GetRowTag(DataGridViewRow row) => row?.Tag?.ToString() ?? "";
        private static bool IsBitRow(DataGridViewRow row) => GetRowTag(row).StartsWith("BIT_");
        private static bool IsByteRow(DataGridViewRow row) => GetRowTag(row).StartsWith("BYTE_");
        private static bool IsExpandedChildRow(DataGridViewRow row) => IsByteRow(row) || IsBitRow(row);
        /// <summary>
        /// Marks the rows that hold the second word of a 32-bit pair. The click handler refuses to
        /// expand these rows.
        /// </summary>
        private static bool Is32BitModeRow(DataGridViewRow row) { string tag = GetRowTag(row); return tag == "INT32" || tag == "FLOAT"; }

        /// <summary>
        /// Reads the number after a tag prefix. Example: "BIT_11" with prefix "BIT_" gives 11,
        /// while "BYTE_x" or a missing prefix gives false.
        /// </summary>
        private static bool TryParseRowIndexTag(string tag, string prefix, out int value)
        {
            value = 0;
            if (string.IsNullOrEmpty(tag) || !tag.StartsWith(prefix)) return false;
            return int.TryParse(tag.Substring(prefix.Length), out value);
        }

        /// <summary>
        /// The pattern isn't anchored, so the first word address found anywhere in a label counts.
        /// Example: "OutW[3] (Out[48])" gives OutW and 3. Only the bracketed form D[n] matches for
        /// D.
        /// </summary>
        private static bool TryParseWordAddress(string id, out string prefix, out int wordIndex)
        {
            prefix = "";
            wordIndex = 0;
            var m = Regex.Match(id ?? "", @"(InW|OutW|D)\[(\d+)\]");
            if (!m.Success) return false;
            prefix = m.Groups[1].Value;
            return int.TryParse(m.Groups[2].Value, out wordIndex);
        }

        /// <summary>
        /// Matches the first InB[n] or OutB[n] found anywhere in the text, so byte labels carrying
        /// extra text still parse.
        /// </summary>
        private static bool TryParseByteAddress(string id, out string prefix, out int byteIndex)
        {
            prefix = "";
            byteIndex = 0;
            var m = Regex.Match(id ?? "", @"(InB|OutB)\[(\d+)\]");
            if (!m.Success) return false;
            prefix = m.Groups[1].Value;
            return int.TryParse(m.Groups[2].Value, out byteIndex);
        }

        private static bool IsByteAddress(string id) => TryParseByteAddress(id, out _, out _);

        /// <summary>
        /// D words map to "B". GetByteLabel takes "B" as a sign that the word has no byte address
        /// of its own.
        /// </summary>
        private static string BytePrefixFromWordPrefix(string prefix)
        {
            if (prefix == "InW") return "InB";
            if (prefix == "OutW") return "OutB";
            return "B";
        }

        /// <summary>
        /// Returns empty for anything other than InB/OutB, and callers then keep the id unchanged.
        /// </summary>
        private static string WordPrefixFromBytePrefix(string prefix)
        {
            if (prefix == "InB") return "InW";
            if (prefix == "OutB") return "OutW";
            return "";
        }

        /// <summary>
        /// Two bytes per word, so OutB[7] maps to OutW[3]. Ids that aren't byte addresses come back
        /// as given.
        /// </summary>
        private static string GetWordIdForByteAddress(string byteId)
        {
            if (!TryParseByteAddress(byteId, out string prefix, out int byteIndex)) return byteId;
            string wordPrefix = WordPrefixFromBytePrefix(prefix);
            if (string.IsNullOrEmpty(wordPrefix)) return byteId;
            return $"{wordPrefix}[{byteIndex / 2}]";
        }

        /// <summary>
        /// Offset 0 is the low byte; any other offset is the high byte. Example: 0x1234 gives 52
        /// (0x34) for offset 0 and 18 (0x12) for offset 1.
        /// </summary>
        private static int GetByteValue(ushort wordValue, int byteOffset)
        {
            return byteOffset == 0 ? (wordValue & 0xFF) : ((wordValue >> 8) & 0xFF);
        }

        /// <summary>
        /// The byte is clamped to 0..255 and the other half of the word is kept. Example: word
        /// 0x1234, offset 1, value 0xAB gives 0xAB34.
        /// </summary>
        private static ushort SetByteValue(ushort wordValue, int byteOffset, int byteValue)
        {
            byteValue = Math.Max(0, Math.Min(255, byteValue));
            if (byteOffset == 0)
                return (ushort)((wordValue & 0xFF00) | byteValue);

            return (ushort)((wordValue & 0x00FF) | (byteValue << 8));
        }

        /// <summary>
        /// The parity of the byte index picks the half of the word: even means low, odd means high.
        /// </summary>
        private static bool TryGetByteOffsetFromId(string id, out int byteOffset)
        {
            byteOffset = 0;
            if (!TryParseByteAddress(id, out string prefix, out int byteIndex)) return false;
            byteOffset = byteIndex % 2;
            return true;
        }

        private static bool IsBitFieldDataType(string dataType)
        {
            return string.Equals(dataType, "BitField", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matching ignores case. TryParseMultiTargetEntry uses this test to tell the six-field
        /// entry form from the three-field form.
        /// </summary>
        private static bool IsKnownWordDataType(string dataType)
        {
            return string.Equals(dataType, "UInt16", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dataType, "UInt8", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dataType, "Int32", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dataType, "Float", StringComparison.OrdinalIgnoreCase)
                || IsBitFieldDataType(dataType);
        }

        /// <summary>
        /// Clamps the length to 1..16, so 0 becomes 1 and 20 becomes 16.
        /// </summary>
        private static int NormalizeBitLength(int bitLength)
        {
            return Math.Max(1, Math.Min(16, bitLength));
        }

        /// <summary>
        /// Returns a mask of bitLength ones. Example: length 3 gives 7.
        /// </summary>
        private static int GetBitFieldMask(int bitLength)
        {
            bitLength = NormalizeBitLength(bitLength);
            return bitLength >= 16 ? 0xFFFF : ((1 << bitLength) - 1);
        }

        /// <summary>
        /// The start bit is clamped to 0..15, and the length is cut so the field ends by bit 15.
        /// Example: word 0xB000 with index 12 and length 4 gives 11. Index 14 with length 4 is read
        /// as 2 bits.
        /// </summary>
        private static int GetBitFieldValue(ushort wordValue, int bitIndex, int bitLength)
        {
            bitIndex = Math.Max(0, Math.Min(15, bitIndex));
            bitLength = Math.Min(NormalizeBitLength(bitLength), 16 - bitIndex);
            int mask = GetBitFieldMask(bitLength);
            return (wordValue >> bitIndex) & mask;
        }

        /// <summary>
        /// Clears the field and then ORs in the value cut to the field width, so any excess high
        /// bits of fieldValue are dropped. Example: word 0x00FF, index 4, length 4, value 0xA gives
        /// 0x00AF.
        /// </summary>
        private static ushort SetBitFieldValue(ushort wordValue, int bitIndex, int bitLength, int fieldValue)
        {
            bitIndex = Math.Max(0, Math.Min(15, bitIndex));
            bitLength = Math.Min(NormalizeBitLength(bitLength), 16 - bitIndex);
            int mask = GetBitFieldMask(bitLength);
            int clearMask = mask << bitIndex;
            int setMask = (fieldValue & mask) << bitIndex;
            return (ushort)((wordValue & ~clearMask) | setMask);
        }

        /// <summary>
        /// Accepts only a whole In[n] or Out[n] address with optional surrounding spaces. InW[n]
        /// fails because W isn't a bracket. Digits that overflow int make it return false.
        /// </summary>
        private static bool TryParseBitAddress(string address, out string prefix, out int absoluteBit)
        {
            prefix = "";
            absoluteBit = 0;
            var m = Regex.Match(address ?? "", @"^\s*(In|Out)\[(\d+)\]\s*$");
            if (!m.Success) return false;
            prefix = m.Groups[1].Value;
            return int.TryParse(m.Groups[2].Value, out absoluteBit);
        }

        /// <summary>
        /// Reads the start:length form. Example: "Out[40:4]" gives Out, 40 and 4, with spaces
        /// allowed around the colon.
        /// </summary>
        private static bool TryParseBitFieldAddress(string address, out string prefix, out int absoluteBit, out int bitLength)
        {
            prefix = "";
            absoluteBit = 0;
            bitLength = 0;
            var m = Regex.Match(address ?? "", @"^\s*(In|Out)\[(\d+)\s*:\s*(\d+)\]\s*$");
            if (!m.Success) return false;
            prefix = m.Groups[1].Value;
            return int.TryParse(m.Groups[2].Value, out absoluteBit)
                && int.TryParse(m.Groups[3].Value, out bitLength);
        }

        private static string WordPrefixFromBitPrefix(string prefix)
        {
            if (prefix == "In") return "InW";
            if (prefix == "Out") return "OutW";
            return "";
        }

        private static string BitPrefixFromWordPrefix(string prefix)
        {
            if (prefix == "InW") return "In";
            if (prefix == "OutW") return "Out";
            return "";
        }

        /// <summary>
        /// Checks a start bit address and a length, then returns the word id and the bit within
        /// that word. The length is checked against 1..16 before anything else. On failure it
        /// returns false with a message for the user.
        /// </summary>
        private static bool TryBuildBitFieldParts(
            string startBitAddress,
            int bitLength,
            out string wordId,
            out int bitIndex,
            out int normalizedLength,
            out string error)
        {
            wordId = "";
            bitIndex = 0;
            normalizedLength = bitLength;
            error = "";

            if (bitLength < 1 || bitLength > 16)
            {
                error = "BitField length must be 1 ~ 16.";
                return false;
            }

            if (!TryParseBitAddress(startBitAddress, out string prefix, out int startBit))
            {
                error = "Start Bit format must be In[512] or Out[512].";
                return false;
            }

            string wordPrefix = WordPrefixFromBitPrefix(prefix);
            if (string.IsNullOrEmpty(wordPrefix))
            {
                error = "Start Bit must use In or Out prefix.";
                return false;
            }

            // Example: Out[517] with length 4 gives bit 5 in OutW[32], and 5 + 4 = 9 fits. Out[14]
            // with length 4 would need bits 14..17 and is rejected.
            bitIndex = startBit % 16;
            if (bitIndex + normalizedLength > 16)
            {
                error = "BitField cannot cross a Word boundary.";
                return false;
            }

            wordId = $"{wordPrefix}[{startBit / 16}]";
            return true;
        }

        /// <summary>
        /// Builds the absolute bit from the word index and BitIndex. Example: OutW[3] with BitIndex
        /// 5 gives Out[53]. D words have no bit prefix and fall back to GetBitLabel, which gives
        /// "Bit n".
        /// </summary>
        private string GetBitFieldStartLabel(HmiTag tag)
        {
            if (TryParseWordAddress(tag.IdKey, out string prefix, out int wordIndex))
            {
                string bitPrefix = BitPrefixFromWordPrefix(prefix);
                if (!string.IsNullOrEmpty(bitPrefix))
                    return $"{bitPrefix}[{(wordIndex * 16) + tag.BitIndex}]";
            }

            return GetBitLabel(tag.IdKey, tag.BitIndex);
        }

        /// <summary>
        /// Example: start In[53] with BitLength 4 gives In[53:4]. A start that isn't In/Out, such
        /// as "Bit 5", gives "Bit 5:4".
        /// </summary>
        private string GetBitFieldLabel(HmiTag tag)
        {
            string startLabel = GetBitFieldStartLabel(tag);
            var m = Regex.Match(startLabel, @"^(In|Out)\[(\d+)\]$");
            if (m.Success)
                return $"{m.Groups[1].Value}[{m.Groups[2].Value}:{NormalizeBitLength(tag.BitLength)}]";

            return $"{startLabel}:{NormalizeBitLength(tag.BitLength)}";
        }

        /// <summary>
        /// Returns an empty string for a null tag. BitField tags are checked first, so they get the
        /// start:length label even when the tag is a Button or Lamp.
        /// </summary>
        private string GetHmiAddressText(HmiTag tag)
        {
            if (tag == null) return "";
            if (IsBitFieldDataType(tag.DataType)) return GetBitFieldLabel(tag);
            if (tag.Type == "Button" || tag.Type == "Lamp") return GetBitLabel(tag.IdKey, tag.BitIndex);
            // This pattern takes D followed by digits with no brackets. Without a match, the whole
            // IdKey is shown.
            var match = Regex.Match(tag.IdKey ?? "", @"(InW|OutW|InB|OutB)\[\d+\]|D\d+");
            return match.Success ? match.Value : (tag.IdKey ?? "");
        }

        /// <summary>
        /// The parts must be Type|GridKey|IdKey|BitIndex|DataType, and at least five are needed or
        /// indexing throws. A non-numeric BitIndex becomes 0. A sixth part sets the length only for
        /// BitField tags.
        /// </summary>
        private static HmiTag CreateTargetTagFromParts(string[] p)
        {
            var tag = new HmiTag
            {
                Type = p[0],
                GridKey = p[1],
                IdKey = p[2],
                BitIndex = int.TryParse(p[3], out int b) ? b : 0,
                DataType = p[4]
            };

            if (IsBitFieldDataType(tag.DataType) && p.Length > 5 && int.TryParse(p[5], out int bitLength))
                tag.BitLength = NormalizeBitLength(bitLength);

            return tag;
        }

        /// <summary>
        /// Gives the first five fields of the six-field entry read by TryParseMultiTargetEntry.
        /// Appending "|value" rebuilds a full entry, and the result matches the targetPrefix that
        /// parser returns.
        /// </summary>
        private static string BuildMultiTargetPrefix(HmiTag tag)
        {
            return $"{tag.GridKey}|{tag.IdKey}|{tag.DataType}|{tag.BitIndex}|{NormalizeBitLength(tag.BitLength)}";
        }

        /// <summary>
        /// Reads either form of a target entry. The first is
        /// GridKey|IdKey|DataType|BitIndex|BitLength|Value. The second is GridKey|IdKey|Value,
        /// where DataType is worked out from the id.
        /// </summary>
        private static bool TryParseMultiTargetEntry(string entry, out HmiTag target, out string value, out string targetPrefix)
        {
            target = null;
            value = "";
            targetPrefix = "";

            string[] p = (entry ?? "").Split('|');
            // Example: "G|OutW[2]|UInt16|0|1|123" gives value 123. A bad BitLength becomes 1 and a
            // bad BitIndex becomes 0.
            if (p.Length >= 6 && IsKnownWordDataType(p[2]))
            {
                int bitIndex = int.TryParse(p[3], out int b) ? b : 0;
                int bitLength = int.TryParse(p[4], out int l) ? NormalizeBitLength(l) : 1;
                target = new HmiTag
                {
                    GridKey = p[0],
                    IdKey = p[1],
                    DataType = p[2],
                    BitIndex = bitIndex,
                    BitLength = bitLength
                };
                value = p[5];
                targetPrefix = $"{p[0]}|{p[1]}|{p[2]}|{target.BitIndex}|{target.BitLength}";
                return true;
            }

            // An entry of six or more fields with an unknown type in the third field also lands
            // here, and that third field is then taken as the value. Example: "G|OutB[5]|7" gives
            // UInt8 with value 7.
            if (p.Length >= 3)
            {
                target = new HmiTag
                {
                    GridKey = p[0],
                    IdKey = p[1],
                    DataType = IsByteAddress(p[1]) ? "UInt8" : "UInt16"
                };
                value = p[2];
                targetPrefix = p[0] + "|" + p[1];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the probe's GridKey after ResolveGrid has run, or fallbackGrid when no row is
        /// found.
        /// </summary>
        private string ResolveGridKeyForIdKey(string idKey, string fallbackGrid)
        {
            var probe = new HmiTag { GridKey = fallbackGrid, IdKey = idKey };
            return ResolveGrid(probe).Item2 == null ? fallbackGrid : probe.GridKey;
        }

        /// <summary>
        /// Walks up past byte and bit rows to the owning word row. A word row returns itself, and
        /// -1 means no word row lies above.
        /// </summary>
        private int FindParentWordRowIndex(DataGridView dgv, int rowIndex)
        {
            int idx = rowIndex;
            while (idx >= 0 && IsExpandedChildRow(dgv.Rows[idx])) idx--;
            return idx;
        }

        /// <summary>
        /// Returns the next word row in grid order, skipping the expanded children of the current
        /// word, or -1 at the end. Int32 and Float writes use it to find their high word.
        /// </summary>
        private int FindNextWordRowIndex(DataGridView dgv, int rowIndex)
        {
            int idx = rowIndex + 1;
            while (idx < dgv.Rows.Count && IsExpandedChildRow(dgv.Rows[idx])) idx++;
            return idx >= dgv.Rows.Count ? -1 : idx;
        }

        /// <summary>
        /// With includeByteRows set, every byte and bit row below a word is removed. Without it,
        /// only the run of bit rows under a byte row is removed, stopping at the next byte row.
        /// </summary>
        private void RemoveExpandedChildren(DataGridView dgv, int rowIndex, bool includeByteRows)
        {
            while (rowIndex + 1 < dgv.Rows.Count)
            {
                var candidate = dgv.Rows[rowIndex + 1];
                if (includeByteRows)
                {
                    if (!IsExpandedChildRow(candidate)) break;
                }
                else
                {
                    if (!IsBitRow(candidate)) break;
                }
                dgv.Rows.RemoveAt(rowIndex + 1);
            }
        }

        /// <summary>
        /// DoubleBuffered is a protected property, so it is set through reflection to cut flicker
        /// while rows are inserted and repainted.
        /// </summary>
        private static void SetDoubleBuffered(DataGridView dgv)
        {
            typeof(DataGridView).InvokeMember("DoubleBuffered", doubleBufferedFlags, null, dgv, new object[] { true });
        }

        /// <summary>
        /// Builds a three-column grid (id, addr, val) where only the value column can be edited,
        /// and only when readOnly is false.
        /// </summary>
        private DataGridView CreateModbusGrid(string valHeader, bool readOnly)
        {
            var dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                AllowUserToResizeRows = false,
                AllowUserToResizeColumns = false, // 禁止手動調拉伸
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            SetDoubleBuffered(dgv);

            dgv.Columns.Add("id", "ID");
            dgv.Columns[0].Width = 125;
            dgv.Columns[0].ReadOnly = true; dgv.Columns[0].DefaultCellStyle.BackColor = Color.LightGray;
            dgv.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgv.Columns[0].FillWeight = 40;

            dgv.Columns.Add("addr", "Addr");
            dgv.Columns[1].Width = 50; dgv.Columns[1].ReadOnly = true; // [MB] addr 寬度設為 50

            dgv.Columns.Add("val", valHeader);
            dgv.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgv.Columns[2].ReadOnly = readOnly;
            dgv.Columns[2].FillWeight = 60;
            dgv.Columns[2].DefaultCellStyle.Font = new Font("Arial", 9, FontStyle.Bold);
            dgv.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // Sorting is turned off so that rows stay in their built order.
            foreach (DataGridViewColumn c in dgv.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            return dgv;
        }

        /// <summary>
        /// Builds a grid whose column 0 is the +/- expand button, column 1 the id label and column
        /// 2 the value. The rest of this code relies on this layout when it reads Cells[1] and
        /// Cells[2].
        /// </summary>
        private DataGridView CreateEipGrid(string valHeader, bool readOnly)
        {
            var dgv = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, AllowUserToResizeRows = false, AllowUserToResizeColumns = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing };
            SetDoubleBuffered(dgv);

            var btn = new DataGridViewButtonColumn { Name = "exp", HeaderText = "", Width = 25 };
            btn.DefaultCellStyle.Padding = new Padding(0);
            dgv.Columns.Add(btn);
            dgv.Columns.Add("id", "ID");
            dgv.Columns[1].Width = 145; dgv.Columns[1].ReadOnly = true; dgv.Columns[1].DefaultCellStyle.BackColor = Color.LightGray;
            dgv.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgv.Columns[1].FillWeight = 48;

            dgv.Columns.Add("val", valHeader);
            dgv.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dgv.Columns[2].ReadOnly = readOnly;
            dgv.Columns[2].FillWeight = 52;
            dgv.Columns[2].DefaultCellStyle.Font = new Font("Arial", 9, FontStyle.Bold);
            dgv.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // Sorting is turned off below because child rows must stay directly under their parent
            // word for the parent and child lookups to work.
            dgv.CellContentClick += DgvEip_CellContentClick;
            dgv.CellValueChanged += DgvEip_CellValueChanged;
            foreach (DataGridViewColumn c in dgv.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            return dgv;
        }

        /// <summary>
        /// Converts a parent id and a bit index into an absolute bit label. Example: InB[3] with
        /// bit 2 gives In[26], and OutW[3] with bit 5 gives Out[53]. Bits 0..15 of a word row match
        /// 8·byte + bit of its byte rows. InW[2] with bit 11 and InB[5] with bit 3 both give
        /// In[43].
        /// </summary>
        private string GetBitLabel(string parentId, int bitIndex)
        {
            if (string.IsNullOrEmpty(parentId)) return $"Bit {bitIndex}";
            if (TryParseByteAddress(parentId, out string bytePrefix, out int byteIndex))
            {
                int absoluteBit = byteIndex * 8 + bitIndex;
                if (bytePrefix == "InB") return $"In[{absoluteBit}]";
                if (bytePrefix == "OutB") return $"Out[{absoluteBit}]";
            }
            // Byte ids are tried first because a byte row's label may also hold a word-like
            // address. Unknown ids and D words just give "Bit n".
            if (!TryParseWordAddress(parentId, out string prefix, out int wordIndex)) return $"Bit {bitIndex}";

            int absBit = wordIndex * 16 + bitIndex;
            if (prefix == "InW") return $"In[{absBit}]";
            if (prefix == "OutW") return $"Out[{absBit}]";
            if (prefix == "D") return $"Bit {bitIndex}"; // Modbus 位元顯示 Bit 0~15
            return $"Bit {bitIndex}";
        }

        /// <summary>
        /// Builds a byte row label from the parent word id. Example: "InW[2] (In[32])" with offset
        /// 1 gives "InB[5] (In[40]~)". An id with "(D102)" gives "…(D102.L)" for offset 0 and ".H"
        /// for offset 1.
        /// </summary>
        private string GetByteLabel(string parentId, int byteOffset)
        {
            if (!TryParseWordAddress(parentId, out string prefix, out int wordIndex))
                return $"Byte {byteOffset}";

            string bytePrefix = BytePrefixFromWordPrefix(prefix);
            if (bytePrefix == "B") return $"Byte {byteOffset}";

            int byteIndex = (wordIndex * 2) + byteOffset;
            string bitPrefix = BitPrefixFromWordPrefix(prefix);
            if (!string.IsNullOrEmpty(bitPrefix) && parentId.Contains("(" + bitPrefix + "["))
            {
                int bitStart = byteIndex * 8;
                return $"{bytePrefix}[{byteIndex}] ({bitPrefix}[{bitStart}]~)";
            }

            var m = Regex.Match(parentId ?? "", @"\(D(\d+)\)");
            if (m.Success)
            {
                string part = (byteOffset == 0) ? "L" : "H";
                return $"{bytePrefix}[{byteIndex}] (D{m.Groups[1].Value}.{part})";
            }

            return $"{bytePrefix}[{byteIndex}]";
        }

        /// <summary>
        /// Detaches DgvEip_CellValueChanged during the assignment, so values derived from the word
        /// don't run that handler, then attaches it again.
        /// </summary>
        private void SetGridValueSilently(DataGridView dgv, int rowIndex, int colIndex, object value)
        {
            dgv.CellValueChanged -= DgvEip_CellValueChanged;
            dgv.Rows[rowIndex].Cells[colIndex].Value = value;
            dgv.CellValueChanged += DgvEip_CellValueChanged;
        }

        /// <summary>
        /// Does nothing for a row index out of range or a grid without an id column. Callers make
        /// byte rows bold and bit rows regular.
        /// </summary>
        private void SetHierarchyIdStyle(DataGridView dgv, int rowIndex, bool bold)
        {
            if (rowIndex < 0 || rowIndex >= dgv.Rows.Count) return;
            if (dgv.Columns.Count <= 1) return;
            dgv.Rows[rowIndex].Cells[1].Style.Font = new Font(dgv.Font, bold ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// Recomputes every child row directly below a word from the word's current value. Only the
        /// parsed word is read, so a non-numeric word shows all children as 0.
        /// </summary>
        private void UpdateExpandedRowsForWord(DataGridView dgv, int wordRowIndex)
        {
            if (wordRowIndex < 0 || wordRowIndex >= dgv.Rows.Count) return;

            // The value column is the last column, so this works for any grid that keeps its value
            // there.
            int valueColIndex = dgv.Columns.Count - 1;
            ushort wordValue = 0;
            ushort.TryParse(dgv.Rows[wordRowIndex].Cells[valueColIndex].Value?.ToString(), out wordValue);
            bool ro = dgv.Columns[valueColIndex].ReadOnly;

            for (int i = wordRowIndex + 1; i < dgv.Rows.Count && IsExpandedChildRow(dgv.Rows[i]); i++)
            {
                var r = dgv.Rows[i];
                string tag = GetRowTag(r);
                if (TryParseRowIndexTag(tag, "BYTE_", out int byteOffset))
                {
                    int bv = GetByteValue(wordValue, byteOffset);
                    SetGridValueSilently(dgv, i, valueColIndex, bv.ToString());
                    // Only read-only grids highlight non-zero values in light green; editable
                    // grids stay white so edits stand out.
                    r.Cells[valueColIndex].Style.BackColor = ro ? ((bv != 0) ? Color.LightGreen : Color.White) : Color.White;
                    continue;
                }

                if (TryParseRowIndexTag(tag, "BIT_", out int bitIndex))
                {
                    // BIT_n numbers the bit across the whole 16-bit word. For example, BIT_11
                    // tests 0x0800, bit 3 of the high byte.
                    bool bitValue = (wordValue & (1 << bitIndex)) != 0;
                    SetGridValueSilently(dgv, i, valueColIndex, bitValue ? "1" : "0");
                    r.Cells[valueColIndex].Style.BackColor = ro ? (bitValue ? Color.LightGreen : Color.White) : Color.White;
                }
            }
        }

        /// <summary>
        /// Rebuilds the child labels from the word's current id text. The indent keeps the word,
        /// byte and bit levels apart: two spaces for bytes, four for bits.
        /// </summary>
        private void RefreshExpandedLabelsForWord(DataGridView dgv, int wordRowIndex)
        {
            if (wordRowIndex < 0 || wordRowIndex >= dgv.Rows.Count) return;
            string idText = dgv.Rows[wordRowIndex].Cells[1].Value?.ToString() ?? "";

            for (int i = wordRowIndex + 1; i < dgv.Rows.Count && IsExpandedChildRow(dgv.Rows[i]); i++)
            {
                var r = dgv.Rows[i];
                string tag = GetRowTag(r);

                if (TryParseRowIndexTag(tag, "BYTE_", out int byteOffset))
                {
                    r.Cells[1].Value = "  -> " + GetByteLabel(idText, byteOffset);
                    SetHierarchyIdStyle(dgv, i, true);
                    continue;
                }

                if (TryParseRowIndexTag(tag, "BIT_", out int bitIndex))
                {
                    r.Cells[1].Value = "    -> " + GetBitLabel(idText, bitIndex);
                    SetHierarchyIdStyle(dgv, i, false);
                }
            }
        }

        /// <summary>
        /// Handles clicks on the expand button. A "-" row collapses its children. Otherwise a word
        /// row gains two byte rows and a byte row gains eight bit rows, with values taken from the
        /// parent word.
        /// </summary>
        private void DgvEip_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 0) return;

            var dgv = sender as DataGridView;
            string tag = dgv.Rows[e.RowIndex].Tag?.ToString();

            // Prevent expanding Bit rows
            if (IsBitRow(dgv.Rows[e.RowIndex]))
                return;

            // 32/32F 第二行不顯示 +/- 也不可展開
            if (tag == "INT32" || tag == "FLOAT" || tag == "LINKED") return;

            string curBtn = dgv.Rows[e.RowIndex].Cells[0].Value?.ToString();
            // A word row removes all of its byte and bit rows, while a byte row removes only its
            // own bits so the other byte stays.
            if (curBtn == "-")
            {
                dgv.Rows[e.RowIndex].Cells[0].Value = "+";
                RemoveExpandedChildren(dgv, e.RowIndex, !IsByteRow(dgv.Rows[e.RowIndex]));
                return;
            }

            dgv.Rows[e.RowIndex].Cells[0].Value = "-";
            // A value that isn't a number makes the children show 0.
            ushort wordValue = 0; ushort.TryParse(dgv.Rows[e.RowIndex].Cells[2].Value?.ToString(), out wordValue);
            bool ro = dgv.Columns[2].ReadOnly;

            // Bit labels are built from the byte row's own label. That label contains its InB/OutB
            // address, which GetBitLabel finds.
            string rootId = dgv.Rows[e.RowIndex].Cells[1].Value?.ToString(); // Capture parent address
            if (IsByteRow(dgv.Rows[e.RowIndex]))
            {
                if (!TryParseRowIndexTag(tag, "BYTE_", out int byteOffset)) return;

                int wordRow = FindParentWordRowIndex(dgv, e.RowIndex);
                if (wordRow < 0) return;
                // A byte row holds only 8 bits, so bit values are read from the parent word using
                // bit positions within the whole word.
                ushort.TryParse(dgv.Rows[wordRow].Cells[2].Value?.ToString(), out wordValue);

                int baseByteBit = byteOffset * 8;
                // Each row is inserted at the same position just below the parent, so inserting
                // bit 7 first leaves bits 0..7 in order from top to bottom.
                for (int bit = 7; bit >= 0; bit--)
                {
                    int absoluteBit = baseByteBit + bit;
                    int sharedIdx = e.RowIndex + 1;
                    dgv.Rows.Insert(sharedIdx, 1);
                    dgv.Rows[sharedIdx].Tag = $"BIT_{absoluteBit}"; dgv.Rows[sharedIdx].Cells[0].Value = " "; dgv.Rows[sharedIdx].Cells[0].ReadOnly = true;
                    dgv.Rows[sharedIdx].Cells[1].Value = "    -> " + GetBitLabel(rootId, bit);
                    dgv.Rows[sharedIdx].Cells[1].Style.BackColor = Color.WhiteSmoke;
                    SetHierarchyIdStyle(dgv, sharedIdx, false);
                    // Example: under BYTE_1, bit 3 is absolute bit 11 and is tested with mask
                    // 0x0800.
                    bool bitValue = (wordValue & (1 << absoluteBit)) != 0;
                    dgv.Rows[sharedIdx].Cells[2].Value = bitValue ? "1" : "0";
                    dgv.Rows[sharedIdx].Cells[2].Style.BackColor = ro ? (bitValue ? Color.LightGreen : Color.White) : Color.White; dgv.Rows[sharedIdx].Cells[2].ReadOnly = ro;
                }
                return;
            }

            // Rows are inserted in descending order at one position, so BYTE_0 (low byte) ends up
            // above BYTE_1.
            for (int byteOffset = 1; byteOffset >= 0; byteOffset--)
            {
                int sharedIdx = e.RowIndex + 1;
                dgv.Rows.Insert(sharedIdx, 1);
                // Byte rows get "+" so they can be expanded into bits, while bit rows carry a
                // blank, read-only button cell.
                dgv.Rows[sharedIdx].Tag = $"BYTE_{byteOffset}"; dgv.Rows[sharedIdx].Cells[0].Value = "+"; dgv.Rows[sharedIdx].Cells[0].Style.BackColor = Color.LightGray;
                dgv.Rows[sharedIdx].Cells[1].Value = "  -> " + GetByteLabel(rootId, byteOffset);
                dgv.Rows[sharedIdx].Cells[1].Style.BackColor = Color.WhiteSmoke;
                SetHierarchyIdStyle(dgv, sharedIdx, true);
                int byteValue = GetByteValue(wordValue, byteOffset);
                dgv.Rows[sharedIdx].Cells[2].Value = byteValue.ToString();
                dgv.Rows[sharedIdx].Cells[2].Style.BackColor = ro ? ((byteValue != 0) ? Color.LightGreen : Color.White) : Color.White; dgv.Rows[sharedIdx].Cells[2].ReadOnly = ro;
            }
        }
    }
}
