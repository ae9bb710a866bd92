/*
 * Covers the sequence path from editing to running. SequenceBuilderForm edits a
 * SequenceDefinition, and SequenceTargetBinding fills each Move step's addresses from the
 * SequenceTargetOption list. SequenceValidator returns every problem as text,
 * SequenceCodeGenerator emits a script that HmiScriptEngine must parse, and SequenceRunner runs
 * the steps against FakeIo. SequenceDefinitionStore serializes definitions to JSON and reads them
 * back. Tests that run Move steps call Bind first, so the steps carry the request, busy and
 * complete addresses of the standard targets.
 */
namespace Communications_tool.Tests;

/// <summary>
/// Step sequences: the Sequence Builder dialog, validation, script generation, the runner against
/// an in-memory I/O table, storage and target binding.
/// </summary>
public class SequenceTests
{
    /// <summary>
    /// An I/O table; Robot reacts to writes as the controller would. Every wait the runner makes
    /// has its own timeout, so awaiting a run is bounded.
    /// </summary>
    private sealed class FakeIo
    {
        /// <summary>
        /// Values is also the lock for Writes and Reports. An address that was never set reads as
        /// "OFF".
        /// </summary>
        public readonly Dictionary<string, string> Values = new();
        public readonly List<string> Writes = new();
        public readonly List<string> Reports = new();
        /// <summary>
        /// Robot is invoked inside the write lock after the value is stored, so its changes to
        /// Values are visible to the runner's next read.
        /// </summary>
        public Action<string, string>? Robot;

        public string Read(string address) { lock (Values) return Values.TryGetValue(address, out var v) ? v : "OFF"; }
        public void Write(string address, string value) { lock (Values) { Values[address] = value; Writes.Add($"{address}={value}"); Robot?.Invoke(address, value); } }
        public void Report(string text) { lock (Values) Reports.Add(text); }

        /// <summary>
        /// Task.Run with an async delegate returns a task for the whole run, so a TimeoutException
        /// thrown by the runner reaches the awaiting test.
        /// </summary>
        public Task Run(SequenceDefinition definition) =>
            Task.Run(() => new SequenceRunner().RunAsync(definition, Read, Write, Report, CancellationToken.None));
    }

    /// <summary>
    /// Position follows the "Pos{n}" form, so process 2 gives "Pos2", which the standard targets
    /// match.
    /// </summary>
    private static SequenceStep Move(int process, double timeout = 2) =>
        new() { Action = "Move", Process = process, Position = $"Pos{process}", TimeoutSeconds = timeout };

    /// <summary>
    /// Invariant formatting writes 2.5 as "2.5" on any culture. Fields stay in a fixed order, so
    /// each expected row compares as a single string.
    /// </summary>
    private static string Line(SequenceStep s) => FormattableString.Invariant(
        $"{s.Action}|{s.Process}|{s.Position}|{s.RequestAddress}|{s.BusyAddress}|{s.CompleteAddress}|{s.TimeoutSeconds}|{s.ConditionAddress}|{s.ConditionOperator}|{s.ConditionValue}|{s.DelaySeconds}|{s.IoAddress}|{s.Timer}|{s.OutputAddress}|{s.Comment}");

