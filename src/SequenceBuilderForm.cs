/*
 * The Sequence Builder dialog of a CodeBlock widget: it edits a copy of a SequenceDefinition (name,
 * cycles, pulse time and the ordered steps) and hands the copy back as Result on OK. The step list
 * sits on the left with Add, Remove, Up and Down; the editor on the right shows only the fields
 * that SequenceValidator checks for the selected step's Action. A Move step takes its process,
 * position and handshake addresses from the target options it is given.
 */
using System.Globalization;

namespace Communications_tool;

/// <summary>
/// Every change in a control goes through EditStep or a header handler straight into the working
/// copy, so the copy is always current and OK only needs to check it and hand it back; the loading
/// flag keeps control changes made by code from counting as edits.
/// </summary>
internal sealed class SequenceBuilderForm : Form
{
    /// <summary>
    /// The order matters because LoadStep turns a step's Action into the combo's index with
    /// Array.IndexOf, and the same strings key rowsByAction and Describe; an Action not listed here
    /// gives index -1 and an empty combo.
    /// </summary>
    private static readonly string[] Actions = ["Move", "Wait", "Delay", "IO ON", "IO OFF", "Time Start", "Time Out", "Comment", "Cycle End"];
    /// <summary>
    /// Mapped by index the same way; a stored operator not in this list shows no selection but
    /// stays in the step until the user picks one.
    /// </summary>
    private static readonly string[] Operators = ["==", "!=", "<>", ">", "<", ">=", "<="];

    // The copy being edited; the caller's definition is never touched, so Cancel needs no undo.
    private readonly SequenceDefinition working;
    /// <summary>
    /// Item i of targetBox is target i, because the combo is filled from this list in order;
    /// LoadStep relies on that when it selects with FindIndex.
    /// </summary>
    private readonly List<SequenceTargetOption> targets;

    private readonly TextBox nameBox = new() { Width = 200 };
    /// <summary>
    /// The lower bound of 1 means a stored count of 0 shows as 1 until it is edited.
    /// </summary>
    private readonly NumericUpDown cycleCountBox = new() { Minimum = 1, Maximum = 100000, Width = 90 };
    private readonly CheckBox infiniteBox = new() { Text = "Infinite", AutoSize = true };
    private readonly NumericUpDown pulseBox = SecondsBox(0.001m);
    private readonly ListBox stepList = new() { Dock = DockStyle.Fill, IntegralHeight = false };

