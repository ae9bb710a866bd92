/*
 * Lets scripts read and write panel addresses through the operator panel's data grids, and
 * re-links panel controls to grid rows after the grids change. An address string is parsed into a
 * temporary tag (bit-field, bit, byte or word), the tag is resolved to a grid row, and the value
 * is read or written through the panel's helpers. Calls from other threads are marshalled onto the
 * UI thread first. Bit writes change one coil cell or one bit of a word cell, refresh expanded
 * child rows, and push a snapshot when the virtual bus output grid changed.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading.Channels;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.WebSockets;

namespace Communications_tool {
    public partial class Form1 {
        /// <summary>
        /// Invoke blocks until the UI thread has run the read, so the script thread gets back the
        /// string, and any exception such as an unknown address, as if it had called directly.
        /// </summary>
        private string ReadScriptAddressThreadSafe(string address) {
            if (InvokeRequired) {
                return (string)Invoke(new Func<string>(() => ReadScriptAddress(address)));
            }

            return ReadScriptAddress(address);
        }

        private void WriteScriptAddressThreadSafe(string address, string value) {
            if (InvokeRequired) {
                Invoke(new Action(() => WriteScriptAddress(address, value)));
                return;
            }

            WriteScriptAddress(address, value);
        }

        private string ReadScriptAddress(string address) {
            HmiTag scriptTag = CreateScriptAddressTag(address);
            // Resolving first makes an unknown address throw instead of reading some default
            // value.
            if (ResolveGrid(scriptTag).Item2 == null) throw new InvalidOperationException("Address not found: " + address);
            return ReadHmiValue(scriptTag);
        }

        private void WriteScriptAddress(string address, string value) {
            HmiTag scriptTag = CreateScriptAddressTag(address);
            if (ResolveGrid(scriptTag).Item2 == null) throw new InvalidOperationException("Address not found: " + address);
            string normalizedValue = NormalizeScriptWriteValue(scriptTag, value);
            // Only bit addresses produce a Lamp tag here, so only ON, TRUE or 1 sets the bit and
            // any other text clears it; "2", for example, clears it.
            if (scriptTag.Type == "Button" || scriptTag.Type == "Lamp") {
                string text = normalizedValue.Trim().ToUpper();
                bool targetState = text == "ON" || text == "TRUE" || text == "1";
                SetHmiBit(scriptTag, targetState);
                return;
            }

            WriteHmiWord(scriptTag, normalizedValue);
        }

        /// <summary>
        /// The parsers are tried in this order: bit-field, bit, byte, word. The first one that
        /// accepts the text decides the tag, and text that none accept throws.
        /// </summary>
        private HmiTag CreateScriptAddressTag(string address) {
            string text = (address ?? "").Trim();
            string bitFieldPrefix;
            int bitFieldWordIndex;
            int bitFieldBitIndex;
            if (TryParseBitFieldAddress(text, out bitFieldPrefix, out bitFieldWordIndex, out bitFieldBitIndex)) {
                string normalizedIdKey;
                int normalizedBitIndex;
                int normalizedBitLength;
                string bitFieldError;
                // The word index is rebuilt into a "prefix[index]" key for TryBuildBitFieldParts,
                // which returns the normalized key, start bit and length, or an error message that
                // is thrown as-is.
                if (!TryBuildBitFieldParts(bitFieldPrefix + "[" + bitFieldWordIndex + "]", bitFieldBitIndex, out normalizedIdKey, out normalizedBitIndex, out normalizedBitLength, out bitFieldError)) {
                    throw new InvalidOperationException(bitFieldError);
                }

                return new HmiTag {
                    Type = "Word",
                    IdKey = normalizedIdKey,
                    BitIndex = normalizedBitIndex,
                    BitLength = normalizedBitLength,
                    DataType = "BitField"
                };
            }

            string bitPrefix;
            int bitIndex;
            if (TryParseBitAddress(text, out bitPrefix, out bitIndex)) {
                // Bits are packed 16 per word. Bit index 37 maps to word 2 (37 / 16) and bit 5 (37
                // % 16) under the word prefix derived from the bit prefix.
                string wordPrefix = WordPrefixFromBitPrefix(bitPrefix);
                return new HmiTag {
                    Type = "Lamp",
                    IdKey = wordPrefix + "[" + (bitIndex / 16) + "]",
                    BitIndex = bitIndex % 16,
                    DataType = "UInt16"
                };
            }

            string wordOrBytePrefix;
            int wordOrByteIndex;
            if (TryParseByteAddress(text, out wordOrBytePrefix, out wordOrByteIndex)) {
                // Byte and word tags keep the trimmed address text as their key. The parsed prefix
                // and index are used only to test the form.
                return new HmiTag {
                    Type = "Word",
                    IdKey = text,
                    DataType = "UInt8"
                };
            }

            if (TryParseWordAddress(text, out wordOrBytePrefix, out wordOrByteIndex)) {
                return new HmiTag {
                    Type = "Word",
                    IdKey = text,
                    DataType = "UInt16"
                };
            }

            throw new InvalidOperationException("Unsupported address: " + address);
        }

        private string NormalizeScriptWriteValue(HmiTag tag, string value) {
            // A null value counts as "0". Only the ON/TRUE/OFF/FALSE keywords are translated, and
            // for a bit field ON becomes GetBitFieldMask for the field's length.
            string text = (value ?? "0").Trim().ToUpper();
            if (text == "ON" || text == "TRUE") {
                if (IsBitFieldDataType(tag.DataType)) return GetBitFieldMask(tag.BitLength).ToString();
                if (tag.Type == "Button" || tag.Type == "Lamp") return "ON";
                return "1";
            }

            if (text == "OFF" || text == "FALSE") {
                if (tag.Type == "Button" || tag.Type == "Lamp") return "OFF";
                return "0";
            }

            // Any other text is returned as the caller passed it, not trimmed or uppercased.
            return value ?? "0";
        }

        /// <summary>
        /// Every failure is caught and written to the console, so a failed bit write never throws
        /// back to the script. A missing row returns silently.
        /// </summary>
        private void SetHmiBit(HmiTag tag, bool targetState) {
            try {
                var res = ResolveGrid(tag);
                DataGridViewRow? targetRow = res.Item2;
                if (targetRow == null) return;

                DataGridView targetGrid = res.Item1!;
                int valCol = res.Item4;
                int i = targetRow.Index;

                string currentStr = targetGrid.Rows[i].Cells[valCol].Value?.ToString() ?? "0";
                bool currentState;
                
                // Coil grids hold boolean text ("1" or "true"), while other grids hold a 16-bit
                // number whose tag bit is tested. Unparseable text reads as 0.
                if (tag.GridKey!.Contains("Coil")) {
                    currentState = currentStr == "1" || currentStr?.ToLower() == "true";
                } else {
                    ushort currentNum = 0; ushort.TryParse(currentStr, out currentNum);
                    currentState = (currentNum & (1 << tag.BitIndex)) != 0;
                }

                // When the bit already has the target state, nothing is written and no snapshot is
                // sent.
                if (currentState == targetState) return;

                if (tag.GridKey!.Contains("Coil")) {
                    targetGrid.Rows[i].Cells[valCol].Value = targetState ? "1" : "0";
                } else {
                    // Text that isn't a valid ushort is left unwritten. With value 8, setting bit
                    // 1 gives 10; clearing bit 3 from 10 gives 2.
                    if (ushort.TryParse(currentStr, out ushort numVal)) {
                        if (targetState) numVal |= (ushort)(1 << tag.BitIndex);
                        else numVal &= (ushort)~(1 << tag.BitIndex);
                        targetGrid.Rows[i].Cells[valCol].Value = numVal.ToString();
                        // Child rows expanded under this word are refreshed so they agree with the
                        // new value.
                        UpdateExpandedRowsForWord(targetGrid!, i);
                    }
                }

                // Edits to the virtual bus output grid are sent at once; the call isn't awaited.
                if (targetGrid == dgvVirtualBusOutput) {
                    SendVirtualBusSnapshotNowAsync();
                }
            } catch (Exception ex) { Console.WriteLine("SetHmiBit Error: " + ex.Message); }
        }

        private void ReResolveHmiGrids() {
            // Without a live handle, BeginInvoke and control access would fail, so the re-link is
            // skipped while the form is closing.
            if (IsDisposed || Disposing || pnlHmiCanvas == null || !IsHandleCreated) {
                return;
            }

            Action resolveAction = () => {
                foreach (Control c in pnlHmiCanvas.Controls) {
                    if (c.Tag is HmiTag t && t.Type != "Text" && t.Type != "CodeBlock") {
                        string oldGridKey = t.GridKey ?? "";
                        // GridKey is cleared before resolving and restored if nothing is found, so
                        // a failed lookup changes the tag only when a fallback row is chosen.
                        t.GridKey = null;
                        var resolved = ResolveGrid(t);
                        if (resolved.Item2 == null) {
                            t.GridKey = oldGridKey;
                            string defaultGridKey = GetDefaultHmiGridKey(t);
                            if (!string.IsNullOrEmpty(defaultGridKey) && hmiGridMap.ContainsKey(defaultGridKey)) {
                                DataGridView fallbackGrid = hmiGridMap[defaultGridKey];
                                // When the first column is "exp", the row ID is read from column
                                // 1.
                                int fallbackIdCol = (fallbackGrid.Columns.Count > 0 && fallbackGrid.Columns[0].Name == "exp") ? 1 : 0;
                                // The fallback takes the first real data row, skipping the new-row
                                // placeholder and expanded child rows, and overwrites the tag's
                                // IdKey with that row's ID.
                                DataGridViewRow? fallbackRow = fallbackGrid.Rows.Cast<DataGridViewRow>()
                                    .FirstOrDefault(row => !row.IsNewRow && !IsExpandedChildRow(row));
                                if (fallbackRow != null) {
                                    t.GridKey = defaultGridKey;
                                    t.IdKey = fallbackRow.Cells[fallbackIdCol].Value?.ToString() ?? "";
                                    resolved = ResolveGrid(t);
                                }
                            }
                        }
                        // The condition, true and false target infos are rewritten with the tag's
                        // grid key only when the tag resolved.
                        if (resolved.Item2 != null) {
                            UpdateInfoStringGrid(ref t.CondTargetInfo, t.GridKey);
                            UpdateInfoStringGrid(ref t.TrueTargetInfo, t.GridKey);
                            UpdateInfoStringGrid(ref t.FalseTargetInfo, t.GridKey);
                        }
                    }
                }
                pnlHmiCanvas.Invalidate();
            };

            if (InvokeRequired) {
                try {
                    // BeginInvoke doesn't wait. If the form is disposed between the check and the
                    // call, the exception is swallowed and the re-link is skipped.
                    BeginInvoke(resolveAction);
                } catch (ObjectDisposedException) {
                } catch (InvalidOperationException) {
                }
                return;
            }

            resolveAction();
        }

        /// <summary>
        /// Info strings are '|'-separated, and only the second field is replaced: "A|GridX|5" with
        /// "GridY" becomes "A|GridY|5". A string without '|' is unchanged.
        /// </summary>
        private void UpdateInfoStringGrid(ref string info, string newGrid) {
            if (string.IsNullOrEmpty(info) || string.IsNullOrEmpty(newGrid)) return;
            string[] p = info.Split('|');
            if (p.Length >= 2) { p[1] = newGrid; info = string.Join("|", p); }
        }
    }
}