    [Fact]
    public void BuilderStepsComeBackInOrderAndGenerateAParsableScript()
    {
        Ui.Run(() =>
        {
            var original = new SequenceDefinition();
            using var form = new SequenceBuilderForm(original, SequenceTargetOption.CreateStandard(3));
            form.Show();
            T F<T>(string name) => Ui.Field<T>(form, name);
            // Add appends a step first and then sets its action, so edit() fills in the fields of
            // that action on the new step.
            void Add(string action, Action edit)
            {
                Ui.Find<Button>(form, "Add").PerformClick();
                F<ComboBox>("actionBox").SelectedItem = action;
                edit();
            }

            F<TextBox>("nameBox").Text = "Pick and place";
            F<NumericUpDown>("cycleCountBox").Value = 3;
            F<NumericUpDown>("pulseBox").Value = 0.2m;
            // Index 1 is the second target, which gives the row Move|2|Pos2 with In[513], Out[513]
            // and Out[516] when there are three targets.
            Add("Move", () => { F<ComboBox>("targetBox").SelectedIndex = 1; F<NumericUpDown>("timeoutBox").Value = 2.5m; });
            Add("Wait", () =>
            {
                F<TextBox>("waitAddressBox").Text = "InW[3]";
                F<ComboBox>("operatorBox").SelectedItem = ">=";
                F<ComboBox>("valueBox").Text = "5";
            });
            // The editor shows only the fields of the step's action.
            Assert.True(F<TextBox>("waitAddressBox").Parent.Visible);
            Assert.False(F<ComboBox>("targetBox").Parent.Visible);
            // Time Start and Time Out both use timer 2, which satisfies the validator's rule that
            // a Time Start comes first.
            Add("Time Start", () => F<NumericUpDown>("timerBox").Value = 2);
            Add("Delay", () => F<NumericUpDown>("delayBox").Value = 0.5m);
            Add("Time Out", () => { F<NumericUpDown>("timerBox").Value = 2; F<TextBox>("outputAddressBox").Text = "OutW[4]"; });
            Add("IO ON", () => F<TextBox>("ioAddressBox").Text = "Out[7]");
            Add("Comment", () => F<TextBox>("commentBox").Text = "done");
            Add("Cycle End", () => { });
            // Comment moves above IO ON; the Delay is removed.
            F<ListBox>("stepList").SelectedIndex = 6;
            Ui.Find<Button>(form, "Up").PerformClick();
            F<ListBox>("stepList").SelectedIndex = 3;
            Ui.Find<Button>(form, "Remove").PerformClick();
            Ui.Find<Button>(form, "OK").PerformClick();

            Assert.Equal(DialogResult.OK, form.DialogResult);
            var result = form.Result;
            Assert.Equal(("Pick and place", 3, false, 0.2), (result.Name, result.CycleCount, result.Infinite, result.PulseSeconds));
            // Fields left untouched keep their defaults here: timeout 10, operator ==, value ON,
            // delay 1 and timer 0.
            Assert.Equal(new[]
            {
                "Move|2|Pos2|In[513]|Out[513]|Out[516]|2.5||==|ON|1||0||",
                "Wait|0|||||10|InW[3]|>=|5|1||0||",
                "Time Start|0|||||10||==|ON|1||2||",
                "Time Out|0|||||10||==|ON|1||2|OutW[4]|",
                "Comment|0|||||10||==|ON|1||0||done",
                "IO ON|0|||||10||==|ON|1|Out[7]|0||",
                "Cycle End|0|||||10||==|ON|1||0||",
            }, result.Steps.Select(Line));
            Assert.Empty(SequenceValidator.Validate(result));
            // The form edits its own copy, so the definition passed in still has no steps after
            // OK.
            Assert.Empty(original.Steps);

            var program = HmiScriptEngine.Parse(SequenceCodeGenerator.Generate(result));
            // Seven steps produce six commands in a single branch, because the first step is the
            // start condition.
            Assert.Equal(6, Assert.Single(program.Branches).Commands.Count);
        });
    }

