/*
 * Manages a multi-page HMI canvas: page buttons, a saved layout string for each page, file save
 * and load, mouse-driven editing, and run-mode actions that read and write grid rows. Each page's
 * layout is kept as a string in hmiPageStates, keyed by page index. Adding, switching, deleting or
 * saving pages first writes the live canvas back with GetCanvasStateStr before anything else
 * changes. In edit mode the mouse handlers select, drag and resize widgets and push an undo
 * snapshot on release; in run mode they drive bits, word writes and code blocks. A running code
 * block polls its condition every 200 ms and fires ExecuteAction, which ends in SetHmiBit or
 * WriteHmiWord.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Communications_tool
{
    public partial class Form1
    {
        private void AddPlusButton()
        {
            // The plus button stays in pnlPageNav across page loads and deletes; only page buttons
            // are removed and disposed there.
            _plusButton = new Button
            {
                Text = "+",
                Width = 28,
                Height = 24,
                Margin = new Padding(2, 1, 4, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.LightGreen,
                ForeColor = Color.Black,
                Font = new Font("Arial", 9, FontStyle.Bold)
            };
            _plusButton.FlatAppearance.BorderSize = 1;
            _plusButton.Click += (s, e) =>
            {
                // Saves the live canvas into the outgoing page's slot first, because SelectHmiPage
                // below loads a different page over the canvas.
                hmiPageStates[currentHmiPageIndex] = GetCanvasStateStr();
                // New pages are named from the count, so with two pages the new one is called
                // "3p", even if that name is already in use after a rename.
                string pageName = $"{hmiPages.Count + 1}p";
                // The empty state is stored under the current count before the button is added;
                // SelectHmiPage(hmiPages.Count - 1) then reads this key, which gives a blank
                // canvas.
                hmiPageStates[hmiPages.Count] = "";
                AddHmiPageButton(pageName);
                
                // Make sure plus is added again and at the end
                _plusButton.BringToFront();
                // Child index 0 is reapplied after every added page button so the plus button
                // keeps the same position relative to the page buttons.
                pnlPageNav.Controls.SetChildIndex(_plusButton, 0);
                
                SelectHmiPage(hmiPages.Count - 1);
            };
            
            pnlPageNav.Controls.Add(_plusButton);
            // Index 0 in the Controls collection is the same slot that BringToFront uses, so both
            // calls place the button identically.
            pnlPageNav.Controls.SetChildIndex(_plusButton, 0);
        }

        /// <summary>
        /// Switches the canvas to another page. Out-of-range indexes do nothing. Passing the
        /// current index still saves and reloads that page, which also clears the selection and
        /// undo history.
        /// </summary>
        private void SelectHmiPage(int index)
        {
            if (index < 0 || index >= hmiPages.Count) return;
            
            // This must run before currentHmiPageIndex changes, or the edits would be written
            // under the new page's key.
            hmiPageStates[currentHmiPageIndex] = GetCanvasStateStr();
            
            selectedWidgets.Clear();
            // Undo and redo snapshots hold whole canvas strings for one page, so they are dropped
            // to stop an undo from restoring another page's layout.
            undoStack.Clear();
            redoStack.Clear();
            
            // Cancels any pending target-picker callback so a click on the new page cannot
            // complete a pick started on the old one.
            onTargetSelected = null;
            
            currentHmiPageIndex = index;
            // A page with no stored entry loads as an empty string, which gives a blank canvas.
            LoadCanvasStateStr(hmiPageStates.GetValueOrDefault(index, ""));
            // Records the loaded layout as the baseline that later edits are compared against.
            currentStateStr = GetCanvasStateStr();
            
            UpdatePageButtons();
        }

                /// <summary>
                /// Restyles every page button so that only the one at currentHmiPageIndex shows as
                /// selected; call it after any change to the index or to the page list.
                /// </summary>
                private void UpdatePageButtons()
        {
            for (int i = 0; i < hmiPages.Count; i++)
            {
                bool isSel = (i == currentHmiPageIndex);
                hmiPages[i].btn.BackColor = isSel ? Color.CornflowerBlue : Color.LightGray;
                hmiPages[i].btn.ForeColor = isSel ? Color.White : Color.Black;
                hmiPages[i].btn.FlatAppearance.BorderColor = isSel ? Color.Navy : Color.DarkGray;
            }
        }

        /// <summary>
        /// The page name is stored in two places, the tuple in hmiPages and the button text, and
        /// both are updated together. Only the button text is used when pages are saved.
        /// </summary>
        private void RenameHmiPage(int index)
        {
            if (index < 0 || index >= hmiPages.Count) return;
            
            using Form dlg = new Form { Text = "Rename Page", Size = new Size(270, 110), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
            TextBox txt = new TextBox { Text = hmiPages[index].btn.Text, Location = new Point(10, 12), Width = 230 };
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(85, 42), Width = 80 };
            
            dlg.Controls.AddRange(new Control[] { txt, ok });
            dlg.AcceptButton = ok;
            // Whitespace-only names are ignored, as is closing the dialog without pressing OK, so
            // the page keeps its old name.
            if (dlg.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(txt.Text))
            {
                var (btn, _) = hmiPages[index];
                // The tuple is replaced as a whole rather than edited in place.
                hmiPages[index] = (btn, txt.Text);
                btn.Text = txt.Text;
            }
        }

        /// <summary>
        /// Builds a new menu each time it is opened; the closures capture index, so the chosen
        /// action acts on the page that was right-clicked.
        /// </summary>
        private void ShowPageContextMenu(Button btn, int index)
        {
            if (index < 0 || index >= hmiPages.Count) return;
            
            ContextMenuStrip cms = new ContextMenuStrip();
            // Disposal is queued with BeginInvoke instead of running inside Closed, so it happens
            // after the menu has finished its own event handling.
            cms.Closed += (s, e) => BeginInvoke(new Action(cms.Dispose));
            cms.Items.Add("Rename", null, (s, e) => RenameHmiPage(index));
            // Delete is only offered when more than one page exists, which matches the guard in
            // DeleteHmiPage.
            if (hmiPages.Count > 1) cms.Items.Add("Delete Page", null, (s, e) => DeleteHmiPage(index));
            cms.Show(btn, new Point(0, btn.Height));
        }

        private void DeleteHmiPage(int index)
        {
            // The last remaining page can never be deleted, and the user must confirm before
            // anything changes.
            if (hmiPages.Count <= 1 || index < 0 || index >= hmiPages.Count) return;
            
            if (MessageBox.Show($"Delete page '{hmiPages[index].btn.Text}'?", "Confirm", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            
            // The current page is saved before the lists are rebuilt, so its edits survive even
            // when a different page is the one deleted.
            hmiPageStates[currentHmiPageIndex] = GetCanvasStateStr();
            
            pnlPageNav.Controls.Remove(hmiPages[index].btn);
            hmiPages[index].btn.Dispose();
            hmiPages.RemoveAt(index);
            
            // repack dictionaries
            var oldStates = new Dictionary<int, string>(hmiPageStates);
            hmiPageStates.Clear();
            int j = 0;
            // After RemoveAt, Count is one less than the old count, so i <= Count covers every old
            // index. Example: with 3 pages, deleting index 1 maps old 0 to 0, skips 1, and maps
            // old 2 to 1.
            for (int i = 0; i <= hmiPages.Count; i++)
            {
                if (i != index)
                {
                    if (oldStates.TryGetValue(i, out string val)) hmiPageStates[j] = val;
                    j++;
                }
            }
            
            // Deleting a page before the current one moves the current page down one slot so the
            // same page stays selected.
            if (index < currentHmiPageIndex) currentHmiPageIndex--;
            // When the deleted page was the current one, the page now at that index is shown; if
            // it was the last page, the new last page is shown. Example: deleting page 2 of 3
            // while on it selects index 1.
            int newIdx = Math.Min(currentHmiPageIndex, hmiPages.Count - 1);
            currentHmiPageIndex = newIdx;
            selectedWidgets.Clear();
            undoStack.Clear();
            redoStack.Clear();
            LoadCanvasStateStr(hmiPageStates.GetValueOrDefault(newIdx, ""));
            currentStateStr = GetCanvasStateStr();
            UpdatePageButtons();
        }

        /// <summary>
        /// Writes each page as a "[PAGE:title]" line followed by its layout text, in button order.
        /// Pages with no stored state produce only the header. LoadAllPagesData reads this same
        /// format back.
        /// </summary>
        private string GetAllPagesStr()
        {
            hmiPageStates[currentHmiPageIndex] = GetCanvasStateStr();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hmiPages.Count; i++)
            {
                sb.AppendLine($"[PAGE:{hmiPages[i].btn.Text}]");
                if (hmiPageStates.TryGetValue(i, out string pStr) && !string.IsNullOrEmpty(pStr))
                {
                    sb.Append(pStr);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces every page with those parsed from content. Lines before the first [PAGE:...]
        /// header are ignored, and blank lines are dropped by the split.
        /// </summary>
        private void LoadAllPagesData(string content)
        {
            foreach (var tup in hmiPages)
            {
                var btn = tup.btn;
                pnlPageNav.Controls.Remove(btn);
                btn.Dispose();
            }
            hmiPages.Clear();
            hmiPageStates.Clear();
            
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF and LF files
            // alike, but it also removes any empty lines inside a page's layout.
            string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string curTitle = null;
            StringBuilder curDat = new StringBuilder();
            
            foreach (string l in lines)
            {
                // The greedy (.*) captures up to the last ']' on the line, so a title that itself
                // contains ']' is read back whole.
                var m = Regex.Match(l, @"^\[PAGE:(.*)\]$");
                if (m.Success)
                {
                    if (curTitle != null)
                    {
                        // A new header closes the page collected so far. Its state is stored under
                        // the current count and then its button is added, following the same key
                        // convention as the plus button.
                        hmiPageStates[hmiPages.Count] = curDat.ToString();
                        AddHmiPageButton(curTitle);
                        curDat = new StringBuilder();
                    }
                    curTitle = m.Groups[1].Value;
                }
                else if (curTitle != null)
                {
                    curDat.AppendLine(l);
                }
            }
            
            // The final page has no header after it to close it, so it is stored here.
            if (curTitle != null)
            {
                hmiPageStates[hmiPages.Count] = curDat.ToString();
                AddHmiPageButton(curTitle);
            }
            
            // Content with no headers still leaves one empty page named "1p", so the page list is
            // never empty.
            if (hmiPages.Count == 0)
            {
                hmiPageStates[0] = "";
                AddHmiPageButton("1p");
            }
            
            _plusButton.BringToFront();
            
            // Loading always lands on the first page, with selection and undo history reset.
            currentHmiPageIndex = 0;
            selectedWidgets.Clear();
            undoStack.Clear();
            redoStack.Clear();
            LoadCanvasStateStr(hmiPageStates.GetValueOrDefault(0, ""));
            currentStateStr = GetCanvasStateStr();
            UpdatePageButtons();
        }

        /// <summary>
        /// Base64 over UTF-8 lets widget text that may contain '|' sit inside the pipe-separated
        /// info strings. A null input encodes as the empty string.
        /// </summary>
        private static string Encode(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        private static string Decode(string s)
        {
            // Throws FormatException if s is not valid Base64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        private void SaveHmiToFile()
        {
            // The save uses GetAllPagesStr, so it also stores the current canvas into its page
            // slot; any exception is reported in a message box.
            using (SaveFileDialog sfd = new SaveFileDialog { Filter = "HMI Layout (*.hmi)|*.hmi", Title = "Save HMI Layout" })
                if (sfd.ShowDialog() == DialogResult.OK) try { File.WriteAllText(sfd.FileName, GetAllPagesStr()); MessageBox.Show("Saved Successfully!", "Info"); } catch (Exception ex) { MessageBox.Show("Save failed: " + ex.Message, "Error"); }
        }

        private void LoadHmiFromFile()
        {
            using (OpenFileDialog ofd = new OpenFileDialog { Filter = "HMI Layout (*.hmi)|*.hmi", Title = "Load HMI Layout" })
                if (ofd.ShowDialog() == DialogResult.OK) 
                    try { 
                        // Exceptions from reading or parsing the file are caught here and shown to
                        // the user.
                        LoadHmiInternal(ofd.FileName); 
                    } catch (Exception ex) { 
                        MessageBox.Show("Load failed: " + ex.Message, "Error"); 
                    }
        }
private void LoadHmiInternal(string fullPath)
{
    string content = File.ReadAllText(fullPath);
    // Any file that contains "[PAGE:" anywhere is treated as multi-page. Other files are taken as
    // a single layout and loaded into the current page only.
    if (content.Contains("[PAGE:")) LoadAllPagesData(content);
    else
    {
        hmiPageStates[currentHmiPageIndex] = content;
        LoadCanvasStateStr(content);
        // The single-page load is pushed as an undo snapshot, unlike a multi-page load, which
        // clears history.
        SaveStateForUndo();
    }
}

/// <summary>
/// Events can come from child controls inside a widget, so FindWidget maps the sender to its
/// top-level widget before the tag is read.
/// </summary>
private void HmiControl_MouseDown(object sender, MouseEventArgs e)
{
    Control ctrl = sender as Control;
    Control topCtrl = FindWidget(ctrl);
    if (topCtrl == null) return;

    HmiTag tag = topCtrl.Tag as HmiTag;

    if (!chkEditMode.Checked)
    {
        // --- RUN MODE CLICK ---
        if (e.Button == MouseButtons.Left && tag != null)
        {
            if (tag.Type == "Button")
            {
                // A momentary button only sets the bit here; MouseUp clears it on release. Any
                // other action type flips the bit on each press.
                if (tag.ActionType == "Momentary") SetHmiBit(tag, true);
                else ToggleHmiBit(tag);
            }
            else if (tag.Type == "WordBtn")
            {
                // Stamps the press time, which EvaluateConditionDebug treats as "triggered" for
                // the next 3 seconds.
                tag.LastTriggerTicks = DateTime.Now.Ticks;
                TriggerWordBtn(tag);
                // Immediate feedback pulse
                Color oldColor = topCtrl.BackColor;
                topCtrl.BackColor = Color.Yellow;
                // Restores the colour after 150 ms on the UI synchronization context; the check
                // skips widgets disposed in the meantime.
                Task.Delay(150).ContinueWith(_ => { 
                    if (!topCtrl.IsDisposed) topCtrl.BackColor = oldColor; 
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            else if (tag.Type == "CodeBlock")
            {
                // Clicking a running code block stops it and resets its look at once; clicking an
                // idle one starts it.
                if (activeCodeBlocks.ContainsKey(tag))
                {
                    activeCodeBlocks[tag].Cancel();
                    activeCodeBlocks.Remove(tag);
                    topCtrl.BackColor = Color.Red;
                    topCtrl.Text = tag.Text;
                }
                else
                {
                    StartCodeBlock(topCtrl, tag);
                }
            }
        }
        return;
    }

    // --- EDIT MODE MOUSE DOWN ---
    topCtrl.BringToFront();

    // If picker mode is active, select this tag and exit
    if (onTargetSelected != null)
    {
        // While a picker callback is pending, the click picks this widget's tag for it instead of
        // selecting or dragging. The callback is cleared after a single use.
        HmiTag pKT = topCtrl.Tag as HmiTag;
        if (pKT != null)
        {
            onTargetSelected(pKT);
            onTargetSelected = null; 
        }
        return;
    }

    // Selection logic
    if (!selectedWidgets.Contains(topCtrl))
    {
        selectedWidgets.Clear();
        selectedWidgets.Add(topCtrl);
    }
    pnlHmiCanvas.Invalidate();

    // Prepare for drag
    isDragging = true;
    dragStartControlPos.Clear();
    foreach (Control w in selectedWidgets) dragStartControlPos[w] = w.Location;
    // Screen coordinates are used because the widget under the cursor moves during the drag;
    // MouseMove computes offsets from this same screen origin.
    dragStartMousePos = MousePosition; // Capture real screen position
}

private void HmiControl_MouseMove(object sender, MouseEventArgs e)
{
    if (!chkEditMode.Checked) { ((Control)sender).Cursor = Cursors.Default; return; }

    Control ctrl = sender as Control;
    Control topCtrl = FindWidget(ctrl);
    if (topCtrl == null) return;

    topCtrl.Cursor = Cursors.SizeAll;

    // Each selected widget is placed at its start position plus the mouse offset; nothing is added
    // step by step, so rounding never accumulates.
    if (isDragging)
    {
        Point cur = MousePosition;
        int dx = cur.X - dragStartMousePos.X;
        int dy = cur.Y - dragStartMousePos.Y;

        foreach (Control w in selectedWidgets)
        {
            int newL = dragStartControlPos[w].X + dx;
            int newT = dragStartControlPos[w].Y + dy;

            if (chkSnapGrid.Checked)
            {
                // Integer division floors positive values to a multiple of 5, e.g. 23 becomes 20.
                // Negative values round toward zero, so -7 becomes -5.
                newL = (newL / 5) * 5;
                newT = (newT / 5) * 5;
            }

            w.Left = newL;
            w.Top = newT;
        }
        pnlHmiCanvas.Invalidate();
    }
    else if (isResizing)
    {
        Point cur = MousePosition;
        int dx = cur.X - dragStartMousePos.X;
        int dy = cur.Y - dragStartMousePos.Y;

        // Resizing only affects the first selected widget, using dragStartControlSize recorded
        // when the resize began.
        Control ctrlOn = selectedWidgets.FirstOrDefault();
        if (ctrlOn == null) return;

        // Width and height are held at a minimum of 10 before snapping. Example: start width 40
        // and dx 13 give 53, which snaps to 50.
        int newW = Math.Max(10, dragStartControlSize.Width + dx);
        int newH = Math.Max(10, dragStartControlSize.Height + dy);

        if (chkSnapGrid.Checked)
        {
            newW = (newW / 5) * 5;
            newH = (newH / 5) * 5;
        }

        ctrlOn.Width = newW;
        ctrlOn.Height = newH;
        pnlHmiCanvas.Invalidate();
    }
}

private void HmiControl_MouseUp(object sender, MouseEventArgs e)
{
    if (isDragging || isResizing)
    {
        // One undo snapshot is saved per completed drag or resize, not per move.
        SaveStateForUndo();
    }
    
    isDragging = false;
    isResizing = false;

    if (!chkEditMode.Checked)
    {
        Control ctrl = sender as Control;
        Control tOn = FindWidget(ctrl);
        if (tOn != null)
        {
            HmiTag t = tOn.Tag as HmiTag;
            // Releases a momentary button. The bit is cleared on every mouse-up over such a widget
            // in run mode.
            if (t != null && t.Type == "Button" && t.ActionType == "Momentary")
            {
                SetHmiBit(t, false);
            }
        }
        return;
    }
    
    // --- EDIT MODE MOUSE UP ---
    if (e.Button == MouseButtons.Right && chkEditMode.Checked && selectedWidgets.Count > 0)
    {
        // A right-click with a selection shows the selection menu at the click point, relative to
        // the sender.
        ShowSelectionContextMenu(sender as Control, e.Location);
    }
}

private void HmiControl_Click(object sender, EventArgs e)
{
    // MouseDown already handles clicks to allow immediate multi-selection without dropping focus.
}
    /// <summary>
    /// Polls the code block's condition every 200 ms until the token is cancelled. The true and
    /// false branches each fire their action once per stretch of that state, after an optional
    /// delay in seconds. Example: with TrueDelay "2" and the condition held true, the true action
    /// fires once after about 2 seconds and fires again only after the condition has gone false and
    /// come back true.
    /// </summary>
    private async void RunCodeBlock(HmiTag tag, System.Threading.CancellationToken token)
    {
        bool wasTrueCondition = false;
        bool wasFalseCondition = false;
        DateTime? trueStartTime = null;
        DateTime? falseStartTime = null;
        bool hasExecutedTrue = false;
        bool hasExecutedFalse = false;

        try
        {
            while (!token.IsCancellationRequested)
            {
                string diag = "";
                bool condMet = false;
                
                try
                {
                    // The tag fields are copied into locals before the UI-thread call, so one poll
                    // works with a single snapshot of the condition settings.
                    string evalInfo = tag.CondTargetInfo;
                    string evalOp = tag.CondOp;
                    string evalVal = tag.CondVal;
                    
                    // Evaluation and the actions run on the UI thread through Invoke because they
                    // read and write grid controls; an exception thrown inside propagates out and
                    // becomes an "Err:" diagnostic.
                    this.Invoke(() =>
                    {
                        string d;
                        bool met = EvaluateConditionDebug(evalInfo, evalOp, evalVal, out d);
                        condMet = met;
                        diag = condMet ? "True" : "False";
                        
                        if (condMet)
                        {
                            // A true result resets the false-side state, so the false action can
                            // fire again at the next true-to-false change.
                            wasFalseCondition = false;
                            hasExecutedFalse = false;
                            if (!trueStartTime.HasValue || !wasTrueCondition)
                            {
                                trueStartTime = DateTime.Now;
                                wasTrueCondition = true;
                                hasExecutedTrue = false;
                            }
                            
                            if (!hasExecutedTrue)
                            {
                                double dly = 0.0;
                                // An unparseable or empty delay leaves dly at 0, which fires the
                                // action on the first true poll.
                                double.TryParse(tag.TrueDelay, out dly);
                                if (dly <= 0 || (DateTime.Now - trueStartTime.Value).TotalSeconds >= dly)
                                {
                                    ExecuteAction(tag.TrueTargetInfo, tag.TrueVal);
                                    hasExecutedTrue = true;
                                }
                            }
                        }
                        else
                        {
                            wasTrueCondition = false;
                            hasExecutedTrue = false;
                            if (!falseStartTime.HasValue || !wasFalseCondition)
                            {
                                falseStartTime = DateTime.Now;
                                wasFalseCondition = true;
                                hasExecutedFalse = false;
                            }
                            
                            if (!hasExecutedFalse)
                            {
                                double dly = 0.0;
                                // The false side uses the same rules as the true side, with
                                // FalseDelay and its own start time.
                                double.TryParse(tag.FalseDelay, out dly);
                                if (dly <= 0 || (DateTime.Now - falseStartTime.Value).TotalSeconds >= dly)
                                {
                                    ExecuteAction(tag.FalseTargetInfo, tag.FalseVal);
                                    hasExecutedFalse = true;
                                }
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    diag = "Err: " + ex.Message;
                }

                // Every widget bound to this tag turns green and shows the tag text and the latest
                // result on a second line; for panels, the first child label gets the text.
                this.Invoke(() => {
                    foreach (Control c in pnlHmiCanvas.Controls)
                    {
                        if (c.Tag == tag)
                        {
                            // Visual ON state
                            c.BackColor = Color.Green;
                            if (c is Label lbl) lbl.Text = tag.Text + "\n" + diag;
                            else if (c is Panel pnl) {
                                var l = pnl.Controls.OfType<Label>().FirstOrDefault();
                                if (l != null) l.Text = tag.Text + "\n" + diag;
                            }
                        }
                    }
                });

                // Cancelling the token ends the wait with an exception, which the catches below
                // absorb, so cancellation always reaches the finally block.
                await Task.Delay(200, token);
            }
        }
        catch (TaskCanceledException) { }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        finally
        {
            // Restore Idle State on exit or cancellation
            if (activeCodeBlocks.ContainsKey(tag)) activeCodeBlocks.Remove(tag);
            // Restores every bound widget to red with its plain text, whether the loop ended by
            // cancellation or by an error.
            foreach (Control c in pnlHmiCanvas.Controls)
            {
                if (c.Tag == tag)
                {
                    c.BackColor = Color.Red;
                    c.Text = tag.Text;
                }
            }
        }
    }
    private bool EvaluateCondition(string info, string op, string valStr)
    {
        string _d;
        return EvaluateConditionDebug(info, op, valStr, out _d);
    }

    /// <summary>
    /// The info string is pipe-separated. WordBtn and WordBtnTrigger entries with "==" or
    /// "Triggered" are checked by trigger time. All other entries need
    /// Type|GridKey|IdKey|BitIndex|DataType and are compared against the grid value. The debug text
    /// describes the result.
    /// </summary>
    private bool EvaluateConditionDebug(string info, string op, string valStr, out string debug)
    {
        debug = "";
        var parts = (info ?? "").Split('|');
        if (parts.Length >= 2) {
            if (parts[0] == "WordBtn" || parts[0] == "WordBtnTrigger") {
                if (op == "==" || op == "Triggered") {
                    // The button text is Base64 in field 5 of a WordBtn entry (field 1 if it is
                    // shorter) and in field 1 of a WordBtnTrigger entry.
                    string myText = Decode(parts[0] == "WordBtn" ? (parts.Length >= 6 ? parts[5] : parts[1]) : parts[1]);
                    int myId = 0;
                    if (parts[0] == "WordBtn" && parts.Length >= 7) int.TryParse(parts[6], out myId);
                    else if (parts[0] == "WordBtnTrigger" && parts.Length >= 3) int.TryParse(parts[2], out myId);
                    
                    foreach (Control c in pnlHmiCanvas.Controls)
                    {
                        if (c.Tag is HmiTag t && t.Type == "WordBtn") {
                            // A positive widget id takes priority; with no id, the first WordBtn
                            // whose text matches is used.
                            bool match = (myId > 0) ? t.WidgetId == myId : t.Text == myText;
                            if (match) {
                                long diff = DateTime.Now.Ticks - t.LastTriggerTicks;
                                // Ticks are 100 ns units, so 30,000,000 ticks is 3 seconds since
                                // the button was last pressed or triggered.
                                bool isTrig = (diff < 30000000L); // 3000ms
                                debug = $"[WordBtn:{myText},triggered={isTrig}]";
                                return isTrig;
                            }
                        }
                    }
                    debug = $"[WordBtn:{myText},notFound]";
                    return false;
                }
            }
        }
        
        // WordBtn entries with other operators also reach this point and are parsed as an ordinary
        // five-field entry.
        if (parts.Length < 5) { debug = $"[BadInfo:{parts.Length}p]"; return false; }
        HmiTag tag = new HmiTag {
            Type = parts[0],
            GridKey = parts[1],
            IdKey = parts[2],
            BitIndex = int.TryParse(parts[3], out int b) ? b : 0,
            DataType = parts[4]
        };

        if (string.IsNullOrEmpty(tag.IdKey)) { debug = "[NoIdKey]"; return false; }
        var (_, row, _, _) = ResolveGrid(tag);
        if (row == null) { debug = $"[NoRow:{tag.IdKey} gk={tag.GridKey}]"; return false; }

        string rawValStr = ReadHmiValue(tag);
        string targetValStr = (valStr ?? "").Trim().ToUpper();
        // A null raw value counts as "0"; both sides are trimmed and upper-cased, so the string
        // comparisons ignore case.
        string rawValUpper = (rawValStr ?? "0").Trim().ToUpper();

        // Special check: if comparing to ON/OFF, allow 1 to be ON and 0 to be OFF
        bool isOn = (rawValUpper == "1" || rawValUpper == "TRUE" || rawValUpper == "ON");
        if (!isOn) {
            // With an ON/OFF target, any nonzero number also counts as on. Example: raw "2.5" with
            // op "==" and target "ON" returns true.
            if ((targetValStr == "ON" || targetValStr == "OFF") && double.TryParse(rawValStr, out double numVal) && numVal != 0) {
                isOn = true;
            }
        }

        debug = $"[v={rawValStr},op={op},t={valStr}]";

        if (op == "==" ) {
            if (targetValStr == "ON" || targetValStr == "OFF") return (targetValStr == "ON") == isOn; // Simple boolean state match
            // Other targets are compared as text, so "1.0" does not equal "1".
            return rawValUpper == targetValStr; // Numeric match for non-boolean types
        }
        if (op == "!=" || op == "<>") {
            if (targetValStr == "ON" || targetValStr == "OFF") return (targetValStr == "ON") != isOn;
            return rawValUpper != targetValStr;
        }

        // The ordering operators apply only when both sides parse as numbers; otherwise, as with
        // any unknown operator, the result is false.
        if (double.TryParse(rawValStr, out double rawVal) && double.TryParse(valStr, out double tVal)) {
            if (op == ">") return rawVal > tVal;
            if (op == "<") return rawVal < tVal;
            if (op == ">=") return rawVal >= tVal;
            if (op == "<=") return rawVal <= tVal;
        }
        return false;
    }

    /// <summary>
    /// A multi-target entry is a ';'-separated list of GridKey|IdKey|Value items, each written as
    /// UInt16. Items with fewer than three fields are skipped. Otherwise the tag's own WriteValue
    /// is written to its own target.
    /// </summary>
    private void TriggerWordBtn(HmiTag tag) {
        if (tag.UseMultiTarget && !string.IsNullOrEmpty(tag.MultiTargetInfo)) {
            var lines = tag.MultiTargetInfo.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines) {
                var c = line.Split('|');
                if (c.Length >= 3) {
                    HmiTag mTag = new HmiTag { GridKey = c[0], IdKey = c[1], DataType = "UInt16" };
                    WriteHmiWord(mTag, c[2]);
                }
            }
        } else {
            WriteHmiWord(tag, tag.WriteValue);
        }
    }

    private void ExecuteAction(string info, string valStr) {
        var p = (info ?? "").Split('|');
        if (p.Length < 1) return;

        // A WordBtnTrigger action presses the first WordBtn that matches by id or decoded text,
        // just as a click does. It stamps the trigger time and gives the same 150 ms yellow pulse.
        if (p[0] == "WordBtnTrigger") {
            string target = Decode(p[1]);
            // int.Parse throws on a non-numeric id; inside RunCodeBlock that exception becomes the
            // "Err:" diagnostic.
            int tId = p.Length >= 3 ? int.Parse(p[2]) : 0;
            foreach (Control c in pnlHmiCanvas.Controls) {
                if (c.Tag is HmiTag t && t.Type == "WordBtn") {
                    bool match = (tId > 0) ? t.WidgetId == tId : t.Text == target;
                    if (match) {
                        t.LastTriggerTicks = DateTime.Now.Ticks;
                        TriggerWordBtn(t);
                        // Visual ON pulse on the target button itself
                        if (c.IsHandleCreated) {
                            c.Invoke(new Action(() => {
                                Color oldColor = c.BackColor;
                                c.BackColor = Color.Yellow;
                                Task.Delay(150).ContinueWith(_ => { 
                                    if (!c.IsDisposed) c.BackColor = oldColor; 
                                }, TaskScheduler.FromCurrentSynchronizationContext());
                            }));
                        }
                        break;
                    }
                }
            }
            return;
        }

        if (p.Length < 5) return;
        HmiTag tag = new HmiTag {
            Type = p[0],
            GridKey = p[1],
            IdKey = p[2],
            BitIndex = int.Parse(p[3]),
            DataType = p[4]
        };

        string cmd = (valStr ?? "").Trim().ToUpper();
        // ON and OFF set or clear a single bit. Any other value is written as a word, which is why
        // the temporary tag is retyped as WordBtn first.
        if (cmd == "ON" || cmd == "OFF") {
            SetHmiBit(tag, cmd == "ON");
        } else {
            tag.Type = "WordBtn";
            WriteHmiWord(tag, valStr);
        }
    }

    /// <summary>
    /// Reads the current value and writes only if it differs from targetState. Coil grids,
    /// recognised by a GridKey containing "Coil", store "1" or "0". Register grids change one bit
    /// of a 16-bit value. Errors are logged to the console only.
    /// </summary>
    private void SetHmiBit(HmiTag tag, bool targetState)
    {
        try
        {
            var (resolvedDgv, targetRow, _, valCol) = ResolveGrid(tag);
            if (targetRow == null) return;

            DataGridView dgv = resolvedDgv;
            int rowIdx = targetRow.Index;

            string rawValStr = dgv.Rows[rowIdx].Cells[valCol].Value?.ToString() ?? "0";
            bool currentState;

            if (tag.GridKey.Contains("Coil"))
            {
                currentState = (rawValStr == "1" || rawValStr?.ToLower() == "true");
            }
            else // Register Table handling (Parent and Bits)
            {
                ushort val = 0;
                ushort.TryParse(rawValStr, out val);
                // Example: register "5" (binary 101) with BitIndex 1 reads as off; setting it
                // writes 7.
                currentState = (val & (1 << tag.BitIndex)) != 0;
            }

            if (currentState == targetState) return; // No change required

            if (tag.GridKey.Contains("Coil"))
            {
                dgv.Rows[rowIdx].Cells[valCol].Value = targetState ? "1" : "0";
            }
            else // Register Table handling (Parent and Bits)
            {
                ushort val;
                // A register value that is not a valid ushort is left unchanged when the bit is
                // set, even though it read as off.
                if (ushort.TryParse(rawValStr, out val))
                {
                    if (targetState) val |= (ushort)(1 << tag.BitIndex);
                    else val &= (ushort)~(1 << tag.BitIndex);

                    dgv.Rows[rowIdx].Cells[valCol].Value = val.ToString();

                    // Synchronize ALL child rows belonging to this Bit (Supports multi-row expanders)
                    for (int i = 1; i <= 16; i++) {
                        int childIdx = rowIdx + i;
                        if (childIdx >= dgv.Rows.Count) break;
                        if (dgv.Rows[childIdx].Tag?.ToString() == $"BIT_{tag.BitIndex}") {
                            dgv.Rows[childIdx].Cells[valCol].Value = targetState ? "1" : "0";
                            if (dgv.Rows[childIdx].Cells[valCol].ReadOnly) {
                                dgv.Rows[childIdx].Cells[valCol].Style.BackColor = targetState ? Color.LightGreen : Color.White;
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("SetHmiBit Error: " + ex.Message);
        }
    }

    /// <summary>
    /// GridKey is cleared so ResolveGrid looks the grid up again. When a row is found, the GridKey
    /// it ends up with is copied into field 1 of the condition and both action info strings, and
    /// the canvas is then redrawn.
    /// </summary>
    private void ReResolveHmiGrids() {
        this.Invoke(new Action(() => {
            foreach (Control c in pnlHmiCanvas.Controls) {
                HmiTag tag = c.Tag as HmiTag;
                if (tag != null) {
                    tag.GridKey = null; // Force re-resolve
                    if (ResolveGrid(tag).Item2 != null) {
                        UpdateInfoStringGrid(ref tag.CondTargetInfo, tag.GridKey);
                        UpdateInfoStringGrid(ref tag.TrueTargetInfo, tag.GridKey);
                        UpdateInfoStringGrid(ref tag.FalseTargetInfo, tag.GridKey);
                    }
                }
            }
            pnlHmiCanvas.Invalidate();
        }));
    }

    /// <summary>
    /// Replaces only the second pipe field, e.g. "Bit|OldGrid|ID5|3|Bool" becomes
    /// "Bit|NewGrid|ID5|3|Bool". Empty inputs and single-field strings are left untouched.
    /// </summary>
    private void UpdateInfoStringGrid(ref string info, string newGrid) {
        if (string.IsNullOrEmpty(info) || string.IsNullOrEmpty(newGrid)) return;
        var p = info.Split('|');
        if (p.Length >= 2) {
            p[1] = newGrid;
            info = string.Join("|", p);
        }
    }
}
}