    private readonly FlowLayoutPanel editorPanel = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
    private readonly ComboBox actionBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly ComboBox targetBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly NumericUpDown timeoutBox = SecondsBox(0.001m);
    private readonly TextBox waitAddressBox = new() { Width = 160 };
    private readonly ComboBox operatorBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };
    private readonly ComboBox valueBox = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 100 };
    private readonly NumericUpDown delayBox = SecondsBox(0m);
    private readonly TextBox ioAddressBox = new() { Width = 160 };
    /// <summary>
    /// Only timers 0 to 3 can be picked; Clamp on load shows a stored 7 as 3.
    /// </summary>
    private readonly NumericUpDown timerBox = new() { Minimum = 0, Maximum = 3, Width = 60 };
    private readonly TextBox outputAddressBox = new() { Width = 160 };
    private readonly TextBox commentBox = new() { Width = 300 };
    /// <summary>
    /// Each Action maps to the rows it shows; a row listed under no Action is hidden for it.
    /// </summary>
    private readonly Dictionary<string, Control[]> rowsByAction = new();
    /// <summary>
    /// Rows in the order AddRow added them; the first is always the Action row, which ShowRows
    /// skips.
    /// </summary>
    private readonly List<Control> fieldRows = [];

    // Set while controls are filled from the data, so their change events do not write back.
    private bool loading;

    public SequenceBuilderForm(SequenceDefinition definition, List<SequenceTargetOption> targets)
    {
        // The JSON round trip makes a deep copy, so the steps edited here are not the caller's
        // objects; it also swaps a null step list for an empty one and drops null steps.
        working = SequenceDefinitionStore.Deserialize(SequenceDefinitionStore.Serialize(definition));
        this.targets = targets;

        Text = "Sequence Builder";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(820, 520);
        MinimumSize = new Size(700, 400);

        FlowLayoutPanel header = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(4) };
        header.Controls.AddRange([Caption("Name:", 50), nameBox, Caption("Cycle Count:", 80), cycleCountBox, infiniteBox, Caption("Pulse (s):", 65), pulseBox]);

        Button addButton = new() { Text = "Add", Width = 65 };
        Button removeButton = new() { Text = "Remove", Width = 65 };
        Button upButton = new() { Text = "Up", Width = 65 };
        Button downButton = new() { Text = "Down", Width = 65 };
        FlowLayoutPanel listButtons = new() { Dock = DockStyle.Bottom, AutoSize = true };
        listButtons.Controls.AddRange([addButton, removeButton, upButton, downButton]);
        Panel listPanel = new() { Dock = DockStyle.Left, Width = 300, Padding = new Padding(4) };
        listPanel.Controls.Add(stepList);
        listPanel.Controls.Add(listButtons);
        listPanel.Controls.Add(new Label { Text = "Steps (the first step is the start condition)", Dock = DockStyle.Top, Height = 20 });

        Button okButton = new() { Text = "OK", Width = 80 };
        Button cancelButton = new() { Text = "Cancel", Width = 80, DialogResult = DialogResult.Cancel };
        FlowLayoutPanel footer = new() { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
        footer.Controls.AddRange([cancelButton, okButton]);

        actionBox.Items.AddRange(Actions);
        // The combo holds the option objects themselves and shows them through ToString, for
        // example "P2 Pos2".
        targetBox.Items.AddRange(targets.ToArray());
        operatorBox.Items.AddRange(Operators);
        valueBox.Items.AddRange(["ON", "OFF"]);
        // Overrides the 0.1 step that SecondsBox gives, so the arrows move a timeout by whole
        // seconds.
        timeoutBox.Increment = 1;

        // Added first, so the Action row is fieldRows[0] and is the parent of actionBox, as
        // ShowRows expects.
        AddRow("Action:", actionBox);
        Control targetRow = AddRow("Target:", targetBox);
        Control waitAddressRow = AddRow("Address:", waitAddressBox);
        Control operatorRow = AddRow("Operator:", operatorBox);
        Control valueRow = AddRow("Value:", valueBox);
        Control timeoutRow = AddRow("Timeout (s):", timeoutBox);
        Control delayRow = AddRow("Delay (s):", delayBox);
        Control ioAddressRow = AddRow("I/O address:", ioAddressBox);
        Control timerRow = AddRow("Timer (0-3):", timerBox);
        Control outputRow = AddRow("Output (optional):", outputAddressBox);
        Control commentRow = AddRow("Comment:", commentBox);
        // Several Actions share a row, such as the timeout row for Move and Wait, so the row's
        // value moves with the step and not with the Action.
        rowsByAction["Move"] = [targetRow, timeoutRow];
        rowsByAction["Wait"] = [waitAddressRow, operatorRow, valueRow, timeoutRow];
        rowsByAction["Delay"] = [delayRow];
        rowsByAction["IO ON"] = [ioAddressRow];
        rowsByAction["IO OFF"] = [ioAddressRow];
        rowsByAction["Time Start"] = [timerRow];
        rowsByAction["Time Out"] = [timerRow, outputRow];
        rowsByAction["Comment"] = [commentRow];
        // Cycle End has no fields, so only the Action row is shown.
        rowsByAction["Cycle End"] = [];

        // The fill control is added first so that the docked edges take their space before it.
        Controls.Add(editorPanel);
        Controls.Add(listPanel);
        Controls.Add(footer);
        Controls.Add(header);
        AcceptButton = okButton;
        CancelButton = cancelButton;

        loading = true;
        nameBox.Text = working.Name;
        cycleCountBox.Value = Clamp(working.CycleCount, cycleCountBox);
        infiniteBox.Checked = working.Infinite;
        // Set by hand because the Infinite handler that keeps them in step is only attached
        // further down.
        cycleCountBox.Enabled = !working.Infinite;
        pulseBox.Value = Clamp(working.PulseSeconds, pulseBox);
        loading = false;
        // Selects the first step, or nothing for an empty sequence, which hides the whole editor.
        RefreshList(working.Steps.Count > 0 ? 0 : -1);
        LoadStep();

        nameBox.TextChanged += (s, e) => { if (!loading) working.Name = nameBox.Text; };
        cycleCountBox.ValueChanged += (s, e) => { if (!loading) working.CycleCount = (int)cycleCountBox.Value; };
        infiniteBox.CheckedChanged += (s, e) =>
        {
            // Runs even while loading, so the count box follows the checkbox however it changes.
            cycleCountBox.Enabled = !infiniteBox.Checked;
            if (!loading) working.Infinite = infiniteBox.Checked;
        };
        pulseBox.ValueChanged += (s, e) => { if (!loading) working.PulseSeconds = (double)pulseBox.Value; };
        // RefreshList changes the selection with loading set, so only a click by the user reloads
        // the editor.
        stepList.SelectedIndexChanged += (s, e) => { if (!loading) LoadStep(); };

        addButton.Click += (s, e) =>
        {
            // A new step has the class defaults: Move with timeout 10 s, Process 0 and an empty
            // Position, which matches no standard target, so Target shows nothing until one is
            // picked.
            working.Steps.Add(new SequenceStep());
            RefreshList(working.Steps.Count - 1);
            LoadStep();
        };
        removeButton.Click += (s, e) =>
        {
            int index = stepList.SelectedIndex;
            if (index < 0) return;
            working.Steps.RemoveAt(index);
            // The next step moves into the freed place: removing index 2 of three selects the new
            // last step at index 1, and removing the only step gives -1 and an empty editor.
            RefreshList(Math.Min(index, working.Steps.Count - 1));
            LoadStep();
        };
        upButton.Click += (s, e) => MoveSelected(-1);
        downButton.Click += (s, e) => MoveSelected(1);

        // Switching the Action keeps the other fields' values in the step, so switching back shows
        // them again.
        actionBox.SelectedIndexChanged += (s, e) => EditStep(step => step.Action = (string)actionBox.SelectedItem, true);
        targetBox.SelectedIndexChanged += (s, e) => EditStep(step =>
        {
            // A change made while loading is stopped in EditStep before this cast, so SelectedItem
            // is a picked option here.
            SequenceTargetOption option = (SequenceTargetOption)targetBox.SelectedItem;
            step.Process = option.Process;
            step.Position = option.Position;
            step.RequestAddress = option.RequestAddress;
            step.BusyAddress = option.BusyAddress;
            step.CompleteAddress = option.CompleteAddress;
        });
        timeoutBox.ValueChanged += (s, e) => EditStep(step => step.TimeoutSeconds = (double)timeoutBox.Value);
        waitAddressBox.TextChanged += (s, e) => EditStep(step => step.ConditionAddress = waitAddressBox.Text.Trim());
        operatorBox.SelectedIndexChanged += (s, e) => EditStep(step => step.ConditionOperator = (string)operatorBox.SelectedItem);
        valueBox.TextChanged += (s, e) => EditStep(step => step.ConditionValue = valueBox.Text.Trim());
        delayBox.ValueChanged += (s, e) => EditStep(step => step.DelaySeconds = (double)delayBox.Value);
        ioAddressBox.TextChanged += (s, e) => EditStep(step => step.IoAddress = ioAddressBox.Text.Trim());
        timerBox.ValueChanged += (s, e) => EditStep(step => step.Timer = (int)timerBox.Value);
        outputAddressBox.TextChanged += (s, e) => EditStep(step => step.OutputAddress = outputAddressBox.Text.Trim());
        // A comment becomes one "# text" script line, so line breaks would end the comment early.
        commentBox.TextChanged += (s, e) => EditStep(step => step.Comment = commentBox.Text.Replace("\r", " ").Replace("\n", " "));

        okButton.Click += (s, e) =>
        {
            // The value is written into the generated script as a literal, and the script engine
            // reads only ON, OFF and numbers there; anything else would fail the script's parse.
            int bad = working.Steps.FindIndex(step => step.Action == "Wait" && !IsWaitValue(step.ConditionValue));
            // bad is zero-based and the message counts from 1, as the step list does.
            if (bad >= 0)
            {
                MessageBox.Show(this, $"Step {bad + 1}: Wait value must be ON, OFF or a number.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The OK button sets no DialogResult of its own, so the dialog only closes here, after
            // the check has passed.
            Result = working;
            DialogResult = DialogResult.OK;
        };
    }

    /// <summary>The edited sequence; set when the user accepts with OK.</summary>
    public SequenceDefinition Result { get; private set; } = null!;

    /// <summary>
    /// Seconds up to 86400, one day, in steps of a millisecond through three decimal places.
    /// </summary>
    private static NumericUpDown SecondsBox(decimal minimum) =>
        new() { Minimum = minimum, Maximum = 86400, DecimalPlaces = 3, Increment = 0.1m, Width = 90 };

    private static Label Caption(string text, int width) =>
        new() { Text = text, Width = width, TextAlign = ContentAlignment.MiddleLeft, Anchor = AnchorStyles.Left };

    // Stored values outside a box's range are shown clamped; the data keeps them until edited, so
    // the validator still reports them.
    private static decimal Clamp(double value, NumericUpDown box) =>
        (decimal)Math.Min((double)box.Maximum, Math.Max((double)box.Minimum, value));

    /// <summary>
    /// ON and OFF match in any case; numbers take only a sign and a decimal point in invariant
    /// form, so "-2" and "1.5" pass while "1,5", "1e3" and an empty value fail.
    /// </summary>
    private static bool IsWaitValue(string value) =>
        string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "OFF", StringComparison.OrdinalIgnoreCase) ||
        double.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// Returns the row panel, because ShowRows hides and shows whole rows, caption included.
    /// </summary>
    private Control AddRow(string caption, Control field)
    {
        FlowLayoutPanel row = new() { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        row.Controls.Add(Caption(caption, 110));
        row.Controls.Add(field);
        editorPanel.Controls.Add(row);
        fieldRows.Add(row);
        return row;
    }

    /// <summary>
    /// Null when nothing is selected or the index is past the end of the steps.
    /// </summary>
    private SequenceStep? SelectedStep =>
        stepList.SelectedIndex >= 0 && stepList.SelectedIndex < working.Steps.Count ? working.Steps[stepList.SelectedIndex] : null;

    /// <summary>
    /// Every item is rebuilt, because an edit can change any step's text; with loading set, setting
    /// the index does not run LoadStep, which would rewrite the box being typed in on every key.
    /// </summary>
    private void RefreshList(int selectedIndex)
    {
        loading = true;
        stepList.BeginUpdate();
        stepList.Items.Clear();
        for (int index = 0; index < working.Steps.Count; index++)
            stepList.Items.Add($"{index + 1}. {Describe(working.Steps[index])}");
        stepList.EndUpdate();
        stepList.SelectedIndex = selectedIndex;
        loading = false;
    }

    /// <summary>Fills the editor from the selected step and shows only the rows of its Action.</summary>
    private void LoadStep()
    {
        SequenceStep? step = SelectedStep;
        loading = true;
        // With no step selected the combo is cleared and the other boxes keep their last values,
        // but ShowRows hides them all.
        actionBox.SelectedIndex = step == null ? -1 : Array.IndexOf(Actions, step.Action);
        if (step != null)
        {
            // Matched as SequenceTargetBinding matches; a target not among the options shows none.
            targetBox.SelectedIndex = targets.FindIndex(o =>
                o.Process == step.Process && string.Equals(o.Position, step.Position?.Trim(), StringComparison.OrdinalIgnoreCase));
            // Boxes show a clamped value; the step keeps its own value until the user edits that
            // box.
            timeoutBox.Value = Clamp(step.TimeoutSeconds, timeoutBox);
            waitAddressBox.Text = step.ConditionAddress;
            operatorBox.SelectedIndex = Array.IndexOf(Operators, step.ConditionOperator);
            valueBox.Text = step.ConditionValue;
            delayBox.Value = Clamp(step.DelaySeconds, delayBox);
            ioAddressBox.Text = step.IoAddress;
            timerBox.Value = Clamp(step.Timer, timerBox);
            outputAddressBox.Text = step.OutputAddress;
            commentBox.Text = step.Comment;
        }
        loading = false;
        ShowRows(step);
    }

    private void ShowRows(SequenceStep? step)
    {
        // The Action row is the parent of actionBox; hiding it leaves the editor blank when no
        // step is selected.
        actionBox.Parent.Visible = step != null;
        // A null or unknown Action shows no rows but the Action row; Wait, for example, shows
        // address, operator, value and timeout.
        Control[] visible = step != null && rowsByAction.TryGetValue(step.Action ?? "", out Control[]? rows) ? rows : [];
        foreach (Control row in fieldRows.Skip(1))
            row.Visible = visible.Contains(row);
    }

    /// <summary>Applies a user edit to the selected step and refreshes its line in the list.</summary>
    private void EditStep(Action<SequenceStep> edit, bool actionChanged = false)
    {
        // Loading covers both LoadStep and RefreshList, so values set by code are never written
        // back into a step.
        SequenceStep? step = SelectedStep;
        if (loading || step == null) return;
        edit(step);
        // Keeping the same index redraws this step's line, so a typed comment shows up in the list
        // at once.
        RefreshList(stepList.SelectedIndex);
        // Only an Action change alters which rows apply.
        if (actionChanged) ShowRows(step);
    }

    private void MoveSelected(int offset)
    {
        int index = stepList.SelectedIndex;
        int target = index + offset;
        // At the ends nothing moves: Up on index 0 gives target -1 and stops here.
        if (index < 0 || target < 0 || target >= working.Steps.Count) return;
        (working.Steps[index], working.Steps[target]) = (working.Steps[target], working.Steps[index]);
        // No LoadStep is needed, since the selected step object is the same one the editor already
        // shows.
        RefreshList(target);
    }

    /// <summary>
    /// The text of the list line, following the Action.
    /// </summary>
    private static string Describe(SequenceStep step)
    {
        // Invariant culture with up to three decimals, so 2.25 reads "2.25" and 10 reads "10".
        static string Seconds(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        return step.Action switch
        {
            "Move" => $"Move P{step.Process} {step.Position}",
            "Wait" => $"Wait {step.ConditionAddress} {step.ConditionOperator} {step.ConditionValue}, T[{Seconds(step.TimeoutSeconds)}]",
            "Delay" => $"Delay {Seconds(step.DelaySeconds)} s",
            "IO ON" or "IO OFF" => $"{step.Action} {step.IoAddress}",
            "Time Start" => $"Time Start Timer{step.Timer}",
            "Time Out" => $"Time Out Timer{step.Timer}" + (string.IsNullOrWhiteSpace(step.OutputAddress) ? "" : " -> " + step.OutputAddress),
            "Comment" => "# " + step.Comment,
            _ => step.Action ?? ""
        };
    }
}