    [Fact]
    public void BuilderCancelLeavesTheDefinitionUnchanged()
    {
        Ui.Run(() =>
        {
            var definition = new SequenceDefinition { Name = "Keep", Steps = { Move(1), new SequenceStep { Action = "IO ON", IoAddress = "Out[1]" } } };
            // Serializing before and after compares the whole definition, including the step list.
            string before = SequenceDefinitionStore.Serialize(definition);
            using var form = new SequenceBuilderForm(definition, SequenceTargetOption.CreateStandard(2));
            form.Show();
            Ui.Field<TextBox>(form, "nameBox").Text = "Changed";
            Ui.Field<ComboBox>(form, "targetBox").SelectedIndex = 1;
            Ui.Find<Button>(form, "Add").PerformClick();
            Ui.Find<Button>(form, "Cancel").PerformClick();

            Assert.Equal(DialogResult.Cancel, form.DialogResult);
            // The name change, the target change and the added step are all discarded by Cancel.
            Assert.Equal(before, SequenceDefinitionStore.Serialize(definition));
        });
    }

    [Fact]
    public async Task SequentialStepsValidateGenerateParseAndRun()
    {
        var definition = new SequenceDefinition
        {
            Name = "Sequential", CycleCount = 2,
            Steps =
            {
                Move(1),
                new() { Action = "Wait", ConditionAddress = "InW[3]", ConditionOperator = ">=", ConditionValue = "5", TimeoutSeconds = 2 },
                new() { Action = "IO ON", IoAddress = "Out[7]" },
                new() { Action = "Time Start", Timer = 1 },
                new() { Action = "Delay", DelaySeconds = 0.03 },
                new() { Action = "Time Out", Timer = 1, OutputAddress = "OutW[4]" },
                new() { Action = "Comment", Comment = "end" },
                new() { Action = "Cycle End" },
            }
        };
        // Bind returns a list of errors, and an empty list means every Move target was found among
        // the two standard targets.
        Assert.Empty(SequenceTargetBinding.Bind(definition, SequenceTargetOption.CreateStandard(2)));
        Assert.Empty(SequenceValidator.Validate(definition));
        // Eight steps give seven commands, one fewer because the first step is the start
        // condition.
        Assert.Equal(7, Assert.Single(HmiScriptEngine.Parse(SequenceCodeGenerator.Generate(definition)).Branches).Commands.Count);

        // P1 of two targets: Request In[512], Busy Out[512], Complete Out[514].
        var io = new FakeIo();
        io.Values["InW[3]"] = "7";
        // Robot echoes the Request onto Busy, and raises Complete when the Request drops. Complete
        // then stays ON into the second cycle.
        io.Robot = (address, value) =>
        {
            if (address != "In[512]") return;
            io.Values["Out[512]"] = value;
            if (value == "OFF") io.Values["Out[514]"] = "ON";
        };
        await io.Run(definition);

        var once = new[] { "In[512]=ON", "In[512]=OFF", "Out[7]=ON" };
        // Each of the two cycles writes Request ON, Request OFF and then Out[7]. The timer output
        // is filtered out because its value depends on elapsed time.
        Assert.Equal(once.Concat(once), io.Writes.Where(w => !w.StartsWith("OutW[4]=")));
        // The timer value is parsed from character 8 onward, just after the "OutW[4]=" prefix, and
        // only its range is checked.
        Assert.All(io.Writes.Where(w => w.StartsWith("OutW[4]=")).ToList(), w => Assert.InRange(int.Parse(w.Substring(8)), 20, 5000));
        // The final report names the finished cycle out of the total, and its second line begins
        // with "Current ".
        Assert.StartsWith("Completed · Cycle 2/2\nCurrent ", io.Reports.Last());
    }

