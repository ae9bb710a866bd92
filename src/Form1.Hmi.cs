/*
 * Runs the operator panel's script editor and its live widget refresh. CreateHmiScriptEditor
 * builds a line-number gutter, rich-text editor, completion list and status label. It wires
 * restartable timers that run HighlightHmiScriptEditor and a background HmiScriptEngine.Parse,
 * whose outcome is parked on the status label's Tag and drawn by UpdateHmiScriptEditorStatus.
 * Completion items mix fixed snippets with addresses gathered from every grid in hmiGridMap. Each
 * refresh tick reads every tagged canvas widget through ReadHmiValue, which uses ResolveGrid and
 * FindRowByIdKey to find the backing row and then decodes a bit, byte, word or two-word value from
 * the row's last column.
 */
using System.Text.RegularExpressions;

namespace Communications_tool
{
    public partial class Form1 : Form
    {
        #region HMI View Features

        /// <summary>
        /// Lines are joined with CRLF. The same text is repeated word for word as the last fixed
        /// snippet in GetHmiScriptCompletionItems, so a change here is not picked up there.
        /// </summary>
        private string GetDefaultHmiScript()
        {
            return "If Out[512] == ON And Out[513] == OFF\r\n" +
                   "    Delay T[0.5];\r\n" +
                   "    In[1000] = ON;\r\n" +
                   "ElseIf Out[512] == ON And Out[523] == OFF\r\n" +
                   "    In[1001] = ON;\r\n" +
                   "    Delay T[0.5];\r\n" +
                   "Else\r\n" +
                   "    Delay T[0.5];\r\n" +
                   "    In[1002] = ON;\r\n" +
                   "EndIf;";
        }

        /// <summary>
        /// Returns the host panel that holds the whole editor and hands out the inner RichTextBox
        /// and status Label for the caller. All editor state lives in locals captured by the
        /// lambdas below, so each call produces an independent editor with its own timers, cache
        /// and version counter.
        /// </summary>
        private Control CreateHmiScriptEditor(string script, out RichTextBox editor, out Label status)
        {
            var scriptHost = new Panel { Height = 500, Dock = DockStyle.Fill };
            var lineNumbers = new Label
            {
                Dock = DockStyle.Left,
                Width = 42,
                TextAlign = ContentAlignment.TopRight,
                Font = new Font("Consolas", 11),
                BackColor = Color.FromArgb(245, 245, 245),
                ForeColor = Color.SteelBlue,
                Padding = new Padding(0, 4, 4, 0)
            };
            var editorLocal = new RichTextBox
            {
                Dock = DockStyle.Fill,
                Text = script ?? string.Empty,
                Font = new Font("Consolas", 11),
                WordWrap = false,
                AcceptsTab = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White
            };
            // The Fill editor is added before the Left gutter so the gutter takes its edge first
            // and the editor gets the remaining width; swapping these adds changes the layout.
            var editorHost = new Panel { Dock = DockStyle.Fill };
            editorHost.Controls.Add(editorLocal);
            editorHost.Controls.Add(lineNumbers);

            var completion = new ListBox
            {
                Dock = DockStyle.Bottom,
                Height = 120,
                Visible = false,
                Font = new Font("Consolas", 10)
            };
            var statusLocal = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 24,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.Gray
            };

            // The same rule applies here: the Fill host comes first so the completion list and
            // status label claim the bottom edge.
            scriptHost.Controls.Add(editorHost);
            scriptHost.Controls.Add(completion);
            scriptHost.Controls.Add(statusLocal);

