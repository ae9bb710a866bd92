/*
 * The data of a step sequence and its storage: SequenceDefinition and SequenceStep as
 * SequenceAutomation reads them, the standard Move targets a step can pick, the binding that
 * refreshes each Move step's addresses from its target, and the JSON text kept in
 * HmiTag.SequenceJson.
 */
using System.Text.Json;

namespace Communications_tool;

internal sealed class SequenceDefinition
{
    public string Name { get; set; } = "Sequence";
    public int CycleCount { get; set; } = 1;
    public bool Infinite { get; set; }
    public double PulseSeconds { get; set; } = 0.5;
    public List<SequenceStep> Steps { get; set; } = new();
}

internal sealed class SequenceStep
{
    /// <summary>One of Move, Wait, Delay, IO ON, IO OFF, Time Start, Time Out, Comment, Cycle End.</summary>
    public string Action { get; set; } = "Move";
    public int Process { get; set; }
    public string Position { get; set; } = "";
    public string RequestAddress { get; set; } = "";
    public string BusyAddress { get; set; } = "";
    public string CompleteAddress { get; set; } = "";
    public double TimeoutSeconds { get; set; } = 10;
    public string ConditionAddress { get; set; } = "";
    public string ConditionOperator { get; set; } = "==";
    public string ConditionValue { get; set; } = "ON";
    public double DelaySeconds { get; set; } = 1;
    public string IoAddress { get; set; } = "";
    public int Timer { get; set; }
    public string OutputAddress { get; set; } = "";
    public string Comment { get; set; } = "";
}

/// <summary>
/// A Move target: the tester raises Request (an In bit) and the robot answers on Busy and
/// Complete (Out bits).
/// </summary>
internal sealed class SequenceTargetOption
{
    public int Process { get; set; }
    public string Position { get; set; } = "";
    public string RequestAddress { get; set; } = "";
    public string BusyAddress { get; set; } = "";
    public string CompleteAddress { get; set; } = "";

    /// <summary>
    /// Target n (1-based) is process n: Request In[511+n], Busy Out[511+n], Complete
    /// Out[511+count+n].
    /// </summary>
    public static List<SequenceTargetOption> CreateStandard(int count)
    {
        return Enumerable.Range(1, Math.Max(0, count)).Select(n => new SequenceTargetOption
        {
            Process = n,
            Position = $"Pos{n}",
            RequestAddress = $"In[{511 + n}]",
            BusyAddress = $"Out[{511 + n}]",
            CompleteAddress = $"Out[{511 + count + n}]"
        }).ToList();
    }

    public override string ToString() => $"P{Process} {Position}";
}

internal static class SequenceTargetBinding
{
    /// <summary>
    /// Refreshes each Move step's target data from the option with the same Process and Position,
    /// and returns one message per Move step whose target is not among the options.
    /// </summary>
    public static List<string> Bind(SequenceDefinition definition, List<SequenceTargetOption> options)
    {
        List<string> errors = [];
        if (definition?.Steps == null)
            return errors;

        for (int index = 0; index < definition.Steps.Count; index++)
        {
            SequenceStep step = definition.Steps[index];
            if (step == null || step.Action != "Move")
                continue;

            SequenceTargetOption? option = options?.FirstOrDefault(o =>
                o.Process == step.Process &&
                string.Equals(o.Position, step.Position?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (option == null)
            {
                errors.Add($"Step {index + 1}: Move target P{step.Process} {step.Position} is not available.");
                continue;
            }

            step.Position = option.Position;
            step.RequestAddress = option.RequestAddress;
            step.BusyAddress = option.BusyAddress;
            step.CompleteAddress = option.CompleteAddress;
        }
        return errors;
    }
}

internal static class SequenceDefinitionStore
{
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public static string Serialize(SequenceDefinition definition) =>
        JsonSerializer.Serialize(definition ?? new SequenceDefinition());

    /// <summary>
    /// Null, blank or unreadable text gives a new definition; the steps are never null and hold no
    /// null entries.
    /// </summary>
    public static SequenceDefinition Deserialize(string json)
    {
        SequenceDefinition? definition = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                definition = JsonSerializer.Deserialize<SequenceDefinition>(json, ReadOptions);
            }
            catch (JsonException)
            {
            }
        }
        definition ??= new SequenceDefinition();
        definition.Steps = (definition.Steps ?? new List<SequenceStep>()).Where(step => step != null).ToList();
        return definition;
    }
}