    [Fact]
    public async Task AllMoveStepsRunAsAConditionalPulseChain()
    {
        // The sequence has only Move steps, bound against three standard targets.
        var definition = new SequenceDefinition { PulseSeconds = 0.02, Steps = { Move(1), Move(2), Move(3) } };
        SequenceTargetBinding.Bind(definition, SequenceTargetOption.CreateStandard(3));
        Assert.Empty(SequenceValidator.Validate(definition));

        string script = SequenceCodeGenerator.Generate(definition);
        // Out[515] is the Complete of P1 and Out[516] is the Complete of P2. Each condition is the
        // previous step's Complete.
        Assert.Contains("If Out[515] == ON", script);
        Assert.Contains("ElseIf Out[516] == ON", script);
        var program = HmiScriptEngine.Parse(script);
        Assert.Equal(2, program.Branches.Count);
        // Each branch holds one Pulse on the next target's Request.
        Assert.All(program.Branches, b => Assert.IsType<HmiScriptEngine.PulseCommand>(Assert.Single(b.Commands)));

        // Step 1's Complete starts the chain; P2's Request brings its Complete; P3 is pulsed last.
        var io = new FakeIo();
        // Out[515] ON selects the first branch, which pulses In[513]. Robot then sets Out[516], so
        // the ElseIf fires and pulses In[514].
        io.Values["Out[515]"] = "ON";
        io.Robot = (address, value) => { if (address == "In[513]" && value == "ON") io.Values["Out[516]"] = "ON"; };
        await io.Run(definition);
        // Only Request pulses are written, each as an ON and OFF pair, and no Busy is waited on.
        Assert.Equal(new[] { "In[513]=ON", "In[513]=OFF", "In[514]=ON", "In[514]=OFF" }, io.Writes);
    }

    [Fact]
    public async Task RunnerTimeoutsEndTheRunAndDropTheRequest()
    {
        // In[1] is never set and so reads OFF, which means the Wait times out after 0.05 s before
        // the IO ON step.
        var waiting = new SequenceDefinition
        {
            Steps = { new() { Action = "Wait", ConditionAddress = "In[1]", ConditionOperator = "==", ConditionValue = "ON", TimeoutSeconds = 0.05 }, new() { Action = "IO ON", IoAddress = "Out[1]" } }
        };
        var io = new FakeIo();
        await Assert.ThrowsAsync<TimeoutException>(() => io.Run(waiting));
        Assert.Empty(io.Writes);

        // Busy never answers: the Request raised for the move is dropped again.
        var moving = new SequenceDefinition { Steps = { Move(1, 0.05), new() { Action = "Cycle End" } } };
        // With one target, P1 uses Request In[512] and Busy Out[512]. No Robot is set, so Busy
        // stays OFF.
        SequenceTargetBinding.Bind(moving, SequenceTargetOption.CreateStandard(1));
        await Assert.ThrowsAsync<TimeoutException>(() => io.Run(moving));
        // The same FakeIo is reused, but the first run wrote nothing, so these are the move run's
        // writes alone.
        Assert.Equal(new[] { "In[512]=ON", "In[512]=OFF" }, io.Writes);
    }

    [Theory]
    [InlineData(null, "Sequence", 0)]
    [InlineData("   ", "Sequence", 0)]
    [InlineData("{ not json", "Sequence", 0)]
    [InlineData("{\"Name\":\"N\",\"Steps\":null}", "N", 0)]
    [InlineData("{\"name\":\"N\",\"steps\":[null,{\"action\":\"Delay\"}]}", "N", 1)]
    public void StoreGivesAUsableDefinitionForAnyText(string? json, string name, int steps)
    {
        // The null-forgiving operator lets the null case pass null straight to Deserialize.
        var definition = SequenceDefinitionStore.Deserialize(json!);
        Assert.NotNull(definition.Steps);
        Assert.DoesNotContain(null, definition.Steps);
        Assert.Equal((name, steps), (definition.Name, definition.Steps.Count));
    }

    [Fact]
    public void StoreRoundTripsADefinition()
    {
        var definition = new SequenceDefinition { Name = "Stored", CycleCount = 4, Infinite = true, PulseSeconds = 0.25, Steps = { Move(2), new() { Action = "Comment", Comment = "x" } } };
        string json = SequenceDefinitionStore.Serialize(definition);
        var read = SequenceDefinitionStore.Deserialize(json);
        // Comparing the serialized texts checks every field of the definition, not only the ones
        // asserted below.
        Assert.Equal(json, SequenceDefinitionStore.Serialize(read));
        Assert.Equal(("Stored", 4, true, 0.25, 2), (read.Name, read.CycleCount, read.Infinite, read.PulseSeconds, read.Steps.Count));
    }