            // highlighting blocks re-entry while a formatting pass runs. scriptVersion counts
            // edits so a late parse result can tell that the text has changed since it started.
            bool highlighting = false;
            int scriptVersion = 0;
            // Both timers act as one-shot debounces: every edit restarts them and each Tick stops
            // its own timer, so work runs once 180 ms (colouring) or 450 ms (parse) after typing
            // pauses.
            var idleHighlightTimer = new System.Windows.Forms.Timer { Interval = 180 };
            var idleValidationTimer = new System.Windows.Forms.Timer { Interval = 450 };
            // Built on first use and then reused for the life of this editor, so grid rows added
            // later are not offered until a new editor is created.
            List<string> completionCache = null;
            Func<List<string>> getCompletionItems = () => completionCache ?? (completionCache = GetHmiScriptCompletionItems());
            Action runHighlight = null;
            runHighlight = () =>
            {
                // Skipping while highlighting avoids nested passes, and the IsDisposed check
                // covers a tick that lands after the form is closed.
                if (highlighting || editorLocal.IsDisposed) return;
                highlighting = true;
                try
                {
                    HighlightHmiScriptEditor(editorLocal);
                    UpdateHmiScriptEditorStatus(editorLocal, lineNumbers, statusLocal);
                }
                finally
                {
                    highlighting = false;
                }
            };
            Action scheduleEditorWork = () =>
            {
                // Stop followed by Start resets the countdown, so a burst of keystrokes delays the
                // work instead of triggering it on every key.
                idleHighlightTimer.Stop();
                idleHighlightTimer.Start();
                idleValidationTimer.Stop();
                idleValidationTimer.Start();
            };
            idleHighlightTimer.Tick += (s, e) =>
            {
                idleHighlightTimer.Stop();
                runHighlight();
            };
            idleValidationTimer.Tick += async (s, e) =>
            {
                idleValidationTimer.Stop();
                // The version and text are captured before the await so that the parse checks
                // exactly this snapshot.
                int version = scriptVersion;
                string code = editorLocal.Text;
                SetHmiScriptEditorDiagnostic(statusLocal, "Checking...", Color.Gray);
                UpdateHmiScriptEditorStatus(editorLocal, lineNumbers, statusLocal);
                HmiScriptEngine.ScriptParseException parseError = null;
                Exception unexpectedError = null;
                try
                {
                    // Parsing runs on the thread pool to keep typing responsive. The await resumes
                    // on the UI thread, so the label updates below touch controls on their own
                    // thread.
                    await System.Threading.Tasks.Task.Run(() => HmiScriptEngine.Parse(code));
                }
                catch (HmiScriptEngine.ScriptParseException ex)
                {
                    parseError = ex;
                }
                catch (Exception ex)
                {
                    unexpectedError = ex;
                }
                // If any edit bumped scriptVersion during the parse, the result is dropped
                // silently; that edit already restarted the validation timer, which will report on
                // the newer text.
                if (editorLocal.IsDisposed || version != scriptVersion) return;
                if (parseError == null && unexpectedError == null)
                    SetHmiScriptEditorDiagnostic(statusLocal, "Script OK", Color.Gray);
                else if (parseError != null)
                {
                    int line = Math.Max(1, parseError.LineNumber);
                    SetHmiScriptEditorDiagnostic(statusLocal, $"Error L{line}: {parseError.Message}", Color.Firebrick);
                }
                else
                    SetHmiScriptEditorDiagnostic(statusLocal, "Error: " + unexpectedError.Message, Color.Firebrick);
                UpdateHmiScriptEditorStatus(editorLocal, lineNumbers, statusLocal);
            };
            // The timers are not child controls, so they are disposed here together with the host.
            scriptHost.Disposed += (s, e) =>
            {
                idleHighlightTimer.Dispose();
                idleValidationTimer.Dispose();
            };
            editorLocal.TextChanged += (s, e) =>
            {
                // Any TextChanged raised by the formatting pass itself is ignored, so colouring
                // never counts as an edit or restarts the timers.
                if (highlighting) return;
                scriptVersion++;
                scheduleEditorWork();
                int start, length;
                string token = GetCurrentScriptToken(editorLocal, out start, out length);
                // The popup opens automatically only once the word before the caret has two or
                // more characters; a single character or a space hides it.
                if (token.Length >= 2)
                    ShowHmiScriptCompletion(editorLocal, completion, token, getCompletionItems());
                else
                    completion.Visible = false;
            };
            editorLocal.SelectionChanged += (s, e) => UpdateHmiScriptEditorStatus(editorLocal, lineNumbers, statusLocal);
            editorLocal.VScroll += (s, e) => UpdateHmiScriptEditorStatus(editorLocal, lineNumbers, statusLocal);
            editorLocal.KeyDown += (s, e) =>
            {
                // Each branch suppresses the key so the editor does not also receive Enter, Tab,
                // Escape or an arrow while the popup consumes it.
                if (completion.Visible && (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Tab))
                {
                    InsertHmiScriptCompletion(editorLocal, completion);
                    e.SuppressKeyPress = true;
                    return;
                }
                if (completion.Visible && e.KeyCode == Keys.Escape)
                {
                    completion.Visible = false;
                    e.SuppressKeyPress = true;
                    return;
                }
                if (completion.Visible && (e.KeyCode == Keys.Down || e.KeyCode == Keys.Up))
                {
                    int next = e.KeyCode == Keys.Down ? 1 : -1;
                    // Clamps the move to the list bounds: with item 0 selected, Up gives max(0,
                    // -1) = 0, and Down on the last item stays on it.
                    int target = Math.Max(0, Math.Min(completion.Items.Count - 1, completion.SelectedIndex + next));
                    completion.SelectedIndex = target;
                    e.SuppressKeyPress = true;
                    return;
                }
                // Ctrl+Space opens the list even for an empty or one-character token; an empty
                // token matches everything, so the first 80 items appear.
                if (e.Control && e.KeyCode == Keys.Space)
                {
                    int start, length;
                    string token = GetCurrentScriptToken(editorLocal, out start, out length);
                    ShowHmiScriptCompletion(editorLocal, completion, token, getCompletionItems());
                    e.SuppressKeyPress = true;
                    return;
                }
                // With no popup showing, Tab inserts four spaces in place of a tab character.
                if (e.KeyCode == Keys.Tab)
                {
                    editorLocal.SelectedText = "    ";
                    e.SuppressKeyPress = true;
                }
            };
            completion.DoubleClick += (s, e) => InsertHmiScriptCompletion(editorLocal, completion);

