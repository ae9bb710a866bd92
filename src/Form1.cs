/*
 * Runs the operator panel's page handling, layout files, widget editing and runtime actions. Each
 * page is a button in the nav strip plus a serialized canvas string in hmiPageStates under the
 * same index. Every page switch saves the live canvas into its slot, loads the target slot and
 * then re-resolves grid targets. In edit mode the mouse handlers move and resize the selected
 * widgets, taking one undo snapshot per gesture. In runtime mode the same handlers write bits and
 * words, hold momentary buttons, and start or stop code blocks that run scripts or step sequences
 * on background tasks and report status back to the UI thread.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NModbus;

namespace Communications_tool
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Picks the default grid key for a widget from its type and the live connection, checking
        /// in the order virtual bus, Modbus, MC, then EIP as the fallback. For example, a Word tag
        /// whose GridKey holds "InW" gets "[Modbus] Write Regs" while Modbus is connected. Text and
        /// CodeBlock widgets have no address and get an empty key.
        /// </summary>
        private string GetDefaultHmiGridKey(HmiTag? tag)
        {
            if (tag == null || tag.Type == "Text" || tag.Type == "CodeBlock") return "";

            // On the virtual bus, buttons and word buttons always write, and a Word keeps its
            // current direction by matching "Write" or "InW" in its existing key.
            if (isVirtualBusConnected)
            {
                bool isWriteAddress = tag.Type == "Button" || tag.Type == "WordBtn" || 
                                      (tag.Type == "Word" && (tag.GridKey?.Contains("Write", StringComparison.OrdinalIgnoreCase) == true || tag.GridKey?.Contains("InW", StringComparison.OrdinalIgnoreCase) == true));

                return isWriteAddress ? "[Virtual Bus] Write (InW)" : "[Virtual Bus] Read (OutW)";
            }

            if (tag.Type == "Lamp")
            {
                if (isModbusConnected) return "[Modbus] Read Coils";
                if (isMcConnected) return "[MC] Read (D)";
                return "[EIP] Read (OutW)";
            }
            if (tag.Type == "Button")
            {
                if (isModbusConnected) return "[Modbus] Write Coils";
                if (isMcConnected) return "[MC] Write (D)";
                return "[EIP] Write (InW)";
            }
            if (tag.Type == "WordBtn")
            {
                if (isModbusConnected) return "[Modbus] Write Regs";
                if (isMcConnected) return "[MC] Write (D)";
                return "[EIP] Write (InW)";
            }
            if (tag.Type == "Word")
            {
                // A Word's direction comes from its current key, so a tag bound to a write area
                // stays a writer when it is moved to another protocol.
                bool isWrite = tag.GridKey?.Contains("Write", StringComparison.OrdinalIgnoreCase) == true ||
                               tag.GridKey?.Contains("InW", StringComparison.OrdinalIgnoreCase) == true;
                
                if (isModbusConnected)
                    return isWrite ? "[Modbus] Write Regs" : "[Modbus] Read Regs";
                if (isMcConnected)
                    return isWrite ? "[MC] Write (D)" : "[MC] Read (D)";
                return isWrite ? "[EIP] Write (InW)" : "[EIP] Read (OutW)";
            }

            return "";
        }

        // ==================== PAGE NAVIGATION LOGIC ====================
        private void AddHmiPageButton(string name)
        {
            // AutoSize lets long page names widen the button, while MinimumSize keeps short names
            // such as "1p" at least 50 px wide.
            var btn = new Button
            {
                Text = name,
                Height = 24,
                Margin = new Padding(1, 1, 0, 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.LightGray,
                ForeColor = Color.Black,
                Font = new Font("Arial", 8, FontStyle.Bold),
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(50, 24)
            };
            btn.FlatAppearance.BorderSize = 1;
            // The handlers look up the page index at click time instead of capturing it, so they
            // still point to the right page after earlier pages are deleted.
            btn.Click += (s, e) => SelectHmiPage(hmiPages.FindIndex(p => p.btn == btn));
            btn.MouseDoubleClick += (s, e) => RenameHmiPage(hmiPages.FindIndex(p => p.btn == btn));
            btn.MouseUp += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                    ShowPageContextMenu(btn, hmiPages.FindIndex(p => p.btn == btn));
            };

            // The tuple's name is stored next to the button, and the caller must already have
            // filled hmiPageStates at index hmiPages.Count so that the slot lines up with this new
            // entry.
            hmiPages.Add((btn, name));
            pnlPageNav.Controls.Add(btn);

            // Keep the "+" button at child index 0
            if (_plusButton != null)
            {
                pnlPageNav.Controls.SetChildIndex(_plusButton, 0);
            }
        }

        private void AddPlusButton()
        {
            // Creates the single "+" button that adds pages, and it must exist before
            // LoadAllPagesData runs because that method dereferences _plusButton without a null
            // check.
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
                // The open page is saved first so its edits survive the switch, and the new slot
                // is filled with an empty layout before the button is added so the slot index
                // matches the new page's list index.
                hmiPageStates[currentHmiPageIndex] = GetCanvasStateStr();
                // The default name follows the count, so a third page is named "3p".
                string newName = $"{hmiPages.Count + 1}p";
                hmiPageStates[hmiPages.Count] = ""; // blank
                AddHmiPageButton(newName);

                // Bring + to front so it's on the leftmost
                _plusButton.BringToFront();
                pnlPageNav.Controls.SetChildIndex(_plusButton, 0);

                SelectHmiPage(hmiPages.Count - 1);
            };

            pnlPageNav.Controls.Add(_plusButton);
            pnlPageNav.Controls.SetChildIndex(_plusButton, 0);
        }

        private void SelectHmiPage(int index)
        {
            // Out-of-range indexes, such as -1 from a FindIndex miss, are ignored so that nothing
            // is saved or loaded.
            if (index < 0 || index >= hmiPages.Count) return;

            // Save current state
            hmiPageStates[currentHmiPageIndex] = GetCanvasStateStr();

            // Switch
            selectedWidgets.Clear();
            // Undo history belongs to one page, so it is dropped instead of carried over, and a
            // pending target pick is cancelled because its widget lives on the page being left.
            undoStack.Clear();
            redoStack.Clear();
            onTargetSelected = null;

            currentHmiPageIndex = index;

            // Load target state
            LoadCanvasStateStr(hmiPageStates.GetValueOrDefault(index, ""));

            // Re-resolve modbus/logo targets
            ReResolveHmiGrids();

            // Records the freshly loaded page's serialized form as the current state for later
            // comparison and undo.
            currentStateStr = GetCanvasStateStr();
            UpdatePageButtons();
        }

        private void UpdatePageButtons()
        {
            // Only the current page is drawn blue with a navy border, and every other page goes
            // back to gray.
            for (int i = 0; i < hmiPages.Count; i++)
            {
                bool isActive = (i == currentHmiPageIndex);
                hmiPages[i].btn.BackColor = isActive ? Color.CornflowerBlue : Color.LightGray;
                hmiPages[i].btn.ForeColor = isActive ? Color.White : Color.Black;
                hmiPages[i].btn.FlatAppearance.BorderColor = isActive ? Color.Navy : Color.DarkGray;
            }
        }

        private void RenameHmiPage(int index)
        {
            if (index < 0 || index >= hmiPages.Count) return;

            // Builds a small modal dialog, and Enter confirms through AcceptButton.
            using var form = new Form { Text = "Rename Page", Size = new Size(270, 110), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
            var txtName = new TextBox { Text = hmiPages[index].btn.Text, Location = new Point(10, 12), Width = 230 };
            var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(85, 42), Width = 80 };
            form.Controls.AddRange(new Control[] { txtName, btnOk });
            form.AcceptButton = btnOk;

            // Blank or whitespace names are rejected, so the page keeps its old name.
            if (form.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(txtName.Text))
            {
                var page = hmiPages[index];
                // List items are value tuples, so the element is replaced as a whole because it
                // can't be changed in place through the indexer.
                hmiPages[index] = (page.btn, txtName.Text);
                page.btn.Text = txtName.Text;
            }
        }

        private void ShowPageContextMenu(Button btn, int index)
        {
            if (index < 0 || index >= hmiPages.Count) return;

            var menu = new ContextMenuStrip();
            // Disposed once it has closed and the clicked item's action has run.
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            // The index is captured when the menu opens, and each action checks it again against
            // the current page count.
            menu.Items.Add("Rename", null, (s, e) => RenameHmiPage(index));

            // Delete is offered only while at least two pages exist, so there is always a page to
            // show afterwards.
            if (hmiPages.Count > 1)
            {
                menu.Items.Add("Delete Page", null, (s, e) => DeleteHmiPage(index));
            }

            menu.Show(btn, new Point(0, btn.Height));
        }

        private void DeleteHmiPage(int index)
        {
            // The last remaining page can never be deleted, even if this method is called
            // directly.
            if (hmiPages.Count <= 1) return;
            if (index < 0 || index >= hmiPages.Count) return;
            
            if (MessageBox.Show($"Delete page '{hmiPages[index].btn.Text}'?", "Confirm", MessageBoxButtons.YesNo) != DialogResult.Yes) return;

            pnlPageNav.Controls.Remove(hmiPages[index].btn);
            hmiPages[index].btn.Dispose();
            hmiPages.RemoveAt(index);

            // The open page's edits are stored in its slot first; if the open page is the one
            // deleted, the re-index below drops that slot.
            hmiPageStates[currentHmiPageIndex] = GetCanvasStateStr();
            // Re-index states
            var oldStates = new Dictionary<int, string>(hmiPageStates);
            hmiPageStates.Clear();
            int j = 0;
            // Walks the old indexes, which run up to the pre-removal count, and skips the deleted
            // one. For example, states {0:A, 1:B, 2:C} with index 1 deleted become {0:A, 1:C}.
            for (int i = 0; i <= hmiPages.Count; i++)
            {
                if (i != index)
                {
                    if (oldStates.TryGetValue(i, out string? st))
                        hmiPageStates[j] = st;
                    j++;
                }
            }

            // Select another page; deleting a page before the open one moves the open page down
            // by one.
            if (index < currentHmiPageIndex) currentHmiPageIndex--;
            int nextIndex = Math.Min(currentHmiPageIndex, hmiPages.Count - 1);
            // The index is clamped to the new range, so deleting the last of three pages while it
            // is open moves to index 1, and setting it before loading keeps the deleted page's
            // canvas from being written into any slot.
            currentHmiPageIndex = nextIndex; // Important so next call doesn't save the deleted page
            selectedWidgets.Clear();
            undoStack.Clear();
            redoStack.Clear();

            // Unlike SelectHmiPage, nothing is saved here: the open canvas went into its slot
            // before the re-index, and it may belong to the page just removed.
            LoadCanvasStateStr(hmiPageStates.GetValueOrDefault(currentHmiPageIndex, ""));
            ReResolveHmiGrids();
            currentStateStr = GetCanvasStateStr();
            UpdatePageButtons();
        }

        // Format: [PAGE:PageName] states...
        private string GetAllPagesStr()
        {
            // The live canvas is saved into its slot first, so unsaved edits on the open page go
            // into the output.
            hmiPageStates[currentHmiPageIndex] = GetCanvasStateStr();
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hmiPages.Count; i++)
            {
                // Each page writes a "[PAGE:name]" header on its own line, followed by its stored
                // state text, and a page with no state produces only its header.
                sb.AppendLine($"[PAGE:{hmiPages[i].btn.Text}]");
                if (hmiPageStates.TryGetValue(i, out string? state) && !string.IsNullOrEmpty(state))
                {
                    sb.Append(state);
                }
            }
            return sb.ToString();
        }

        private void LoadAllPagesData(string content)
        {
            // Clear
            foreach (var p in hmiPages)
            {
                // Every existing page button is removed and disposed before the file's pages are
                // rebuilt, but the "+" button is kept.
                pnlPageNav.Controls.Remove(p.btn);
                p.btn.Dispose();
            }
            hmiPages.Clear();
            hmiPageStates.Clear();

            // Blank lines are dropped here, and each state is rebuilt with AppendLine, so a
            // state's original line endings are not kept exactly.
            string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string? currentPageName = null;
            StringBuilder currentState = new StringBuilder();

            foreach (var line in lines)
            {
                // The greedy pattern makes the name run to the last closing bracket, so
                // "[PAGE:a]b]" gives the name "a]b". Lines that come before the first header are
                // ignored.
                var match = Regex.Match(line, @"^\[PAGE:(.*)\]$");
                if (match.Success)
                {
                    if (currentPageName != null)
                    {
                        // A page is committed only when the next header or the end of the input is
                        // reached, so for "[PAGE:Main]", "X", "[PAGE:2p]" the result is page 0
                        // with state "X" and page 1 with an empty state.
                        hmiPageStates[hmiPages.Count] = currentState.ToString();
                        AddHmiPageButton(currentPageName);
                        currentState = new StringBuilder();
                    }
                    currentPageName = match.Groups[1].Value;
                }
                else if (currentPageName != null)
                {
                    currentState.AppendLine(line);
                }
            }

            if (currentPageName != null)
            {
                hmiPageStates[hmiPages.Count] = currentState.ToString();
                AddHmiPageButton(currentPageName);
            }

            // Content with no headers still ends with one blank page named "1p", so the page list
            // is never empty.
            if (hmiPages.Count == 0)
            {
                hmiPageStates[0] = "";
                AddHmiPageButton("1p");
            }

            _plusButton!.BringToFront();
            // After a load the first page always opens, and nothing from the previous canvas is
            // saved, because all slots were just replaced.
            currentHmiPageIndex = 0;

            selectedWidgets.Clear();
            undoStack.Clear();
            redoStack.Clear();

            LoadCanvasStateStr(hmiPageStates.GetValueOrDefault(0, ""));
            ReResolveHmiGrids();

            currentStateStr = GetCanvasStateStr();
            UpdatePageButtons();
        }
        // =======================================================================

        // ==================== HMI FILE SAVE / LOAD ====================

        private static string Encode(string s)
        {
            // Base64 of the UTF-8 bytes, with null treated as an empty string, so the result
            // contains no line breaks or brackets.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        private static string Decode(string s)
        {
            // Reverses Encode, and Convert.FromBase64String throws FormatException on input that
            // isn't valid base64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }


        private void SaveHmiToFile()
        {
            using var sfd = new SaveFileDialog
            {
                Filter = "HMI Layout (*.hmi)|*.hmi",
                Title = "Save HMI Layout"
            };
            if (sfd.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Writes every page in the "[PAGE:" format, and any IO failure is reported in
                    // a message box instead of being thrown.
                    File.WriteAllText(sfd.FileName, GetAllPagesStr());
                    MessageBox.Show("Saved Successfully!", "Info");
                }
                catch (Exception ex) { MessageBox.Show("Save failed: " + ex.Message, "Error"); }
            }
        }

        private void LoadHmiFromFile()
        {
            using var ofd = new OpenFileDialog
            {
                Filter = "HMI Layout (*.hmi)|*.hmi",
                Title = "Load HMI Layout"
            };
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // Errors from reading or parsing the file reach the message box here, because
                    // LoadHmiInternal does not catch them.
                    LoadHmiInternal(ofd.FileName);
                }
                catch (Exception ex) { MessageBox.Show("Load failed: " + ex.Message, "Error"); }
            }
        }

        private void LoadHmiInternal(string fullPath)
        {
            string content = File.ReadAllText(fullPath);

            // The multi-page format is detected by the header text appearing anywhere in the file.
            if (content.Contains("[PAGE:"))
            {
                LoadAllPagesData(content);
                return;
            }

            // Legacy single page file migration
            hmiPageStates[currentHmiPageIndex] = content;
            LoadCanvasStateStr(content);
            ReResolveHmiGrids();
            // Unlike a multi-page load, this keeps the undo history and adds the loaded layout as
            // a step that can be undone.
            SaveStateForUndo();
        }

        private void HmiControl_MouseDown(object? sender, MouseEventArgs e)
        {
            // Events can come from a child control inside a widget, so the owning widget is
            // resolved first.
            var widget = FindWidget(sender as Control);
            if (widget == null) return;

            var tag = widget.Tag as HmiTag;

            if (!chkEditMode.Checked) // Runtime Mode
            {
                if (e.Button == MouseButtons.Left && tag != null)
                {
                    if (tag.Type == "Button")
                    {
                        // Momentary: write ON only while held, Toggle: flip on click
                        if (tag.ActionType == "Momentary")
                            ArmMomentaryHmiButton(widget, tag);
                        else
                            ToggleHmiBit(tag);
                    }
                    else if (tag.Type == "WordBtn")
                    {
                        // The trigger time is recorded on the tag before the write is sent.
                        tag.LastTriggerTicks = DateTime.Now.Ticks;
                        TriggerWordBtn(tag);
                        var oldColor = widget.BackColor;
                        widget.BackColor = Color.Yellow;
                        // The delay's continuation is scheduled on the UI thread, so the color
                        // restore runs there and is skipped if the widget has been disposed
                        // meanwhile.
                        Task.Delay(150).ContinueWith(_ => { if (!widget.IsDisposed) widget.BackColor = oldColor; }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    else if (tag.Type == "CodeBlock")
                    {
                        // activeCodeBlocks maps a running block's tag to its cancellation source,
                        // so a click toggles the block, and red marks a stopped block.
                        if (activeCodeBlocks.ContainsKey(tag))
                        {
                            // Stop Code
                            activeCodeBlocks[tag].Cancel();
                            activeCodeBlocks.Remove(tag);
                            widget.BackColor = Color.Red;
                            widget.Text = tag.Text; // Revert text
                        }
                        else
                        {
                            // Start Code
                            StartCodeBlock(widget, tag);
                        }
                    }
                }
                return;
            }

            // Edit Mode
            widget.BringToFront();

            // A pending target pick takes the first widget clicked and is cleared after one use,
            // and that click neither selects nor drags.
            if (onTargetSelected != null)
            {
                if (widget.Tag is HmiTag t)
                {
                    onTargetSelected(t);
                    onTargetSelected = null;
                }
                return;
            }

            // Clicking an unselected widget replaces the selection, while clicking a selected one
            // keeps the group so that all of them move together.
            if (!selectedWidgets.Contains(widget))
            {
                selectedWidgets.Clear();
                selectedWidgets.Add(widget);
            }
            pnlHmiCanvas.Invalidate();

            isDragging = true;
            dragStartControlPos.Clear();
            foreach (var w in selectedWidgets)
            {
                dragStartControlPos[w] = w.Location;
            }
            // Drag offsets use screen coordinates, so they stay consistent even when the event
            // comes from a child control with its own origin.
            dragStartMousePos = Control.MousePosition;
        }

        private void HmiControl_MouseMove(object? sender, MouseEventArgs e)
        {
            if (!chkEditMode.Checked)
            {
                ((Control)sender!).Cursor = Cursors.Default;
                return;
            }

            var widget = FindWidget(sender as Control);
            if (widget == null) return;

            widget.Cursor = Cursors.SizeAll;

            if (isDragging)
            {
                Point current = Control.MousePosition;
                int dx = current.X - dragStartMousePos.X;
                int dy = current.Y - dragStartMousePos.Y;

                foreach (var w in selectedWidgets)
                {
                    // Each widget moves by the same offset from where it was at mouse-down, so
                    // positions don't drift over many move events.
                    int newX = dragStartControlPos[w].X + dx;
                    int newY = dragStartControlPos[w].Y + dy;
                    // Integer division truncates toward zero, so with snapping on 123 becomes 120
                    // and -7 becomes -5.
                    if (chkSnapGrid.Checked) { newX = (newX / 5) * 5; newY = (newY / 5) * 5; }
                    w.Left = newX;
                    w.Top = newY;
                }
                pnlHmiCanvas.Invalidate();
            }
            else if (isResizing)
            {
                Point current = Control.MousePosition;
                int dx = current.X - dragStartMousePos.X;
                int dy = current.Y - dragStartMousePos.Y;

                // Resizing changes only the first selected widget, even when several are selected.
                var mainWidget = selectedWidgets.FirstOrDefault();
                if (mainWidget == null) return;
                // Sizes are clamped to at least 10 px before snapping, so a width of 10 dragged by
                // -4 stays 10, and 17 snaps to 15.
                int newW = Math.Max(10, dragStartControlSize.Width + dx);
                int newH = Math.Max(10, dragStartControlSize.Height + dy);
                if (chkSnapGrid.Checked) { newW = (newW / 5) * 5; newH = (newH / 5) * 5; }
                mainWidget.Width = newW;
                mainWidget.Height = newH;
                pnlHmiCanvas.Invalidate();
            }
        }

        private void HmiControl_MouseUp(object? sender, MouseEventArgs e)
        {
            // One undo snapshot is taken per finished drag or resize gesture, not per move event.
            if (isDragging || isResizing) SaveStateForUndo();

            isDragging = false;
            isResizing = false;

            if (!chkEditMode.Checked)
            {
                var ctrl = FindWidget(sender as Control);
                if (ctrl != null)
                {
                    var tag = ctrl.Tag as HmiTag;
                    // Releasing the mouse ends a momentary press, though the bit may stay on for a
                    // while to meet the minimum pulse time.
                    if (tag?.Type == "Button" && tag.ActionType == "Momentary")
                        ReleaseMomentaryHmiButton(tag);
                }
                return;
            }

            if (e.Button == MouseButtons.Right && chkEditMode.Checked && selectedWidgets.Count > 0)
            {
                ShowSelectionContextMenu((Control)sender!, e.Location);
            }
        }

        private void HmiControl_Click(object? sender, EventArgs e)
        {
        }

        async Task RunScriptCodeBlock(HmiTag tag, System.Threading.CancellationToken token)
        {
            HmiScriptEngine.ScriptProgram program;
            try
            {
                // An empty script falls back to the default script, so a new block still runs
                // something.
                program = HmiScriptEngine.Parse(string.IsNullOrWhiteSpace(tag.CodeContent)
                    ? GetDefaultHmiScript()
                    : tag.CodeContent);
            }
            catch (HmiScriptEngine.ScriptParseException ex)
            {
                // A parse error is shown until the block is stopped, with the error's line number
                // clamped to at least 1, and cancelling the delay ends the loop with an exception
                // that RunCodeBlock catches.
                while (!token.IsCancellationRequested)
                {
                    UpdateCodeBlockStatus(
                        tag,
                        $"Script Error L{Math.Max(1, ex.LineNumber)}",
                        Color.OrangeRed);
                    await Task.Delay(500, token);
                }
                return;
            }

            var engine = new HmiScriptEngine();
            var context = new HmiScriptEngine.ScriptContext(ReadScriptAddressThreadSafe, WriteScriptAddressThreadSafe);
            // -2 is a starting value that can't equal a real result, not even -1 for "no branch",
            // so the first poll always sets up a branch task.
            int lastBranch = -2;
            CancellationTokenSource? branchCts = null;
            Task branchTask = Task.CompletedTask;

            try
            {
                while (!token.IsCancellationRequested)
                {
                    string diag = "Idle";
                    try
                    {
                        // Once a branch has finished successfully, the search starts after it,
                        // which cycles through branches. While a branch is still running or has
                        // failed, the search starts again at 0.
                        bool previousFinished = branchTask.Status == TaskStatus.RanToCompletion;
                        int searchStart = previousFinished && lastBranch >= 0
                            ? lastBranch + 1
                            : 0;
                        int selected = engine.SelectBranch(program, context, searchStart);
                        // If nothing after the finished branch matches, the finished branch stays
                        // selected, so no new task starts and its name stays shown.
                        if (selected < 0 && previousFinished && lastBranch >= 0)
                            selected = lastBranch;

                        diag = selected >= 0
                            ? $"{program.Branches[selected].Name} L{program.Branches[selected].LineNumber}"
                            : "No Branch";

                        // A change of branch cancels the running branch through its linked source
                        // before starting the new one, so at most one branch runs at a time.
                        // Stopping the block cancels both, because the source is linked to token.
                        if (selected != lastBranch)
                        {
                            branchCts?.Cancel();
                            branchCts?.Dispose();
                            branchCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                            lastBranch = selected;
                            branchTask = selected >= 0
                                ? engine.ExecuteBranchAsync(program, selected, context, branchCts.Token)
                                : Task.CompletedTask;
                        }

                        // A faulted branch is not restarted while it stays selected, and its error
                        // is shown again on every poll.
                        if (branchTask.IsFaulted)
                            diag = "Runtime Error: " + (branchTask.Exception?.GetBaseException().Message ?? "Unknown");
                    }
                    catch (Exception ex)
                    {
                        diag = "Runtime Error: " + ex.Message;
                    }
                    UpdateCodeBlockStatus(tag, diag, Color.Green);
                    // Branches are picked again every 200 ms, and cancelling this delay ends the
                    // loop through the finally block.
                    await Task.Delay(200, token);
                }
            }
            finally
            {
                branchCts?.Cancel();
                branchCts?.Dispose();
            }
        }

        private void UpdateCodeBlockStatus(HmiTag tag, string diag, Color color)
        {
            // Updates every canvas control whose Tag is this same tag object, compared by
            // reference.
            void ApplyStatus()
            {
                foreach (Control c in pnlHmiCanvas.Controls)
                {
                    if (c.Tag == tag)
                    {
                        c.BackColor = color;
                        c.Text = diag;
                    }
                }
            }

            if (IsDisposed)
                return;

            // Status can arrive from background tasks such as the sequence runner's callback, so
            // it is queued to the UI thread when needed.
            if (InvokeRequired)
                BeginInvoke(() => ApplyStatus());
            else
                ApplyStatus();
        }

        async Task RunSequenceCodeBlock(HmiTag tag, CancellationToken token)
        {
            // The stored sequence is deserialized, its targets are bound to the standard options,
            // and validation issues are added. Any issue stops the run before the first step, and
            // the thrown message appears as a runtime error through RunCodeBlock.
            var definition = SequenceDefinitionStore.Deserialize(tag.SequenceJson);
            var issues = SequenceTargetBinding.Bind(definition, GetSequenceTargetOptions());
            issues.AddRange(SequenceValidator.Validate(definition));

            if (issues.Count > 0)
                throw new InvalidOperationException(string.Join(" ", issues));

            var runner = new SequenceRunner();
            // The runner reads and writes through the same thread-safe address accessors as
            // scripts, and its status texts are shown on the block in green.
            await runner.RunAsync(
                definition,
                ReadScriptAddressThreadSafe,
                WriteScriptAddressThreadSafe,
                diag => UpdateCodeBlockStatus(tag, diag, Color.Green),
                token);
        }

        List<SequenceTargetOption> GetSequenceTargetOptions()
        {
            return SequenceTargetOption.CreateStandard(20);
        }

        /// <summary>
        /// As an async void method nothing can await it, so every exception is caught here and
        /// shown on the block instead of escaping.
        /// </summary>
        async void RunCodeBlock(HmiTag tag, System.Threading.CancellationToken token)
        {
            try
            {
                tag.UseScriptMode = true;
                if (string.Equals(tag.ProgramMode, "SequenceBuilder", StringComparison.OrdinalIgnoreCase))
                    await RunSequenceCodeBlock(tag, token);
                else
                    await RunScriptCodeBlock(tag, token);
            }
            catch (TaskCanceledException) { /* specific for Task.Delay */ }
            catch (OperationCanceledException) { /* Normal cancellation */ }
            catch (Exception ex)
            {
                UpdateCodeBlockStatus(tag, "Runtime Error: " + ex.Message, Color.OrangeRed);
            }
            finally
            {
                // Whether the block ends by finishing, failing or being stopped, it is taken out
                // of the active set and its widget goes back to red with its own label. The key
                // check covers the case where the stop click has already removed it.
                if (activeCodeBlocks.ContainsKey(tag))
                {
                    activeCodeBlocks.Remove(tag);
                }
                // Reset UI back to red
                foreach (var c in pnlHmiCanvas.Controls.Cast<Control>())
                {
                    if (c.Tag == tag)
                    {
                        c.BackColor = Color.Red;
                        c.Text = tag.Text;
                    }
                }
            }
        }
        private void ArmMomentaryHmiButton(Control widget, HmiTag tag)
        {
            // Only one momentary button is held at a time, so pressing a different one first
            // releases the previous one.
            if (activeMomentaryHmiTag != null && activeMomentaryHmiTag != tag)
                ReleaseActiveMomentaryHmiButton();
            activeMomentaryHmiTag = tag;
            activeMomentaryHmiControl = widget;
            activeMomentaryPressedAtUtc = DateTime.UtcNow;
            // Each press gets a new generation number, so a delayed release can tell whether the
            // same button has been pressed again since.
            momentaryPressGeneration++;
            // Capturing the mouse sends the release to this widget even if the pointer leaves it,
            // and a failure to capture is ignored.
            try { widget.Capture = true; } catch { }
            SetHmiBit(tag, true);
        }

        private void ReleaseMomentaryHmiButton(HmiTag tag)
        {
            if (activeMomentaryHmiTag == tag)
                ReleaseActiveMomentaryHmiButton();
        }

        private void ReleaseActiveMomentaryHmiButton()
        {
            // The guard stops the nested call that comes when clearing Capture below raises
            // MouseCaptureChanged.
            if (releasingMomentaryHmiButton || activeMomentaryHmiTag == null) return;

            releasingMomentaryHmiButton = true;
            var tag = activeMomentaryHmiTag;
            var widget = activeMomentaryHmiControl;
            var pressedAt = activeMomentaryPressedAtUtc;
            var pressGeneration = momentaryPressGeneration;
            activeMomentaryHmiTag = null;
            activeMomentaryHmiControl = null;

            try
            {
                if (widget is { IsDisposed: false }) widget.Capture = false;
                // The bit stays on for at least 300 ms. A release 100 ms after pressing waits
                // another 200 ms before writing false, while a release at 400 ms writes at once.
                var remaining = TimeSpan.FromMilliseconds(300) - (DateTime.UtcNow - pressedAt);
                if (remaining > TimeSpan.Zero)
                    _ = ReleaseMomentaryAfterMinimumAsync(tag, pressGeneration, remaining);
                else
                    SetHmiBit(tag, false);
            }
            finally { releasingMomentaryHmiButton = false; }
        }

        private async Task ReleaseMomentaryAfterMinimumAsync(
            HmiTag tag, long pressGeneration, TimeSpan remaining)
        {
            try
            {
                await Task.Delay(remaining);
                // The delayed release is dropped if the form is going away, or if the same tag has
                // since been pressed again and is still held, so that it doesn't cut the newer
                // press short.
                if (IsDisposed || Disposing || pressGeneration != momentaryPressGeneration && activeMomentaryHmiTag == tag) return;
                // The delay may resume off the UI thread, so the write is queued, and exceptions
                // from a form closing during the wait are ignored.
                if (InvokeRequired) BeginInvoke(() => SetHmiBit(tag, false));
                else SetHmiBit(tag, false);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private void HmiControl_MouseCaptureChanged(object? sender, EventArgs e)
        {
            if (releasingMomentaryHmiButton || sender is not Control capturedControl) return;
            var widget = FindWidget(capturedControl);
            // A held momentary widget that loses capture, for example when focus moves to another
            // window, is released as if the mouse had been let go.
            if (widget != null && widget == activeMomentaryHmiControl && !widget.Capture)
                ReleaseActiveMomentaryHmiButton();
        }

        private void TriggerWordBtn(HmiTag tag)
        {
            if (tag.UseMultiTarget && !string.IsNullOrEmpty(tag.MultiTargetInfo))
            {
                // Multi-target data is a ";"-separated list, each entry naming a target and a
                // value. Entries that fail to parse are skipped, and the rest are written in
                // order.
                string[] entries = tag.MultiTargetInfo.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var entry in entries)
                {
                    if (TryParseMultiTargetEntry(entry, out var tgtTag, out string val, out _))
                    {
                        WriteHmiWord(tgtTag, val);
                    }
                }
            }
            else
            {
                // With multi-target off or empty, the button writes its own WriteValue to its own
                // address.
                WriteHmiWord(tag, tag.WriteValue);
            }
        }
    }
}