    [Fact]
    public void BindingRefreshesMoveAddressesAndReportsUnknownTargets()
    {
        // Binding trims and matches " pos2 " to Pos2 and overwrites the old addresses with the
        // target's addresses.
        var stale = new SequenceStep { Action = "Move", Process = 2, Position = " pos2 ", RequestAddress = "In[1]", BusyAddress = "Out[1]", CompleteAddress = "Out[2]" };
        var wait = new SequenceStep { Action = "Wait", ConditionAddress = "In[9]" };
        var definition = new SequenceDefinition { Steps = { stale, new() { Action = "Move", Process = 9, Position = "X" }, wait } };

        var errors = SequenceTargetBinding.Bind(definition, SequenceTargetOption.CreateStandard(3));

        // Steps are numbered from 1, so the unknown P9 target in the second step is reported as
        // "Step 2".
        Assert.Equal(new[] { "Step 2: Move target P9 X is not available." }, errors);
        Assert.Equal(("Pos2", "In[513]", "Out[513]", "Out[516]"), (stale.Position, stale.RequestAddress, stale.BusyAddress, stale.CompleteAddress));
        // Steps that are not Move steps keep their addresses.
        Assert.Equal("In[9]", wait.ConditionAddress);
    }

    [Fact]
    public void ValidatorListsEveryProblem()
    {
        // Each field is broken on purpose. Errors come in order: the definition-level errors
        // first, then each step's errors in step order.
        var definition = new SequenceDefinition
        {
            Name = " ", CycleCount = 0, PulseSeconds = 0,
            Steps =
            {
                new() { Action = "Move", Process = 0, Position = "", RequestAddress = "InB[1]", BusyAddress = "Out[2:1]", CompleteAddress = "out[3]", TimeoutSeconds = 0 },
                new() { Action = "Wait", ConditionAddress = "X[1]", ConditionOperator = "", ConditionValue = " " },
                new() { Action = "Time Out", Timer = 1, OutputAddress = "bad" },
                new() { Action = "Time Start", Timer = 5 },
                new() { Action = "Delay", DelaySeconds = -1 },
                new() { Action = "move" },
            }
        };
        // Timer1 fails because its Time Start comes after it, and "move" in lowercase is not a
        // known action.
        Assert.Equal(new[]
        {
            "Sequence name is required.",
            "Cycle Count must be between 1 and 100000.",
            "Pulse time must be greater than 0 and no more than 86400 seconds.",
            "Step 1: Process must be 1 or greater.",
            "Step 1: Position is required.",
            "Step 1: Request must use a bit address such as In[545] or Out[545].",
            "Step 1: Busy must use a bit address such as In[545] or Out[545].",
            "Step 1: Timeout must be greater than 0 and no more than 86400 seconds.",
            "Step 2: Wait address is not a valid I/O address.",
            "Step 2: Wait operator is required.",
            "Step 2: Wait value is required.",
            "Step 3: Timer1 must have a Time Start before Time Out.",
            "Step 3: Output is not a valid I/O address.",
            "Step 4: Timer must be 0 to 3.",
            "Step 5: Delay must be between 0 and 86400 seconds.",
            "Step 6: Unknown Action 'move'.",
        }, SequenceValidator.Validate(definition));

        // One step is too few; an infinite run ignores its cycle count.
        var errors = SequenceValidator.Validate(new SequenceDefinition { Infinite = true, CycleCount = 0, Steps = { Move(1) } });
        // The step-count error comes first in the list.
        Assert.Equal("Add at least two sequence steps. The first step is the start condition.", errors[0]);
        Assert.DoesNotContain("Cycle Count must be between 1 and 100000.", errors);
    }
}