            // Initial state: the diagnostic says "Checking...", the text is coloured at once, and
            // the first parse is queued without waiting for an edit.
            SetHmiScriptEditorDiagnostic(statusLocal, "Checking...", Color.Gray);
            runHighlight();
            idleValidationTimer.Start();
            editor = editorLocal;
            status = statusLocal;
            return scriptHost;
        }

        /// <summary>
        /// Recolours the whole text and then puts the caret and selection back where they were.
        /// </summary>
        private void HighlightHmiScriptEditor(RichTextBox editor)
        {
            int selectionStart = editor.SelectionStart;
            int selectionLength = editor.SelectionLength;
            var baseFont = editor.Font;
            // The bold font is made once per editor and kept in its Tag until the editor is
            // disposed, so repeated passes do not pile up font handles.
            if (!(editor.Tag is Font keywordFont))
            {
                editor.Tag = keywordFont = new Font(editor.Font, FontStyle.Bold);
                editor.Disposed += (s, e) => keywordFont.Dispose();
            }
            // WM_SETREDRAW with 0 stops painting while the many Select calls below run, so the
            // user does not see the selection jump; the finally block switches it back on and
            // invalidates even if a pattern throws.
            SendMessage(editor.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            editor.SuspendLayout();
            try
            {
                // The text is reset to black and the base font first so no colour from an earlier
                // pass survives where a token no longer matches.
                editor.SelectAll();
                editor.SelectionColor = Color.Black;
                editor.SelectionFont = baseFont;

                // Order matters because later passes overwrite earlier ones. The look-behind skips
                // digits that follow a letter, digit, underscore or "]", so the 2 in "L2" stays
                // black. Digits inside "Out[512]" do match here but are recoloured by the address
                // pass, and comments run last so numbers and keywords after "#" end up gray.
                ApplyScriptHighlight(editor, @"(?<![\w\]])\d+(?:\.\d+)?", Color.DarkOrange, baseFont);
                ApplyScriptHighlight(editor, @"\b(ON|OFF|TRUE|FALSE)\b", Color.DarkMagenta, keywordFont);
                ApplyScriptHighlight(editor, @"\b(And|Or|Not)\b", Color.Purple, keywordFont);
                ApplyScriptHighlight(editor, @"\b(If|ElseIf|Else|EndIf|Delay|Wait|Pulse)\b", Color.Blue, keywordFont);
                ApplyScriptHighlight(editor, @"\b(?:In|Out|InB|OutB|InW|OutW)\[\d+(?::\d+)?\]", Color.DarkBlue, baseFont);
                ApplyScriptHighlight(editor, @"#.*$", Color.Gray, baseFont, RegexOptions.Multiline);

                // The old selection is clamped to the current length: a caret at 50 in a
                // 40-character text becomes Select(40, 0).
                editor.Select(Math.Min(selectionStart, editor.TextLength), Math.Min(selectionLength, Math.Max(0, editor.TextLength - selectionStart)));
                // With an empty selection this sets the style that new typing uses, so freshly
                // typed characters start black in the base font until the next pass.
                editor.SelectionColor = Color.Black;
                editor.SelectionFont = baseFont;
            }
            finally
            {
                editor.ResumeLayout();
                SendMessage(editor.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                editor.Invalidate();
            }
        }

        /// <summary>
        /// Matching is always case-insensitive, so "endif" and "out[3]" are coloured like "EndIf"
        /// and "Out[3]".
        /// </summary>
        private void ApplyScriptHighlight(RichTextBox editor, string pattern, Color color, Font font, RegexOptions extraOptions = RegexOptions.None)
        {
            foreach (Match match in Regex.Matches(editor.Text, pattern, RegexOptions.IgnoreCase | extraOptions))
            {
                editor.Select(match.Index, match.Length);
                editor.SelectionColor = color;
                editor.SelectionFont = font;
            }
        }

        /// <summary>
        /// Only stores the message and colour; nothing is shown until UpdateHmiScriptEditorStatus
        /// runs, which lets several updates share one redraw.
        /// </summary>
        private void SetHmiScriptEditorDiagnostic(Label status, string text, Color color)
        {
            status.Tag = Tuple.Create(text, color);
        }

        private void UpdateHmiScriptEditorStatus(RichTextBox editor, Label lineNumbers, Label status)
        {
            int lineCount = Math.Max(1, editor.Lines.Length);
            // The gutter is rebuilt from the first visible line to lineCount, so its numbers stay
            // beside their lines when the editor scrolls; an empty editor still shows "1".
            int firstVisibleLine = editor.GetLineFromCharIndex(editor.GetCharIndexFromPosition(Point.Empty));
            lineNumbers.Text = string.Join(Environment.NewLine, Enumerable.Range(firstVisibleLine + 1, Math.Max(1, lineCount - firstVisibleLine)));
            int line = editor.GetLineFromCharIndex(editor.SelectionStart) + 1;
            var diagnostic = status.Tag as Tuple<string, Color>;
            // A label with no stored diagnostic reads as a gray "Checking...".
            string diagnosticText = diagnostic?.Item1 ?? "Checking...";
            Color diagnosticColor = diagnostic == null ? Color.Gray : diagnostic.Item2;
            status.Text = $"Line {line} / {lineCount}    {diagnosticText}";
            status.ForeColor = diagnosticColor;
        }

        /// <summary>
        /// Walks left from the caret over letters, digits, "[", "]", ":" and "_" and returns that
        /// run with its start and length. For "If Out[51" with the caret at the end the result is
        /// "Out[51" starting at 3; for "T[0.5" it is just "5", because "." stops the walk.
        /// </summary>
        private string GetCurrentScriptToken(RichTextBox editor, out int start, out int length)
        {
            int selectionStart = editor.SelectionStart;
            string text = editor.Text;
            start = selectionStart;
            while (start > 0)
            {
                char c = text[start - 1];
                if (!char.IsLetterOrDigit(c) && c != '[' && c != ']' && c != ':' && c != '_') break;
                start--;
            }
            length = selectionStart - start;
            return length <= 0 ? "" : text.Substring(start, length);
        }

        private void ShowHmiScriptCompletion(RichTextBox editor, ListBox completion, string token, IEnumerable<string> sourceItems = null)
        {
            string value = token ?? string.Empty;
            // An item is kept when the token appears anywhere in it, ignoring case, so "512"
            // offers both "Out[512]" and "Pulse In[512], T[1.1];". At most 80 items are kept.
            var items = (sourceItems ?? GetHmiScriptCompletionItems()).Where(x => string.IsNullOrEmpty(value) || x.StartsWith(value, StringComparison.OrdinalIgnoreCase) || x.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0).Take(80).ToArray();
            completion.Items.Clear();
            completion.Items.AddRange(items);
            completion.Visible = items.Length > 0;
            // The first item is preselected so Enter or Tab inserts it at once.
            if (completion.Visible) completion.SelectedIndex = 0;
        }

        private void InsertHmiScriptCompletion(RichTextBox editor, ListBox completion)
        {
            if (!completion.Visible || completion.SelectedItem == null) return;
            string item = completion.SelectedItem.ToString();
            int start, length;
            // The token is measured again so the replacement covers exactly the text typed before
            // the caret.
            GetCurrentScriptToken(editor, out start, out length);
            editor.Select(start, length);
            editor.SelectedText = item;
            // Setting SelectedText above raises TextChanged, which may reopen the popup for the
            // inserted word; hiding it afterwards keeps the list closed after an insert.
            completion.Visible = false;
            editor.Focus();
        }

        /// <summary>
        /// The set ignores case, so fixed snippets and grid addresses that differ only in case
        /// collapse to one entry.
        /// </summary>
        private List<string> GetHmiScriptCompletionItems()
        {
            var items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            items.Add("If ");
            items.Add("ElseIf ");
            items.Add("Else");
            items.Add("EndIf;");
            items.Add("Delay T[0.5];");
            items.Add("Wait Out[546] == ON, T[1.5];");
            items.Add("Pulse In[512], T[1.1];");
            items.Add("And");
            items.Add("Or");
            items.Add("Not");
            items.Add("ON");
            items.Add("OFF");
            items.Add("==");
            items.Add("!=");
            items.Add(">=");
            items.Add("<=");
            items.Add("If Out[512] == ON And Out[513] == OFF\r\n    Delay T[0.5];\r\n    In[1000] = ON;\r\nElseIf Out[512] == ON And Out[523] == OFF\r\n    In[1001] = ON;\r\n    Delay T[0.5];\r\nElse\r\n    Delay T[0.5];\r\n    In[1002] = ON;\r\nEndIf;");

            foreach (var entry in hmiGridMap)
            {
                var dgv = entry.Value;
                // Grids whose first column is named "exp" keep the address in column 1; the same
                // rule is used in ResolveGrid.
                int idCol = dgv.Columns.Count > 0 && dgv.Columns[0].Name == "exp" ? 1 : 0;
                foreach (DataGridViewRow row in dgv.Rows)
                {
                    // The new-row placeholder and rows that IsExpandedChildRow accepts are skipped
                    // so each address comes from its top-level row.
                    if (row.IsNewRow || IsExpandedChildRow(row)) continue;
                    string raw = row.Cells[idCol].Value?.ToString() ?? "";
                    string address = CleanScriptAddress(raw);
                    if (string.IsNullOrEmpty(address)) continue;
                    items.Add(address);
                    string prefix;
                    int index;
                    // Word addresses also offer 16 bit labels (0 to 15) and the two byte labels
                    // from GetByteLabel, cut down to their address part.
                    if (TryParseWordAddress(address, out prefix, out index) && (prefix == "InW" || prefix == "OutW"))
                    {
                        for (int bit = 0; bit < 16; bit++) items.Add(GetBitLabel(address, bit));
                        items.Add(CleanScriptAddress(GetByteLabel(address, 0)));
                        items.Add(CleanScriptAddress(GetByteLabel(address, 1)));
                    }
                }
            }
            // Blank entries are dropped and the rest sorted, so snippets and addresses come out in
            // one sorted list.
            return items.Where(x => !string.IsNullOrWhiteSpace(x)).OrderBy(x => x).ToList();
        }

        private string CleanScriptAddress(string text)
        {
            // Returns the first address found in the text, with an optional ":n" suffix, and
            // returns "" when there is none. "OutW[10] Speed" gives "OutW[10]", and the regex
            // backtracks so "InW[5]" is not cut short at "In".
            Match m = Regex.Match(text ?? "", @"(In|Out|InB|OutB|InW|OutW)\[\d+(?::\d+)?\]");
            return m.Success ? m.Value : "";
        }

        /// <summary>
        /// For each canvas control whose Tag is an HmiTag, the grid value is read first and the
        /// appearance refreshed; then the widget type decides how that value is shown.
        /// </summary>
        private void HmiUpdateTimer_Tick(object sender, EventArgs e)
        {
            foreach (Control ctrl in pnlHmiCanvas.Controls)
            {
                if (ctrl.Tag is HmiTag tag)
                {
                    string valStr = ReadHmiValue(tag);

                    // --- UPDATE FILTER/APPEARANCE PER TICK ---
                    UpdateWidgetAppearance(ctrl, tag);

                    if (tag.Type == "Word")
                    {
                        var tb = ctrl.Controls.OfType<TextBox>().FirstOrDefault();
                        if (tb != null && !tb.Focused) // Jangan timpa kalau user lagi ngetik!
                        {
                            string displayValue = valStr;
                            // Hex is applied only when the value parses as an unsigned 16-bit
                            // number, so negative Int32 or Float strings stay decimal. 255 prints
                            // as "0xFF" for UInt8 or a bit field of 8 bits or fewer, and as
                            // "0x00FF" otherwise.
                            if (tag.DisplayFormat == "Hex" && ushort.TryParse(valStr, out ushort hexValue))
                            {
                                if (tag.DataType == "UInt8" ||
                                    (IsBitFieldDataType(tag.DataType) && NormalizeBitLength(tag.BitLength) <= 8))
                                    displayValue = $"0x{hexValue:X2}";
                                else
                                    displayValue = $"0x{hexValue:X4}";
                            }
                            tb.Text = displayValue;
                        }
                    }
                    else if (tag.Type == "Lamp")
                    {
                        // Only "1" or "true" in any case light the lamp; any other text, including
                        // null, shows gray.
                        bool isHigh = (valStr == "1" || valStr?.ToLower() == "true");
                        ctrl.BackColor = isHigh ? Color.LimeGreen : Color.DarkGray;
                    }
                    else if (tag.Type == "Button")
                    {
                        // In edit mode the button colour is left alone and is not overwritten by
                        // the live value.
                        if (!chkEditMode.Checked)
                        {
                            bool isHigh = (valStr == "1" || valStr?.ToLower() == "true");
                            ctrl.BackColor = isHigh ? Color.LightGreen : Color.LightGray;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the non-child row whose id matches idKey, an exact id before a looser match, or
        /// null for an empty key or no match.
        /// </summary>
        private DataGridViewRow FindRowByIdKey(DataGridView dgv, string idKey, int idCol)
        {
            if (string.IsNullOrEmpty(idKey)) return null;

            // The "↪" marker is removed from both the key and each cell so display decoration
            // never blocks a match.
            string key = idKey.Trim().Replace("↪", "").Trim();
            // A key that starts with an address followed by a space is reduced to that address:
            // "InW[10] Speed" becomes "InW[10]". Range forms such as "In[3:2]" do not match and
            // are left as they are.
            Match m = Regex.Match(key, @"^(InW|OutW|InB|OutB|In|Out)\[\d+\](?=\s|$)");
            if (m.Success) key = m.Value;

            DataGridViewRow looseMatch = null;
            foreach (DataGridViewRow row in dgv.Rows)
            {
                if (row.IsNewRow || IsExpandedChildRow(row)) continue;
                string cellId = (row.Cells[idCol].Value?.ToString() ?? "").Replace("↪", "").Trim();
                if (cellId == key) return row;
                int space = cellId.IndexOf(' ');
                // An exact id wins wherever it stands. Otherwise the first row in grid order whose
                // cell starts with the key as its first word, or holds the key as a whole token
                // bounded by non-word characters, is taken, so "Speed (OutW[4])" matches "OutW[4]".
                if (looseMatch == null && space > 0 && cellId.Substring(0, space) == key) looseMatch = row;
                if (looseMatch == null && Regex.IsMatch(cellId, @"(^|\W)" + Regex.Escape(key) + @"(\W|$)")) looseMatch = row;
            }
            return looseMatch;
        }

        /// <summary>
        /// Returns the grid, row, id column and value column for a tag, or (null, null, 0, 0) when
        /// nothing fits. The value is always read from the last column of the chosen grid.
        /// </summary>
        private (DataGridView dgv, DataGridViewRow row, int idCol, int valCol) ResolveGrid(HmiTag tag)
        {
            if (tag == null || hmiGridMap == null || string.IsNullOrEmpty(tag.IdKey)) return (null, null, 0, 0);

            // ByteSlice addresses InB/OutB live on their parent InW/OutW rows.
            string wordIdKey = GetWordIdForByteAddress(tag.IdKey);

            // While the Virtual Bus is connected, a tag saved against an "[EIP]" grid is looked up
            // in the matching "[Virtual Bus]" grid; the tag's stored key is not changed by this
            // swap.
            string intendedGridKey = tag.GridKey ?? string.Empty;
            if (isVirtualBusConnected && intendedGridKey.Contains("[EIP]"))
                intendedGridKey = intendedGridKey.Replace("[EIP]", "[Virtual Bus]");

            // The tag's own grid is tried first and returned as soon as it holds the row, before
            // any other grid is scanned.
            if (!string.IsNullOrEmpty(intendedGridKey) && hmiGridMap.ContainsKey(intendedGridKey))
            {
                var intendedDgv = hmiGridMap[intendedGridKey];
                int intendedIdCol = 0;
                if (intendedDgv.Columns.Count > 0 && intendedDgv.Columns[0].Name == "exp") intendedIdCol = 1;
                int intendedValCol = intendedDgv.Columns.Count - 1;
                var intendedRow = FindRowByIdKey(intendedDgv, wordIdKey, intendedIdCol);
                if (intendedRow != null) return (intendedDgv, intendedRow, intendedIdCol, intendedValCol);
            }

            // The address family before "[" is used to judge which grids logically fit: "OutW[3]"
            // gives "OutW".
            string baseWord = wordIdKey.Contains("[") ? wordIdKey.Substring(0, wordIdKey.IndexOf('[')) : wordIdKey;
            (DataGridView dgv, DataGridViewRow row, int idCol, int valCol, string key, bool fitsAddressFamily, bool onConnectedSource)? bestRecord = null;

            foreach (var entry in hmiGridMap)
            {
                var dgv = entry.Value;
                int idCol = dgv.Columns.Count > 0 && dgv.Columns[0].Name == "exp" ? 1 : 0;
                int valCol = dgv.Columns.Count - 1;

                var row = FindRowByIdKey(dgv, wordIdKey, idCol);
                if (row != null)
                {
                    // True when the grid name names this family directly or through one of the
                    // listed pairings, for example an "In" address in a grid whose name contains
                    // "(InW)" or "Write Coils".
                    bool fitsAddressFamily = entry.Key.Contains("(" + baseWord + ")") ||
                                          ((baseWord == "In" && entry.Key.Contains("(InW)")) ||
                                           (baseWord == "Out" && entry.Key.Contains("(OutW)")) ||
                                           (baseWord == "In" && entry.Key.Contains("Write Coils")) ||
                                           (baseWord == "Out" && entry.Key.Contains("Read Coils")) ||
                                           (baseWord == "InW" && entry.Key.Contains("[MC] Write")) ||
                                           (baseWord == "OutW" && entry.Key.Contains("[MC] Read")) ||
                                           (baseWord.StartsWith("D") && entry.Key.Contains("[MC]")));

                    // True when the grid belongs to a source that is currently connected.
                    bool onConnectedSource = (isEipConnected && entry.Key.Contains("[EIP]")) ||
                                          (isVirtualBusConnected && entry.Key.Contains("[Virtual Bus]")) ||
                                          (isModbusConnected && entry.Key.Contains("[Modbus]")) ||
                                          (isMcConnected && entry.Key.Contains("[MC]"));

                    if (fitsAddressFamily && onConnectedSource)
                    {
                        // Preferred instance on the active source: adopt as the canonical grid
                        // (also keeps reading from it if the source later disconnects).
                        tag.GridKey = entry.Key;
                        return (dgv, row, idCol, valCol);
                    }

                    // Score kandidat — preferensi grid yang terhubung, lalu yang cocok secara logis.
                    if (!bestRecord.HasValue ||
                        (!bestRecord.Value.onConnectedSource && onConnectedSource) ||
                        (bestRecord.Value.onConnectedSource == onConnectedSource && !bestRecord.Value.fitsAddressFamily && fitsAddressFamily))
                    {
                        // Connected grids rank above unconnected ones, then logical fits above the
                        // rest; on a tie the grid met first in hmiGridMap keeps its place.
                        bestRecord = (dgv, row, idCol, valCol, entry.Key, fitsAddressFamily, onConnectedSource);
                    }
                }
            }

            if (bestRecord.HasValue)
            {
                // No preferred match — record the best candidate grid as a fallback.
                tag.GridKey = bestRecord.Value.key;
                return (bestRecord.Value.dgv, bestRecord.Value.row, bestRecord.Value.idCol, bestRecord.Value.valCol);
            }
            // Reached only when no grid in the map holds the row.
            return (null, null, 0, 0);
        }
        /// <summary>
        /// Returns the value as text for the widget, and "0" when no grid row is found.
        /// </summary>
        private string ReadHmiValue(HmiTag tag)
        {
            var (dgv, row, _, valCol) = ResolveGrid(tag);
            if (row == null) return "0";

            string rawVal = dgv.Rows[row.Index].Cells[valCol].Value?.ToString() ?? "0";

            if (tag.Type == "Button" || tag.Type == "Lamp")
            {
                // A grid key containing "Coil" holds single-bit values, so the cell is passed
                // through unchanged; any other grid is treated as holding whole words.
                if (tag.GridKey.Contains("Coil"))
                {
                    // Coil returns 0 or 1 exactly
                    return rawVal;
                }
                else
                {
                    // Word bit (like InW[10] Bit 0): we read the decimal word, extract the specific bit
                    if (ushort.TryParse(rawVal, out ushort wordVal))
                    {
                        // Tests one bit of the word: for 5 (binary 101) and BitIndex 2, 5 & 4 = 4,
                        // so the result is "1". A cell that does not parse as a 16-bit unsigned
                        // value reads as "0".
                        bool bitReceived = (wordVal & (1 << tag.BitIndex)) != 0;
                        return bitReceived ? "1" : "0";
                    }
                    return "0";
                }
            }
            else if (tag.Type == "Word")
            {
                if (IsBitFieldDataType(tag.DataType))
                {
                    ushort wordVal;
                    // A failed parse leaves wordVal at 0, so empty or non-numeric cells decode as
                    // 0.
                    ushort.TryParse(rawVal, out wordVal);
                    return GetBitFieldValue(wordVal, tag.BitIndex, tag.BitLength).ToString();
                }
                else if (tag.DataType == "UInt8")
                {
                    ushort wordVal;
                    ushort.TryParse(rawVal, out wordVal);
                    // The byte offset comes from the tag's address; if none can be read, offset 0
                    // is used.
                    if (!TryGetByteOffsetFromId(tag.IdKey, out int byteOffset)) byteOffset = 0;
                    return GetByteValue(wordVal, byteOffset).ToString();
                }
                else if (tag.DataType == "UInt16")
                {
                    // Just read the word's value directly (Hex or Dec formatted by UI).
                    return rawVal;
                }
                else
                {
                    // Look in the next row (the high word) for Int32 or Float
                    int nextRowIdx = FindNextWordRowIndex(dgv, row.Index);
                    // With no next word row, the single word's raw text is returned undecoded.
                    if (nextRowIdx < 0) return rawVal;
                    string highVal = dgv.Rows[nextRowIdx].Cells[valCol].Value?.ToString() ?? "0";

                    // Combine rawVal and highVal to formats Int32 or Float
                    ushort.TryParse(rawVal, out ushort lowWord);
                    ushort.TryParse(highVal, out ushort highWord);
                    // The row's own word fills bytes 0 to 1 and the next row's word fills bytes 2
                    // to 3, making it the low half. For example, low 1 and high 1 give Int32
                    // 65537, and low 0 with high 0x3F80 give Float 1.000 on a little-endian
                    // machine.
                    byte[] bytes = new byte[4];
                    BitConverter.GetBytes(lowWord).CopyTo(bytes, 0);
                    BitConverter.GetBytes(highWord).CopyTo(bytes, 2);

                    if (tag.DataType == "Int32")
                    {
                        return BitConverter.ToInt32(bytes, 0).ToString();
                    }
                    else if (tag.DataType == "Float")
                    {
                        // Floats are always shown with three decimals.
                        return BitConverter.ToSingle(bytes, 0).ToString("0.000");
                    }
                }
            }

            // Types that match no branch above, such as an unknown two-word type, return the raw
            // cell text.
            return rawVal;
        }

        #endregion
    }
}
