/*
 * Runs HmiScriptEngine end to end. Parse turns script text into branches, SelectBranch checks
 * their conditions against a ScriptContext built from a read callback and a write callback, and
 * ExecuteBranchAsync runs only the chosen branch, writing through the same context. Parse failures
 * come back as ScriptParseException carrying the line where parsing stopped.
 */
namespace Communications_tool.Tests;

/// <summary>HmiScriptEngine: a script parsed, its branch chosen and run, and parse errors with their line.</summary>
public class ScriptTests
{
    [Fact]
    public async Task SelectedBranchRunsAgainstTheContext()
    {
        const string script = """
            If In[1] == ON
                Out[1] = ON;
            ElseIf InW[2] >= 5 And Not In[3]
                # comment only
                OutW[3] = InW[2] * 2 + 1; // trailing comment
                Pulse Out[4], T[0.02];
                Wait In[5] == ON, T[1];
                Delay T[0.01];
            Else
                Out[1] = OFF;
            EndIf;
            """;
        // In[1] is OFF, so the If fails. InW[2] is 7, which passes >= 5. In[3] is left absent, so
        // its read returns null. In[5] is ON, so the Wait is already met.
        var values = new Dictionary<string, string> { ["In[1]"] = "OFF", ["InW[2]"] = "7", ["In[5]"] = "ON" };
        var writes = new List<string>();
        // Both callbacks lock the same dictionary, so every write is stored and recorded in one
        // step.
        var context = new HmiScriptEngine.ScriptContext(
            address => { lock (values) return values.TryGetValue(address, out var v) ? v : null!; },
            (address, value) => { lock (values) { values[address] = value; writes.Add($"{address}={value}"); } });

        var program = HmiScriptEngine.Parse(script);
        var engine = new HmiScriptEngine();
        int branch = engine.SelectBranch(program, context);

        Assert.Equal(new[] { "If", "ElseIf", "Else" }, program.Branches.Select(b => b.Name));
        Assert.Equal(1, branch);
        // Lines are counted from 1 within the raw string, and the ElseIf sits on the third line.
        Assert.Equal(3, program.Branches[1].LineNumber);
        await engine.ExecuteBranchAsync(program, branch, context, CancellationToken.None);
        // The word is 7 * 2 + 1 = 15, and the Pulse writes ON and then OFF. The comment lines, the
        // Wait and the Delay add no writes.
        Assert.Equal(new[] { "OutW[3]=15", "Out[4]=ON", "Out[4]=OFF" }, writes);
    }

    [Theory]
    [InlineData("If In[1] == ON\n    Out[1] = ON;\n    Jump;\nEndIf;", 3, "Expected Pulse, Wait, Delay or IO assignment.")]
    [InlineData("If TRUE\n\n    Wait In[1] == abc, T[1];\nEndIf;", 3, "Unknown identifier 'abc'.")]
    [InlineData("Out[1] = ON;\nIf TRUE\nEndIf;", 1, "Script must start with If.")]
    [InlineData("If TRUE\n    Out[1] = ON;", 2, "Missing EndIf;.")]
    [InlineData("If TRUE\nEndIf;\nIf TRUE", 3, "Only one top-level If block is supported.")]
    public void ParseErrorsCarryTheirLine(string script, int line, string message)
    {
        var error = Assert.Throws<HmiScriptEngine.ScriptParseException>(() => HmiScriptEngine.Parse(script));
        Assert.Equal(message, error.Message);
        Assert.Equal(line, error.LineNumber);
    }
}
