/*
 * Checks a step sequence, turns it into controller script text, and runs it against live I/O
 * through read and write delegates supplied by the caller. SequenceValidator gathers every problem
 * it finds. SequenceCodeGenerator and SequenceRunner both pick one of two modes from the same
 * test: a list of two or more steps that are all "Move" becomes a conditional pulse chain, and any
 * other list runs in order. The runner repeats the whole sequence per cycle, polls inputs for
 * waits, and after each cycle passes its duration to CycleStatistics for the status text.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Communications_tool;

internal static class SequenceValidator
{
    /// <summary>
    /// Accepts bit, byte and word prefixes with an index and an optional ":n" suffix, for example
    /// OutW[10:3], with any letter case. RequireAddress trims the text before matching.
    /// </summary>
    private static readonly Regex AddressPattern = new(
        @"^(In|Out|InB|OutB|InW|OutW)\[\d+(?::\d+)?\]$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Collects every error rather than stopping at the first one, so an empty result means the
    /// definition passed. Later checks still run after an earlier failure.
    /// </summary>
    public static List<string> Validate(SequenceDefinition definition)
    {
        List<string> errors = [];
        if (definition == null)
        {
            errors.Add("Sequence is empty.");
            return errors;
        }

        if (string.IsNullOrWhiteSpace(definition.Name))
        {
            errors.Add("Sequence name is required.");
        }

        if (definition.Steps == null || definition.Steps.Count == 0)
        {
            errors.Add("Add at least one Sequence step.");
        }
        else if (definition.Steps.Count < 2)
        {
            errors.Add("Add at least two sequence steps. The first step is the start condition.");
        }

        // CycleCount is checked only when the run is not infinite, because the runner ignores it
        // in that case.
        if (!definition.Infinite && (definition.CycleCount < 1 || definition.CycleCount > 100000))
        {
            errors.Add("Cycle Count must be between 1 and 100000.");
        }

        // PulseSeconds is checked even for sequences that run in order and never pulse.
        if (definition.PulseSeconds <= 0 || definition.PulseSeconds > 86400)
        {
            errors.Add("Pulse time must be greater than 0 and no more than 86400 seconds.");
        }

        // The top-level checks above still apply when Steps is null, but there is nothing left to
        // check per step.
        if (definition.Steps == null)
        {
            return errors;
        }

        // Records which of the four timers have a Time Start earlier in the list, so a Time Out
        // that comes before its start is flagged. Order in the list is all that is checked.
        bool[] activeTimers = new bool[4];
        for (int index = 0; index < definition.Steps.Count; index++)
        {
            // A null entry is checked as a new SequenceStep, so it is still reported and does not
            // throw.
            SequenceStep step = definition.Steps[index] ?? new SequenceStep();
            string prefix = $"Step {index + 1}";
            // Action names must match exactly, including letter case, or they fall to the Unknown
            // Action error.
            switch (step.Action)
            {
                case "Cycle End":
                    continue;
                case "Comment":
                    continue;
                case "Move":
                    if (step.Process < 1) errors.Add(prefix + ": Process must be 1 or greater.");
                    if (string.IsNullOrWhiteSpace(step.Position)) errors.Add(prefix + ": Position is required.");
                    // Move handshakes accept only single-bit In[n] or Out[n] addresses, because
                    // the runner drives and reads them as ON/OFF.
                    RequireBitAddress(step.RequestAddress, prefix + ": Request", errors);
                    RequireBitAddress(step.BusyAddress, prefix + ": Busy", errors);
                    RequireBitAddress(step.CompleteAddress, prefix + ": Complete", errors);
                    ValidateTimeout(step.TimeoutSeconds, prefix, errors);
                    break;
                case "Wait":
                    RequireAddress(step.ConditionAddress, prefix + ": Wait address", errors);
                    if (string.IsNullOrWhiteSpace(step.ConditionOperator)) errors.Add(prefix + ": Wait operator is required.");
                    if (string.IsNullOrWhiteSpace(step.ConditionValue)) errors.Add(prefix + ": Wait value is required.");
                    ValidateTimeout(step.TimeoutSeconds, prefix, errors);
                    break;
                case "Delay":
                    if (step.DelaySeconds < 0 || step.DelaySeconds > 86400)
                    {
                        errors.Add(prefix + ": Delay must be between 0 and 86400 seconds.");
                    }
                    break;
                case "IO ON":
                case "IO OFF":
                    RequireAddress(step.IoAddress, prefix + ": I/O address", errors);
                    break;
                case "Time Start":
                    ValidateTimer(step.Timer, prefix, errors);
                    // The range guard keeps an out-of-range timer, already reported by
                    // ValidateTimer, from indexing past the array.
                    if (step.Timer >= 0 && step.Timer < activeTimers.Length)
                    {
                        activeTimers[step.Timer] = true;
                    }
                    break;
                case "Time Out":
                    ValidateTimer(step.Timer, prefix, errors);
                    if (step.Timer >= 0 && step.Timer < activeTimers.Length && !activeTimers[step.Timer])
                    {
                        errors.Add($"{prefix}: Timer{step.Timer} must have a Time Start before Time Out.");
                    }
                    // The output address is optional. It is checked only when given, and then it
                    // may be any valid I/O address form.
                    if (!string.IsNullOrWhiteSpace(step.OutputAddress))
                    {
                        RequireAddress(step.OutputAddress, prefix + ": Output", errors);
                    }
                    break;
                default:
                    errors.Add(prefix + ": Unknown Action '" + step.Action + "'.");
                    break;
            }
        }

        return errors;
    }

    private static void RequireBitAddress(string value, string label, List<string> errors)
    {
        // Stricter than AddressPattern: there is no B/W width and no ":n" suffix, so In[545]
        // passes and InB[545] or In[545:2] fails. Null counts as empty and fails.
        if (!Regex.IsMatch((value ?? string.Empty).Trim(), @"^(In|Out)\[\d+\]$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            errors.Add(label + " must use a bit address such as In[545] or Out[545].");
        }
    }

    private static void RequireAddress(string value, string label, List<string> errors)
    {
        if (!AddressPattern.IsMatch((value ?? string.Empty).Trim()))
        {
            errors.Add(label + " is not a valid I/O address.");
        }
    }

    private static void ValidateTimeout(double seconds, string prefix, List<string> errors)
    {
        // Zero is rejected because WaitUntilAsync would then time out after a single read.
        if (seconds <= 0 || seconds > 86400)
        {
            errors.Add(prefix + ": Timeout must be greater than 0 and no more than 86400 seconds.");
        }
    }

    private static void ValidateTimer(int timer, string prefix, List<string> errors)
    {
        // The range 0 to 3 matches the four stopwatches the runner creates.
        if (timer < 0 || timer > 3)
        {
            errors.Add(prefix + ": Timer must be 0 to 3.");
        }
    }
}

internal static class SequenceCodeGenerator
{
    /// <summary>
    /// Uses the same mode test as the runner, so the script text matches how the steps run. "Move"
    /// is compared without regard to case here.
    /// </summary>
    public static string Generate(SequenceDefinition definition)
    {
        List<SequenceStep> moveSteps = (definition?.Steps ?? new List<SequenceStep>())
            .Where(step => string.Equals(step.Action, "Move", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (moveSteps.Count >= 2 &&
            (definition?.Steps ?? new List<SequenceStep>()).All(step => string.Equals(step.Action, "Move", StringComparison.OrdinalIgnoreCase)))
        {
            return GenerateConditionalSequence(definition!, moveSteps);
        }

        // A null definition reaches this path and produces only "If TRUE" followed by "EndIf;".
        return GenerateSequentialSequence(definition!);
    }

    /// <summary>
    /// Each step's Complete triggers a pulse on the next step's Request. For moves A, B, C the
    /// result is "If A.Complete == ON" pulsing B.Request, then "ElseIf B.Complete == ON" pulsing
    /// C.Request. The last step's Complete is never tested.
    /// </summary>
    private static string GenerateConditionalSequence(SequenceDefinition definition, List<SequenceStep> moveSteps)
    {
        StringBuilder builder = new();
        builder.AppendLine("# First item is the start condition; following items are Pulse targets.");
        for (int index = 0; index < moveSteps.Count - 1; index++)
        {
            SequenceStep source = moveSteps[index];
            SequenceStep target = moveSteps[index + 1];
            // Only the first pair opens the block. Later pairs continue it with ElseIf, so a
            // single EndIf closes the whole chain.
            string keyword = index == 0 ? "If" : "ElseIf";
            builder.AppendLine($"{keyword} {source.CompleteAddress} == ON");
            builder.AppendLine($"    # P{source.Process} {source.Position} complete -> P{target.Process} {target.Position}");
            builder.AppendLine($"    Pulse {target.RequestAddress}, T[{Format(definition.PulseSeconds)}];");
        }

        builder.AppendLine("EndIf;");
        return builder.ToString();
    }

    /// <summary>
    /// Wraps all steps in an always-true block so that they run in list order. Each step becomes
    /// one or more script lines.
    /// </summary>
    private static string GenerateSequentialSequence(SequenceDefinition definition)
    {
        StringBuilder builder = new();
        builder.AppendLine("If TRUE");
        foreach (SequenceStep step in definition?.Steps ?? new List<SequenceStep>())
        {
            switch (step.Action)
            {
                case "Move":
                    builder.AppendLine($"    # P{step.Process} {step.Position}");
                    // The Request, Busy, Request OFF, Complete order written here is the same
                    // handshake that ExecuteMoveAsync performs.
                    builder.AppendLine($"    {step.RequestAddress} = ON;");
                    builder.AppendLine($"    Wait {step.BusyAddress} == ON, T[{Format(step.TimeoutSeconds)}];");
                    builder.AppendLine($"    {step.RequestAddress} = OFF;");
                    builder.AppendLine($"    Wait {step.CompleteAddress} == ON, T[{Format(step.TimeoutSeconds)}];");
                    break;
                case "Wait":
                    builder.AppendLine($"    Wait {step.ConditionAddress} {step.ConditionOperator} {step.ConditionValue}, T[{Format(step.TimeoutSeconds)}];");
                    break;
                case "Delay":
                    builder.AppendLine($"    Delay T[{Format(step.DelaySeconds)}];");
                    break;
                case "IO ON":
                    builder.AppendLine($"    {step.IoAddress} = ON;");
                    break;
                case "IO OFF":
                    builder.AppendLine($"    {step.IoAddress} = OFF;");
                    break;
                case "Time Start":
                    // Timer steps are written only as comment lines, so the script gets no timing
                    // instructions from them.
                    builder.AppendLine($"    # TimerStart Timer{step.Timer};");
                    break;
                case "Time Out":
                    builder.AppendLine($"    # TimerRead Timer{step.Timer}{(string.IsNullOrWhiteSpace(step.OutputAddress) ? "" : " -> " + step.OutputAddress)};");
                    break;
                case "Cycle End":
                    builder.AppendLine("    # Cycle End;");
                    break;
                case "Comment":
                    builder.AppendLine($"    # {step.Comment}");
                    break;
                // Unknown actions add nothing to the text. The validator is what reports them.
                default:
                    break;
            }
        }

        builder.AppendLine("EndIf;");
        return builder.ToString();
    }

    private static string Format(double value)
    {
        // Gives at most three decimals and always uses a dot: 1.5 gives "1.5", 2 gives "2", 0.0004
        // gives "0".
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}

internal sealed class SequenceRunner
{
    /// <summary>
    /// Runs cycles until the count is reached or cancellation is requested. Cancellation checked
    /// between cycles ends the loop quietly. Inside a cycle it surfaces as
    /// OperationCanceledException, and timeouts surface as TimeoutException, either of which ends
    /// the whole run.
    /// </summary>
    public async Task RunAsync(
        SequenceDefinition definition,
        Func<string, string> readAddress,
        Action<string, string> writeAddress,
        Action<string> report,
        CancellationToken cancellationToken)
    {
        // Created once per run, so a timer started in one cycle keeps running into the next unless
        // a later Time Start restarts it.
        Stopwatch[] timers = Enumerable.Range(0, 4).Select(_ => new Stopwatch()).ToArray();
        CycleStatistics statistics = new();
        int cycle = 0;
        // A CycleCount below 1 still gives one cycle because of Math.Max.
        while (!cancellationToken.IsCancellationRequested && (definition.Infinite || cycle < Math.Max(1, definition.CycleCount)))
        {
            cycle++;
            Stopwatch cycleClock = Stopwatch.StartNew();
            // Minus one marks "no Time Out read yet" for the fallback chain after the steps.
            long currentMilliseconds = -1;
            report(BuildStatus(cycle, definition, statistics, "Running"));
            List<SequenceStep> steps = definition.Steps ?? new List<SequenceStep>();
            if (steps.Count >= 2 && steps.All(step => string.Equals(step.Action, "Move", StringComparison.OrdinalIgnoreCase)))
            {
                await ExecuteConditionalMoveSequenceAsync(steps, definition.PulseSeconds, readAddress, writeAddress, report, cancellationToken);
            }
            else
            {
                foreach (SequenceStep step in steps)
            {
                // Checked before each step, so cancellation between steps throws rather than
                // finishing the cycle.
                cancellationToken.ThrowIfCancellationRequested();
                switch (step.Action)
                {
                    case "Move":
                        await ExecuteMoveAsync(step, readAddress, writeAddress, report, cancellationToken);
                        break;
                    case "Wait":
                        await WaitUntilAsync(step.ConditionAddress, step.ConditionOperator, step.ConditionValue, step.TimeoutSeconds, readAddress, cancellationToken);
                        break;
                    case "Delay":
                        await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, step.DelaySeconds)), cancellationToken);
                        break;
                    case "IO ON":
                        writeAddress(step.IoAddress, "ON");
                        break;
                    case "IO OFF":
                        writeAddress(step.IoAddress, "OFF");
                        break;
                    case "Time Start":
                        // ClampTimer maps out-of-range numbers onto timers 0 to 3 instead of
                        // throwing.
                        timers[ClampTimer(step.Timer)].Restart();
                        break;
                    case "Time Out":
                        // Later Time Out steps overwrite this value, so the last one read in the
                        // cycle becomes the cycle time.
                        currentMilliseconds = timers[ClampTimer(step.Timer)].ElapsedMilliseconds;
                        if (!string.IsNullOrWhiteSpace(step.OutputAddress))
                        {
                            // The elapsed value is written as whole milliseconds in invariant
                            // digits.
                            writeAddress(step.OutputAddress, currentMilliseconds.ToString(CultureInfo.InvariantCulture));
                        }
                        break;
                    default:
                        break;
                }
            }
            }

            // The cycle time falls back in order: the last Time Out reading, then timer 0 if it is
            // running, then the cycle's own clock. The conditional path never sets timers, so it
            // uses timer 0 only if it is running and otherwise the cycle clock.
            if (currentMilliseconds < 0 && timers[0].IsRunning)
            {
                currentMilliseconds = timers[0].ElapsedMilliseconds;
            }
            if (currentMilliseconds < 0)
            {
                currentMilliseconds = cycleClock.ElapsedMilliseconds;
            }
            statistics.Add(currentMilliseconds);
            report(BuildStatus(cycle, definition, statistics, "Completed"));
        }
    }

    /// <summary>
    /// For three steps A, B, C: wait for A.Complete, pulse B.Request, wait for B.Complete, then
    /// pulse C.Request and return without waiting for C to complete.
    /// </summary>
    private static async Task ExecuteConditionalMoveSequenceAsync(
        List<SequenceStep> steps,
        double pulseSeconds,
        Func<string, string> readAddress,
        Action<string, string> writeAddress,
        Action<string> report,
        CancellationToken cancellationToken)
    {
        // The first step only supplies the start condition, and its Request is never driven.
        SequenceStep first = steps[0];
        report($"Waiting start: P{first.Process} {first.Position} Complete");
        await WaitUntilAsync(first.CompleteAddress, "==", "ON", first.TimeoutSeconds, readAddress, cancellationToken);

        for (int index = 1; index < steps.Count; index++)
        {
            SequenceStep target = steps[index];
            report($"Pulse P{target.Process} {target.Position}");
            await ExecutePulseAsync(target.RequestAddress, pulseSeconds, readAddress, writeAddress, cancellationToken);
            if (index < steps.Count - 1)
            {
                report($"Waiting P{target.Process} {target.Position} Complete");
                await WaitUntilAsync(target.CompleteAddress, "==", "ON", target.TimeoutSeconds, readAddress, cancellationToken);
            }
        }
    }

    private static async Task ExecutePulseAsync(
        string address,
        double seconds,
        Func<string, string> readAddress,
        Action<string, string> writeAddress,
        CancellationToken cancellationToken)
    {
        // The pulse inverts the current state and then puts it back. An address that reads ON
        // pulses OFF and then ON, and one that reads OFF pulses ON and then OFF. A null reading
        // counts as "0", as in Compare.
        bool originalState = IsTrue(readAddress(address) ?? "0");
        writeAddress(address, originalState ? "OFF" : "ON");
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, seconds)), cancellationToken);
        }
        finally
        {
            // Runs in finally, so the address is restored even when the delay is cancelled.
            writeAddress(address, originalState ? "ON" : "OFF");
        }
    }

    /// <summary>
    /// Raises Request, waits for Busy to acknowledge it, drops Request, and then waits for
    /// Complete. Each wait has its own full timeout.
    /// </summary>
    private static async Task ExecuteMoveAsync(
        SequenceStep step,
        Func<string, string> readAddress,
        Action<string, string> writeAddress,
        Action<string> report,
        CancellationToken cancellationToken)
    {
        writeAddress(step.RequestAddress, "ON");
        try
        {
            report($"P{step.Process} {step.Position}: waiting Busy");
            await WaitUntilAsync(step.BusyAddress, "==", "ON", step.TimeoutSeconds, readAddress, cancellationToken);
            writeAddress(step.RequestAddress, "OFF");
            report($"P{step.Process} {step.Position}: waiting Complete");
            await WaitUntilAsync(step.CompleteAddress, "==", "ON", step.TimeoutSeconds, readAddress, cancellationToken);
        }
        catch
        {
            try
            {
                writeAddress(step.RequestAddress, "OFF");
            }
            catch
            {
            }

            throw;
        }
    }

    /// <summary>
    /// Polls every 20 ms. The condition is checked before the timeout, so a condition that is
    /// already true returns even with a zero timeout. The real wait can overrun the timeout by one
    /// poll interval plus the time taken by a read.
    /// </summary>
    private static async Task WaitUntilAsync(
        string address,
        string operation,
        string expected,
        double timeoutSeconds,
        Func<string, string> readAddress,
        CancellationToken cancellationToken)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Compare(readAddress(address), operation, expected))
            {
                return;
            }

            if (stopwatch.Elapsed.TotalSeconds >= timeoutSeconds)
            {
                throw new TimeoutException($"Wait {address} {operation} {expected} timed out after {timeoutSeconds.ToString(CultureInfo.InvariantCulture)} seconds.");
            }

            // Cancellation also interrupts the pause between polls, not only the check at the top
            // of the loop.
            await Task.Delay(20, cancellationToken);
        }
    }

    /// <summary>
    /// A null reading or expected value is treated as "0".
    /// </summary>
    private static bool Compare(string actual, string operation, string expected)
    {
        string left = (actual ?? "0").Trim();
        string right = (expected ?? "0").Trim();
        bool leftBool = IsTrue(left);
        bool rightBool = IsTrue(right);
        if (operation == "==")
        {
            // When either side is ON/OFF/TRUE/FALSE, both sides are compared by truth value, so an
            // actual "1" equals an expected "ON". An actual "2" does not, because IsTrue accepts
            // only "1".
            if (IsBooleanText(left) || IsBooleanText(right))
            {
                return leftBool == rightBool;
            }

            if (double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out double leftNumber) &&
                double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out double rightNumber))
            {
                // Numbers are compared within a tolerance, so "1.0000001" equals "1".
                return Math.Abs(leftNumber - rightNumber) < 0.000001;
            }

            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        if (operation == "!=" || operation == "<>")
        {
            // Negates the full == logic, so the boolean, numeric and text rules all apply in
            // reverse.
            return !Compare(left, "==", right);
        }

        // Ordering operators need both sides to be numbers. Non-numeric input or an unknown
        // operator gives false, so the wait keeps polling until it times out.
        if (!double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out double leftValue) ||
            !double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out double rightValue))
        {
            return false;
        }

        return operation switch
        {
            ">" => leftValue > rightValue,
            "<" => leftValue < rightValue,
            ">=" => leftValue >= rightValue,
            "<=" => leftValue <= rightValue,
            _ => false
        };
    }

    private static bool IsBooleanText(string value)
    {
        return value.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("FALSE", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTrue(string value)
    {
        // Only the exact text "1" counts as a true number. "2" or "1.0" are false.
        return value.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ||
               value == "1";
    }

    private static int ClampTimer(int timer)
    {
        // Example: -1 becomes 0 and 7 becomes 3.
        return Math.Max(0, Math.Min(3, timer));
    }

    private static string BuildStatus(int cycle, SequenceDefinition definition, CycleStatistics statistics, string state)
    {
        // Shows the infinity sign instead of the count when the run is infinite.
        string total = definition.Infinite ? "∞" : definition.CycleCount.ToString(CultureInfo.InvariantCulture);
        if (!statistics.HasValue)
        {
            return $"{state} · Cycle {cycle}/{total}";
        }

        // Milliseconds are shown as seconds with three decimals (1234 becomes 1.234s), using the
        // current culture's decimal separator.
        return $"{state} · Cycle {cycle}/{total}\n" +
               $"Current {statistics.CurrentMilliseconds / 1000.0:0.000}s · Avg {statistics.AverageMilliseconds / 1000.0:0.000}s\n" +
               $"Min {statistics.MinimumMilliseconds / 1000.0:0.000}s · Max {statistics.MaximumMilliseconds / 1000.0:0.000}s";
    }

    /// <summary>
    /// Keeps running totals for the cycle durations of one run.
    /// </summary>
    private sealed class CycleStatistics
    {
        private long totalMilliseconds;
        private int count;

        public bool HasValue { get; private set; }

        public long CurrentMilliseconds { get; private set; }

        public long MinimumMilliseconds { get; private set; }

        public long MaximumMilliseconds { get; private set; }

        /// <summary>
        /// Returns 0 before the first value so that an empty set never divides by zero.
        /// </summary>
        public double AverageMilliseconds => HasValue ? (double)totalMilliseconds / count : 0;

        public void Add(long milliseconds)
        {
            // Negative durations are recorded as zero.
            CurrentMilliseconds = Math.Max(0, milliseconds);
            totalMilliseconds += CurrentMilliseconds;
            count++;
            // The first value seeds both the minimum and the maximum. Later values only widen
            // them.
            MinimumMilliseconds = HasValue ? Math.Min(MinimumMilliseconds, CurrentMilliseconds) : CurrentMilliseconds;
            MaximumMilliseconds = HasValue ? Math.Max(MaximumMilliseconds, CurrentMilliseconds) : CurrentMilliseconds;
            HasValue = true;
        }
    }
}
