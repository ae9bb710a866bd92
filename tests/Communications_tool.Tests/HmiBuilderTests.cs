/*
 * The "HMI (Builder)" tab driven as a user drives it: the main window is shown under Xvfb, its
 * buttons are clicked and its boxes typed into. Mouse and key input is raised through the
 * controls' own On* methods (drags also move the real pointer, which the drag code reads).
 * Message boxes, file dialogs and the settings windows are answered from a timer while their
 * modal loop runs; context menus are found among Mono's open tool strips.
 */
using System.Diagnostics;
using System.Reflection;

namespace Communications_tool.Tests;

/// <summary>
/// Drives Form1's HMI builder tab the way a user would, through reflection: WithForm opens the
/// window on its last tab and hands over the canvas panel. Helpers read private state (hmiPages,
/// selectedWidgets, undoStack, hmiGridMap) and call protected On* handlers and ProcessCmdKey. Any
/// window that opens modally is answered by WhenOpen, which must be armed before the action that
/// opens it, because its timer fires inside that modal loop. Errors raised there go to Fail, which
/// records the first one and closes the other windows so the modal call returns. WithForm rethrows
/// it after the body. The tests cover pages, widget editing and undo, the settings dialog, save and
/// load, runtime grid binding, script and sequence blocks, and protocol binding.
/// </summary>
public class HmiBuilderTests
{
    /// <summary>
    /// Reaches both private and public instance members, which the reflection helpers below need.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    [Fact]
    public void MainWindowOpensWithItsTabsAndTheDefaultPageSet() => WithForm((form, canvas) =>
    {
        var tabs = Ui.Field<TabControl>(form, "tabControl");
        Assert.Equal(new[] { "Modbus TCP", "EtherNet/IP", "MC", "TCP/IP Socket", "Virtual Bus", "HMI (Builder)" },
            tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
        // The default page layout is carried as an embedded resource of the app's assembly.
        Assert.Contains("Communications_tool.DefaultHmi.hmi", typeof(Form1).Assembly.GetManifestResourceNames());
        Assert.Equal("1p", Pages(form).Single().name);
        Assert.Empty(canvas.Controls);
        // One grid per data area, looked up by keys such as "[EIP] Read (OutW)".
        Assert.Equal(10, Ui.Field<Dictionary<string, DataGridView>>(form, "hmiGridMap").Count);
    });

    [Fact]
    public void PagesAreAddedSwitchedRenamedAndDeleted() => WithForm((form, canvas) =>
    {
        // "+" adds a page and opens it, so the Lamp added next goes on 2p; the second "+" then
        // opens the empty 3p.
        Ui.Find<Button>(form, "+").PerformClick();
        Add(form, "Lamp");
        Ui.Find<Button>(form, "+").PerformClick();
        Assert.Equal(new[] { "1p", "2p", "3p" }, Pages(form).Select(p => p.name));
        Assert.Empty(canvas.Controls);
        Pages(form)[1].btn.PerformClick();
        Assert.Equal("Lamp", Tag(canvas.Controls[0]).Type);
        // CornflowerBlue marks the open page's button.
        Assert.Equal(Color.CornflowerBlue, Pages(form)[1].btn.BackColor);

        // Armed before the right-click, because the rename dialog opens modally from the menu
        // click.
        WhenOpen("Rename Page", d => { Ui.All<TextBox>(d).Single().Text = "Main"; Ui.Find<Button>(d, "OK").PerformClick(); });
        Mouse(Pages(form)[1].btn, "MouseUp", 5, 5, MouseButtons.Right);
        Menu("Rename");
        Assert.Equal("Main", Pages(form)[1].btn.Text);

        // Deleting a page before the open one keeps the open page, with its unsaved edits.
        Add(form, "Word");
        // The confirm box is armed before the page's menu opens; the Word was added to the open
        // page Main, before 1p is deleted.
        Answer("Confirm", "Yes");
        Mouse(Pages(form)[0].btn, "MouseUp", 5, 5, MouseButtons.Right);
        Menu("Delete Page");
        Assert.Equal(new[] { "Main", "3p" }, Pages(form).Select(p => p.btn.Text));
        // New widgets go to index 0 of the canvas controls, so the later Word comes before the
        // Lamp.
        Assert.Equal(new[] { "Word", "Lamp" }, canvas.Controls.Cast<Control>().Select(c => Tag(c).Type));
        Assert.Equal(Color.CornflowerBlue, Pages(form)[0].btn.BackColor);
    });

    [Fact]
    public void WidgetsAreAddedMovedResizedCopiedAndUndoneOneGestureAtATime() => WithForm((form, canvas) =>
    {
        Edit(form, true);
        foreach (string type in new[] { "Lamp", "Button", "Word", "WordBtn", "Text", "CodeBlock" }) Add(form, type);
        // Each new widget is inserted at index 0, so the order is the reverse of the order they
        // were added.
        Assert.Equal(new[] { "CodeBlock", "Text", "WordBtn", "Word", "Button", "Lamp" }, canvas.Controls.Cast<Control>().Select(c => Tag(c).Type));
        Assert.Single(canvas.Controls[3].Controls.OfType<TextBox>());
        // Every type but Word is a Label, and Word holds a TextBox instead.
        Assert.Equal(5, canvas.Controls.OfType<Label>().Count());

        var w = canvas.Controls[0];
        Point at = w.Location;
        int undos = Undos(form);
        // With snapping off, the drag moves the widget by exactly (23, 12).
        Drag(w, 10, 10, 23, 12);
        Assert.Equal(new Point(at.X + 23, at.Y + 12), w.Location);
        Ui.Field<CheckBox>(form, "chkSnapGrid").Checked = true;
        Drag(w, 10, 10, 7, 9);
        // The second drag brings the total to (30, 21) from the start, which is then floored to a
        // multiple of 5. For example, a start of (20, 20) ends at (50, 40).
        Assert.Equal(new Point((at.X + 30) / 5 * 5, (at.Y + 21) / 5 * 5), w.Location);
        Point snapped = w.Location;
        Key(form, Keys.Right); Key(form, Keys.Right); Key(form, Keys.Down);
        Raise(form, "KeyUp", new KeyEventArgs(Keys.Down));
        // With the grid on, each arrow key moves 5 pixels, and the moves until KeyUp count as one
        // undo step.
        Assert.Equal(new Point(snapped.X + 10, snapped.Y + 5), w.Location);
        Size size = w.Size;
        // A press 2 pixels inside the bottom-right corner resizes the widget instead of moving it,
        // and the new size snaps to 5.
        Drag(w, w.Width - 2, w.Height - 2, 12, 8);
        Assert.Equal(new Size((size.Width + 12) / 5 * 5, (size.Height + 8) / 5 * 5), w.Size);
        // Four steps: two drags, the keyboard move and the resize.
        Assert.Equal(undos + 4, Undos(form));

        Key(form, Keys.Control | Keys.Z);
        Assert.Equal(size, canvas.Controls[0].Size);
        Key(form, Keys.Control | Keys.Z);
        // The second undo takes back the whole keyboard move, not just its last key.
        Assert.Equal(snapped, canvas.Controls[0].Location);
        Key(form, Keys.Control | Keys.Y);
        Assert.Equal(new Point(snapped.X + 10, snapped.Y + 5), canvas.Controls[0].Location);

        // Copy, paste and delete by keys, then by the right-click menu.
        w = canvas.Controls[3];
        // A left click selects the Word widget, so the copy keys act on it.
        Mouse(w, "MouseDown", 5, 5); Mouse(w, "MouseUp", 5, 5);
        Key(form, Keys.Control | Keys.C); Key(form, Keys.Control | Keys.V);
        Assert.Equal(7, canvas.Controls.Count);
        var copy = Selected(form).Single();
        // The pasted copy keeps the size, moves down and right by 10, and becomes the only
        // selected widget.
        Assert.Equal(("Word", new Rectangle(w.Left + 10, w.Top + 10, w.Width, w.Height)), (Tag(copy).Type, copy.Bounds));
        Key(form, Keys.Delete);
        Assert.Equal(6, canvas.Controls.Count);
        // The right-click menu opens on MouseUp; the MouseDown before it is part of the gesture.
        Mouse(w, "MouseDown", 5, 5, MouseButtons.Right); Mouse(w, "MouseUp", 5, 5, MouseButtons.Right);
        Menu("Copy");
        Mouse(w, "MouseDown", 5, 5, MouseButtons.Right); Mouse(w, "MouseUp", 5, 5, MouseButtons.Right);
        Menu("Paste");
        Assert.Equal(7, canvas.Controls.Count);
        copy = Selected(form).Single();
        Mouse(copy, "MouseDown", 5, 5, MouseButtons.Right); Mouse(copy, "MouseUp", 5, 5, MouseButtons.Right);
        Menu("Delete");
        Assert.Equal(6, canvas.Controls.Count);
        // Deleting disposes the control, not just removes it.
        Assert.True(copy.IsDisposed);
    });

    [Fact]
    public void SettingsDialogAppliesTheBindingAndOptionsAsOneUndoStepAndRefusesBadValues() => WithForm((form, canvas) =>
    {
        Edit(form, true);
        var lamp = Add(form, "Lamp");
        var button = Add(form, "Button");
        var word = Add(form, "Word");
        int undos = Undos(form);
        // The bit Out[530] in a word that starts at Out[528] gives BitIndex 530−528 = 2, and the
        // lamp's text shows that bit.
        WhenOpen("Widget Settings", d => { Pick(d, "Address:", "OutW[33] (Out[528]~)"); Pick(d, "Bit Index:", "Out[530]"); Ok(d); });
        Raise(lamp, "DoubleClick", EventArgs.Empty);
        Assert.Equal(("OutW[33] (Out[528]~)", 2, "Out[530]"), (Tag(lamp).IdKey, Tag(lamp).BitIndex, lamp.Text));
        WhenOpen("Widget Settings", d => { Pick(d, "Action Type:", "Momentary"); Ok(d); });
        Raise(button, "DoubleClick", EventArgs.Empty);
        Assert.Equal("Momentary", Tag(button).ActionType);
        WhenOpen("Widget Settings", d =>
        {
            Ui.Find<CheckBox>(d, "Read Only").Checked = true;
            Pick(d, "Data Type:", "Int32");
            Pick(d, "Address:", "InW[33] (In[528]~)");
            Pick(d, "Display Type:", "Hex");
            Ui.Find<CheckBox>(d, "Show Address + Text").Checked = true;
            Pick(d, "Alignment:", "Right");
            ((TextBox)Row(d, "Widget Text:")).Text = "Speed";
            Ok(d);
        });
        // The caption is a child of the Word widget.
        Raise(word.Controls.OfType<Label>().Single(), "DoubleClick", EventArgs.Empty);
        // The double-click was raised on the caption label, a child of the widget, and it still
        // opened the widget's settings.
        var tag = Tag(word);
        // GridKey follows the chosen Address: an InW address selects the "[EIP] Write (InW)" grid.
        Assert.Equal(("[EIP] Write (InW)", "InW[33] (In[528]~)", "Int32", "Hex", true, ContentAlignment.MiddleRight),
            (tag.GridKey, tag.IdKey, tag.DataType, tag.DisplayFormat, tag.IsReadOnly, tag.TextAlign));
        // With "Show Address + Text", the caption is the address without its "(In[…]~)" part, a
        // newline, then the text.
        Assert.Equal("InW[33]\nSpeed", word.Controls.OfType<Label>().Single().Text);
        Assert.True(word.Controls.OfType<TextBox>().Single().ReadOnly);
        // Three dialogs gave three undo steps, each one applying all its options at once.
        Assert.Equal(undos + 3, Undos(form));

        // A word button's window is modeless: a bad BitField or write value is refused with a
        // message, then a multi-write target is picked with "Set" and a click on a widget.
        var wordBtn = Add(form, "WordBtn");
        // The undo count is taken here so the refused OKs below can be shown to add nothing.
        undos = Undos(form);
        Raise(wordBtn, "DoubleClick", EventArgs.Empty);
        var dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Widget Settings");
        Pick(dialog, "Data Type:", "BitField");
        ((TextBox)Row(dialog, "Start Bit:")).Text = "In[14]";
        ((NumericUpDown)Row(dialog, "Length:")).Value = 4;
        var seen = new List<string>();
        // Armed for each OK separately, since each refusal shows its own message box.
        Answer("BitField", "OK", seen);
        Ok(dialog);
        ((TextBox)Row(dialog, "Start Bit:")).Text = "In[512]";
        // In[512] is bit 0 of word 32, shown as In[512:0]; In[14] with length 4 would take bits 14
        // to 17 and cross bit 16.
        Assert.Equal("In[512:0]", Row(dialog, "Preview:").Text);
        ((TextBox)Row(dialog, "Write Value:")).Text = "16";
        Answer("BitField", "OK", seen);
        Ok(dialog);
        // A 4-bit field holds 0 to 15, so 16 is refused.
        Assert.Equal(new[] { "BitField cannot cross a Word boundary.", "Write Value must be 0 ~ 15 for this BitField." }, seen);
        // A refused OK leaves the tag and the undo stack as they were.
        Assert.Equal(("UInt16", undos), (Tag(wordBtn).DataType, Undos(form)));

        Pick(dialog, "Data Type:", "UInt16");
        Ui.Find<CheckBox>(dialog, "Multiple Write (Max 10)").Checked = true;
        // "Set" waits for the next widget click on the canvas to pick that widget's binding as a
        // target.
        Ui.All<Button>(dialog).First(b => b.Text == "Set").PerformClick();
        Mouse(lamp, "MouseDown", 5, 5); Mouse(lamp, "MouseUp", 5, 5);
        var rows = Ui.All<TextBox>(dialog).Where(t => t.Parent is TableLayoutPanel { ColumnCount: 3 }).ToList();
        // The lamp's bit address comes into the first row, and the second row takes the value to
        // write.
        Assert.Equal("Out[530]", rows[0].Text);
        rows[1].Text = "7";
        Ok(dialog);
        Assert.False(dialog.Visible);
        // The entry is GridKey|IdKey|DataType|BitIndex|1|value, with the lamp's bit index 2 and
        // value 7. The write value "16" typed earlier is valid for UInt16.
        Assert.Equal(("16", true, "[EIP] Read (OutW)|OutW[33] (Out[528]~)|UInt16|2|1|7"),
            (Tag(wordBtn).WriteValue, Tag(wordBtn).UseMultiTarget, Tag(wordBtn).MultiTargetInfo));
        // The modeless window is hidden on OK, not closed, and its changes are a single undo step.
        Assert.Equal(undos + 1, Undos(form));
    });

    [Fact]
    public void LayoutsAreSavedAndLoadedThroughTheFileDialogs() => WithForm((form, canvas) =>
    {
        // A unique temporary folder keeps runs from sharing files, and finally removes it.
        string dir = Path.Combine(Path.GetTempPath(), "hmi-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string multi = Path.Combine(dir, "two.hmi"), single = Path.Combine(dir, "one.hmi");
            Add(form, "Lamp");
            Ui.Find<Button>(form, "+").PerformClick();
            Add(form, "Word");
            // The text holds a page-header-like prefix and a newline, to show that widget text is
            // not read as a page break.
            Tag(Add(form, "Text")).Text = "[PAGE:x] line\nnext";
            // GetCanvasStateStr writes only the open page, without any [PAGE:] headers.
            File.WriteAllText(single, (string)Call(form, "GetCanvasStateStr")!);
            // Both the save dialog and the Info box that follows are armed before the Save click.
            FileDialog("Save HMI Layout", "Save", multi);
            Answer("Info", "OK");
            Ui.Find<Button>(form, "Save").PerformClick();
            // A multi-page save writes one [PAGE:name] line per page, in page order.
            Assert.Equal(new[] { "[PAGE:1p]", "[PAGE:2p]" }, File.ReadAllLines(multi).Where(l => l.StartsWith("[PAGE:")));

            Pages(form)[0].btn.PerformClick();
            FileDialog("Load HMI Layout", "Open", multi);
            Ui.Find<Button>(form, "Load").PerformClick();
            Assert.Equal(new[] { "1p", "2p" }, Pages(form).Select(p => p.name));
            // Loading restores the pages and shows the first, so the canvas holds 1p's Lamp.
            Assert.Equal(new[] { "Lamp" }, canvas.Controls.Cast<Control>().Select(c => Tag(c).Type));

            // A page without headers loads into the open page as one step that can be undone.
            FileDialog("Load HMI Layout", "Open", single);
            // A file without headers replaces only the open page's widgets; the page count stays
            // at 2.
            Ui.Find<Button>(form, "Load").PerformClick();
            Assert.Equal(2, Pages(form).Count);
            Assert.Equal("[PAGE:x] line\nnext", Tag(canvas.Controls[0]).Text);
            Edit(form, true);
            // Edit mode is on before Ctrl+Z, and one undo brings back the page as it was before
            // the load.
            Key(form, Keys.Control | Keys.Z);
            Assert.Equal(new[] { "Lamp" }, canvas.Controls.Cast<Control>().Select(c => Tag(c).Type));
        }
        finally { Directory.Delete(dir, true); }
    });

    [Fact]
    public void RuntimeWidgetsShowAndWriteTheGridValues() => WithForm((form, canvas) =>
    {
        var lamp = Add(form, "Lamp");
        var word = Add(form, "Word");
        var read = Grid(form, "[EIP] Read (OutW)");
        var write = Grid(form, "[EIP] Write (InW)");
        var tag = Tag(word);
        // Shown pumps 250 ms so the periodic refresh can copy the grid value into the box.
        string Shown() { Ui.Pump(250); return word.Controls.OfType<TextBox>().Single().Text; }

        read.Rows[0].Cells[2].Value = "1";
        // New widgets bind to the first read row by default: "1" there lights the lamp.
        Assert.True(Ui.PumpUntil(() => lamp.BackColor == Color.LimeGreen, 2000), "lamp");
        read.Rows[0].Cells[2].Value = "4660";
        read.Rows[1].Cells[2].Value = "16256";
        // Row 0 holds 4660 (0x1234) and row 1 holds 16256 (0x3F80).
        Assert.Equal("4660", Shown());
        // An exact id wins over an earlier row that holds the key as a word.
        var ids = (read.Rows[0].Cells[1].Value, read.Rows[1].Cells[1].Value, tag.IdKey);
        (read.Rows[0].Cells[1].Value, read.Rows[1].Cells[1].Value, tag.IdKey) = ("Speed (OutW[33])", "OutW[33]", "OutW[33]");
        // Row 0's id only contains "OutW[33]", while row 1's id equals it, so row 1's 16256 is
        // shown.
        Assert.Equal("16256", Shown());
        (read.Rows[0].Cells[1].Value, read.Rows[1].Cells[1].Value, tag.IdKey) = ids;
        // Bit 0 of 0x1234 is 0, so with the ids put back the lamp goes off.
        Assert.Equal(Color.DarkGray, lamp.BackColor);
        tag.DisplayFormat = "Hex";
        Assert.Equal("0x1234", Shown());
        (tag.IdKey, tag.DataType) = ("OutB[65]", "UInt8");
        // OutB[65] is byte 65, the high byte of word 32 (65 = 2×32+1), which is 0x12 of 0x1234.
        Assert.Equal("0x12", Shown());
        (tag.IdKey, tag.DataType, tag.BitIndex, tag.BitLength) = ("OutW[32]", "BitField", 4, 8);
        // Bits 4 to 11 of 0x1234 are (0x1234 >> 4) & 0xFF = 0x23.
        Assert.Equal("0x23", Shown());
        (tag.DisplayFormat, tag.DataType) = ("Dex", "Int32");
        // Int32 puts the next row in the high word: 16256×65536+4660 = 0x3F801234 = 1065357876.
        Assert.Equal((16256 * 65536 + 4660).ToString(), Shown());
        tag.DataType = "Float";
        // Float reads the same 32 bits as a single, about 1.001, formatted "0.000".
        Assert.Equal(BitConverter.ToSingle(BitConverter.GetBytes(16256 * 65536 + 4660), 0).ToString("0.000"), Shown());

        var button = Add(form, "Button");
        Mouse(button, "MouseDown", 5, 5); Mouse(button, "MouseUp", 5, 5);
        // Writes go to the last column of the write grid, and a toggle button flips it 1 then 0.
        Assert.Equal("1", Cell(write, 0));
        Mouse(button, "MouseDown", 5, 5); Mouse(button, "MouseUp", 5, 5);
        Assert.Equal("0", Cell(write, 0));
        Tag(button).ActionType = "Momentary";
        var clock = Stopwatch.StartNew();
        Mouse(button, "MouseDown", 5, 5);
        Assert.Equal("1", Cell(write, 0));
        Mouse(button, "MouseUp", 5, 5);
        Assert.Equal("1", Cell(write, 0));
        Assert.True(Ui.PumpUntil(() => Cell(write, 0) == "0", 2000), "momentary");
        // A momentary button holds 1 after release and falls back to 0 no sooner than 300 ms after
        // the press.
        Assert.True(clock.ElapsedMilliseconds >= 300);

        var input = Add(form, "Word");
        (Tag(input).GridKey, Tag(input).IdKey) = ("[EIP] Write (InW)", "InW[35] (In[560]~)");
        var box = input.Controls.OfType<TextBox>().Single();
        box.Text = "0x10";
        Raise(box, "KeyDown", new KeyEventArgs(Keys.Enter));
        // InW[35] is row 35−32 = 3, and Enter writes "0x10" as the decimal 16.
        Assert.Equal("16", Cell(write, 3));

        var wordBtn = Add(form, "WordBtn");
        Tag(wordBtn).WriteValue = "1234";
        Mouse(wordBtn, "MouseDown", 5, 5);
        // A word button writes its value on press and turns yellow.
        Assert.Equal(("1234", Color.Yellow), (Cell(write, 0), wordBtn.BackColor));
        (Tag(wordBtn).UseMultiTarget, Tag(wordBtn).MultiTargetInfo) =
            (true, "[EIP] Write (InW)|InW[33] (In[528]~)|UInt16|0|1|7;[EIP] Write (InW)|InW[34]|8");
        // The multi-target list is separated by ";" and writes 7 to InW[33] (row 1) and 8 to
        // InW[34] (row 2).
        Mouse(wordBtn, "MouseDown", 5, 5);
        Assert.Equal(("7", "8"), (Cell(write, 1), Cell(write, 2)));
    });

    [Fact]
    public void ScriptBlockIsEditedCheckedRunAndStopped() => WithForm((form, canvas) =>
    {
        Edit(form, true);
        var block = Add(form, "CodeBlock");
        Raise(block, "DoubleClick", EventArgs.Empty);
        var dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Widget Settings");
        var editor = Ui.All<RichTextBox>(dialog).Single();
        var status = Ui.All<Label>(dialog).Single(l => l.Text.StartsWith("Line "));
        editor.Text = "If Out[512] == OFF\r\n    In[513] = \r\nEndIf;";
        Assert.True(Ui.PumpUntil(() => status.Text.Contains("Error L2")), status.Text);
        var seen = new List<string>();
        Answer("Script", "OK", seen);
        Ok(dialog);
        Assert.StartsWith("Script Error L2", seen.Single());
        // OK is refused with the script error, and the dialog stays open.
        Assert.True(dialog.Visible);

        // Scrolled down, the gutter starts at the first visible line.
        editor.Text = string.Join("\r\n", Enumerable.Repeat("# note", 60));
        // 60 lines, with the caret at the end, force the editor to scroll.
        editor.Select(editor.TextLength, 0);
        editor.ScrollToCaret();
        var gutter = Ui.All<Label>(editor.Parent).Single();
        int First() => editor.GetLineFromCharIndex(editor.GetCharIndexFromPosition(Point.Empty)) + 1;
        // The gutter label's first number must match the editor's first visible line.
        Assert.True(Ui.PumpUntil(() => First() > 1 && gutter.Text.StartsWith(First() + Environment.NewLine)), gutter.Text);
        editor.Select(0, 0);
        editor.ScrollToCaret();

        editor.Text = "If Out[512] == OFF\r\n    In[513] = ON;\r\n    Delay T[5];\r\nEndIf;";
        Assert.True(Ui.PumpUntil(() => status.Text.EndsWith("Script OK")));
        editor.Select(0, 2);
        // The keyword "If" is coloured blue.
        Assert.Equal(Color.Blue, editor.SelectionColor);
        editor.Select("If Out[51".Length, 0);
        // Ctrl+Space after "Out[51" opens a completion list that offers Out[512].
        Raise(editor, "KeyDown", new KeyEventArgs(Keys.Control | Keys.Space));
        Assert.Contains("Out[512]", Ui.All<ListBox>(dialog).Single(l => l.Visible).Items.Cast<string>());
        Ok(dialog);
        Assert.False(dialog.Visible);

        Edit(form, false);
        Mouse(block, "MouseDown", 5, 5);
        var write = Grid(form, "[EIP] Write (InW)");
        // Out[512] starts OFF, so In[513], bit 1 of InW[32], is set and row 0 becomes 2. The block
        // text shows the running line, and green marks the run.
        Assert.True(Ui.PumpUntil(() => Cell(write, 0) == "2" && block.Text == "If L1"));
        Assert.Equal(Color.Green, block.BackColor);
        Mouse(block, "MouseDown", 5, 5);
        Ui.Pump(300);
        // A second press stops the script: the block turns red and shows its type again.
        Assert.Equal((Color.Red, "CodeBlock"), (block.BackColor, block.Text));
    });

    [Fact]
    public void SequenceBlockIsBuiltRunWithStatisticsAndRefusedWhenItsTargetIsMissing() => WithForm((form, canvas) =>
    {
        Edit(form, true);
        var block = Add(form, "CodeBlock");
        Raise(block, "DoubleClick", EventArgs.Empty);
        var dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Widget Settings");
        WhenOpen("Sequence Builder", b =>
        {
            // The builder makes 2 cycles of an IO ON of In[513] and a 0.4 s delay.
            Ui.Field<NumericUpDown>(b, "cycleCountBox").Value = 2;
            Ui.Find<Button>(b, "Add").PerformClick();
            Ui.Field<ComboBox>(b, "actionBox").SelectedItem = "IO ON";
            Ui.Field<TextBox>(b, "ioAddressBox").Text = "In[513]";
            Ui.Find<Button>(b, "Add").PerformClick();
            Ui.Field<ComboBox>(b, "actionBox").SelectedItem = "Delay";
            Ui.Field<NumericUpDown>(b, "delayBox").Value = 0.4m;
            Ui.Find<Button>(b, "OK").PerformClick();
        });
        Ui.Find<Button>(dialog, "Open Sequence Builder").PerformClick();
        var editor = Ui.All<RichTextBox>(dialog).Single();
        // In sequence mode the generated code is shown read-only, and it matches the stored
        // CodeContent.
        Assert.Equal(("SequenceBuilder", true), (Tag(block).ProgramMode, editor.ReadOnly));
        Assert.Equal(Tag(block).CodeContent, editor.Text);
        Ok(dialog);
        Assert.False(dialog.Visible);

        Edit(form, false);
        Mouse(block, "MouseDown", 5, 5);
        var write = Grid(form, "[EIP] Write (InW)");
        // After running, the block shows a cycle count and an average time.
        Assert.True(Ui.PumpUntil(() => block.Text.Contains("Cycle 2/2") && block.Text.Contains("Avg")), block.Text);
        Assert.Equal("2", Cell(write, 0));
        // Red marks the end of the sequence.
        Assert.True(Ui.PumpUntil(() => block.BackColor == Color.Red));

        Edit(form, true);
        // The sequence moves to process 99, which OK refuses because that target is not available.
        Tag(block).SequenceJson = "{\"Steps\":[{\"Action\":\"Move\",\"Process\":99,\"Position\":\"Pos1\"},{\"Action\":\"Delay\"}]}";
        Raise(block, "DoubleClick", EventArgs.Empty);
        dialog = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Widget Settings");
        var seen = new List<string>();
        Answer("Sequence Builder", "OK", seen);
        Ok(dialog);
        Assert.StartsWith("Step 1: Move target P99 Pos1 is not available.", seen.Single());
        // The refused dialog stays open, so it is closed here.
        dialog.Close();
    });

    [Fact]
    public void NewWidgetsBindToTheConnectedProtocolAndFollowTheVirtualBus() => WithForm((form, canvas) =>
    {
        var word = Add(form, "Word");
        Set(form, "isModbusConnected", true);
        // A Modbus connection binds a new Lamp to "[Modbus] Read Coils" at Out[512]; the new
        // widget is at canvas index 0.
        Assert.Equal(("[Modbus] Read Coils", "Out[512]"), (Tag(Add(form, "Lamp")).GridKey, Tag(canvas.Controls[0]).IdKey));
        Set(form, "isModbusConnected", false);
        Set(form, "isMcConnected", true);
        // With MC connected instead, a new Button binds to "[MC] Write (D)".
        Assert.Equal("[MC] Write (D)", Tag(Add(form, "Button")).GridKey);
        Set(form, "isMcConnected", false);
        Set(form, "isVirtualBusConnected", true);
        try
        {
            Assert.Equal("[Virtual Bus] Read (OutW)", Tag(Add(form, "Lamp")).GridKey);
            Grid(form, "[Virtual Bus] Read (OutW)").Rows[0].Cells[2].Value = "77";
            Assert.True(Ui.PumpUntil(() => word.Controls.OfType<TextBox>().Single().Text == "77"));
            // Once the Virtual Bus is connected, the Word added earlier follows it and shows the
            // bus value 77.
            Assert.Equal("[Virtual Bus] Read (OutW)", Tag(word).GridKey);
        }
        finally { Set(form, "isVirtualBusConnected", false); }
    });

    // ---- Driving the window ----

    // Failures inside a modal loop (a timer's action, an event handler) are kept here, and the
    // windows they leave open are closed, so a test fails instead of hanging.
    static Exception? loopFailure;

    static void WithForm(Action<Form1, Panel> body) => Ui.Run(() =>
    {
        var form = new Form1();
        loopFailure = null;
        // Exceptions from event handlers on the UI thread reach Fail through ThreadException,
        // instead of being lost inside a modal loop.
        ThreadExceptionEventHandler onError = (s, e) => Fail(e.Exception);
        Application.ThreadException += onError;
        try
        {
            form.Show();
            var tabs = Ui.Field<TabControl>(form, "tabControl");
            // The HMI builder is the last tab, and its page list fills only once the tab is shown.
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Last();
            Assert.True(Ui.PumpUntil(() => Pages(form).Count == 1));
            body(form, Ui.Field<Panel>(form, "pnlHmiCanvas"));
            // A failure recorded during a modal loop fails the test after the body returns.
            if (loopFailure != null) throw loopFailure;
        }
        finally
        {
            form.Close();
            // Waits up to 3 s for the close to finish, then disposes anyway and unhooks the
            // handler so later tests are unaffected.
            Ui.PumpUntil(() => form.IsDisposed, 3000);
            form.Dispose();
            Application.ThreadException -= onError;
        }
    });

    static void Fail(Exception error)
    {
        // Only the first failure is kept; closing every window but Form1 ends any modal loop still
        // open.
        loopFailure ??= error;
        foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f is not Form1).ToList()) f.Close();
    }

    static List<(Button btn, string name)> Pages(Form1 form) => Ui.Field<List<(Button btn, string name)>>(form, "hmiPages");
    static List<Control> Selected(Form1 form) => Ui.Field<List<Control>>(form, "selectedWidgets");
    static int Undos(Form1 form) => Ui.Field<Stack<string>>(form, "undoStack").Count;
    static HmiTag Tag(Control widget) => (HmiTag)widget.Tag;
    static void Edit(Form1 form, bool on) => Ui.Field<CheckBox>(form, "chkEditMode").Checked = on;
    static DataGridView Grid(Form1 form, string key) => Ui.Field<Dictionary<string, DataGridView>>(form, "hmiGridMap")[key];
    /// <summary>
    /// Reads a row's last column, where values are written, as a string, with "" for a null cell.
    /// </summary>
    static string Cell(DataGridView grid, int row) => grid.Rows[row].Cells[grid.Columns.Count - 1].Value?.ToString() ?? "";
    static void Set(object owner, string field, object value) => owner.GetType().GetField(field, Any)!.SetValue(owner, value);
    static object? Call(object owner, string method, params object[] args) => owner.GetType().GetMethod(method, Any)!.Invoke(owner, args);

    static Control Add(Form1 form, string type)
    {
        // The new widget becomes the sole selection, which is how it is returned.
        Ui.Find<Button>(form, "Add " + type).PerformClick();
        return Selected(form).Single();
    }

    static void Raise(Control c, string evt, EventArgs e) =>
        typeof(Control).GetMethod("On" + evt, Any, null, new[] { e.GetType() }, null)!.Invoke(c, new object[] { e });

    static void Mouse(Control c, string evt, int x, int y, MouseButtons button = MouseButtons.Left) =>
        Raise(c, evt, new MouseEventArgs(button, 1, x, y, 0));

    /// <summary>
    /// Calls the form's ProcessCmdKey with an empty Message, the same path the shortcut keys take.
    /// </summary>
    static void Key(Form1 form, Keys keys) => Call(form, "ProcessCmdKey", new Message(), keys);

    /// <summary>The drag code reads the real pointer, so it is moved along with the events.</summary>
    static void Drag(Control c, int x, int y, int dx, int dy)
    {
        Point start = c.PointToScreen(new Point(x, y));
        Cursor.Position = start;
        // The pauses let the pointer move settle before the matching event is raised.
        Ui.Pump(30);
        Mouse(c, "MouseDown", x, y);
        Cursor.Position = new Point(start.X + dx, start.Y + dy);
        Ui.Pump(30);
        Mouse(c, "MouseMove", x + dx, y + dy);
        Mouse(c, "MouseUp", x + dx, y + dy);
    }

    /// <summary>
    /// Runs the action once a window with this title is shown (message boxes apart), from inside
    /// the modal loop of whatever opens it.
    /// </summary>
    static void WhenOpen(string title, Action<Form> act, bool messageBox = false)
    {
        // Polls every 50 ms. After 10 s without the window, the action is still called once and
        // gets an exception that goes to Fail.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        var clock = Stopwatch.StartNew();
        timer.Tick += (s, e) =>
        {
            var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x =>
                x.Text == title && x.Visible && (x.GetType().Name == "MessageBoxForm") == messageBox);
            if (f == null && clock.ElapsedMilliseconds < 10000) return;
            // The timer is disposed before the action runs, so each arm runs at most once.
            timer.Dispose();
            try { act(f ?? throw new InvalidOperationException($"No window '{title}' opened.")); }
            catch (Exception ex) { Fail(ex); }
        };
        timer.Start();
    }

    static void Answer(string title, string button, List<string>? seen = null) => WhenOpen(title, box =>
    {
        // The message text is read from the message box's private field and collected for the
        // test.
        seen?.Add((string)box.GetType().GetField("msgbox_text", Any)!.GetValue(box)!);
        Ui.Find<Button>(box, button).PerformClick();
    }, messageBox: true);

    static void FileDialog(string title, string button, string path) => WhenOpen(title, d =>
    {
        // The file name box is the plain ComboBox whose text is not the "HMI Layout" filter.
        Ui.All<ComboBox>(d).First(c => c.GetType() == typeof(ComboBox) && !c.Text.StartsWith("HMI Layout")).Text = path;
        Ui.Find<Button>(d, button).PerformClick();
    });

    /// <summary>Clicks an item of the context menu that is open.</summary>
    static void Menu(string item)
    {
        // ToolStripManager keeps every tool strip as a weak reference, and the last visible
        // context menu is the one just opened.
        var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var menu = strips.Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);
        var entry = menu.Items.Cast<ToolStripItem>().First(i => i.Text == item);
        // The menu is closed before the item's click runs.
        menu.Close();
        entry.PerformClick();
    }

    /// <summary>The editor on the settings window's row with this label.</summary>
    static Control Row(Form dialog, string label)
    {
        var caption = Ui.Find<Label>(dialog, label);
        // The editor is the control right after its label in the parent's child order.
        return caption.Parent.Controls[caption.Parent.Controls.GetChildIndex(caption) + 1];
    }

    static void Pick(Form dialog, string label, string item)
    {
        var box = (ComboBox)Row(dialog, label);
        int index = box.Items.Cast<object>().Select(o => o.ToString()).ToList().IndexOf(item);
        // An item not in the list throws, instead of selecting index −1.
        box.SelectedIndex = index >= 0 ? index : throw new InvalidOperationException($"No '{item}' in {label}");
    }

    /// <summary>
    /// Takes the last button captioned OK on the window.
    /// </summary>
    static void Ok(Form dialog) => Ui.All<Button>(dialog).Last(b => b.Text == "OK").PerformClick();
}
