/*
 * Test helper: runs the device stand-in (stubs/DeviceStandIn, built with the tests) under Mono.
 *
 *   using (StandIn.Start("modbus")) { ... 127.0.0.1:502 answers ... }
 *   using (StandIn.Start("eip", "virtualbus")) { ... }
 *   using (StandIn.Start("mc", "--port", "5001")) { ... }
 *
 * The arguments are the stand-in's own: modes modbus, eip, mc, virtualbus, echo or all, each
 * followed by its options (see the top of stubs/DeviceStandIn/Program.cs). Start returns once every
 * mode listens, or throws with the stand-in's output if it exits or is not ready within 20 s.
 * Dispose kills the process.
 */
using System.Diagnostics;
using System.Text;

namespace Communications_tool.Tests;

internal static class StandIn
{
    public static IDisposable Start(params string[] args)
    {
        var output = new StringBuilder();
        var ready = new ManualResetEventSlim();
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("mono", $"\"{ExePath()}\" {string.Join(" ", args)}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            }
        };
        process.OutputDataReceived += (_, e) =>
        {
            lock (output) output.AppendLine(e.Data);
            if (e.Data == "DeviceStandIn ready") ready.Set();
        };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var running = new Running(process);
        var clock = Stopwatch.StartNew();
        while (!ready.Wait(100))
        {
            if (process.HasExited || clock.ElapsedMilliseconds > 20000)
            {
                running.Dispose();
                lock (output) throw new InvalidOperationException("The device stand-in did not start:\n" + output);
            }
        }
        return running;
    }

    // The tests run from tests/Communications_tool.Tests/bin/<config>/net48, and the stand-in is built
    // into stubs/DeviceStandIn/bin/<config>/net48; the tests' own configuration is tried first.
    private static string ExePath()
    {
        string testDirectory = Path.GetDirectoryName(typeof(StandIn).Assembly.Location)!;
        string configuration = Path.GetFileName(Path.GetDirectoryName(testDirectory)!);
        string root = Path.GetFullPath(Path.Combine(testDirectory, "..", "..", "..", "..", ".."));
        foreach (string candidate in new[] { configuration, "Release", "Debug" })
        {
            string exe = Path.Combine(root, "stubs", "DeviceStandIn", "bin", candidate, "net48", "DeviceStandIn.exe");
            if (File.Exists(exe)) return exe;
        }
        throw new FileNotFoundException("DeviceStandIn.exe is not built; bash tests/run builds it.");
    }

    private sealed class Running(Process process) : IDisposable
    {
        public void Dispose()
        {
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) { }
            process.WaitForExit(5000);
            process.Dispose();
        }
    }
}
