/*
 * Runs two PowerShell child scripts through SmartMembers.RunProcessForSelfTest and reports each
 * outcome through the supplied check callback as a named pass or fail. One script floods stderr
 * before writing stdout. The other starts a long-running ping and outlives a short timeout. Each
 * case is judged from the returned record's flags, the captured text, the elapsed time and whether
 * the spawned descendant survives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace QuateRen.SensorHost
{
    internal static partial class TelemetryProviderSelfTest
    {
        static void RunSmartCtlProcessRunnerSelfTests(Action<string, bool> check)
        {
            // Builds a non-shell, windowless start info with both pipes redirected, passing the
            // script as its own ArgumentList entry so the command string needs no quoting.
            ProcessStartInfo Fixture(string executable, string command) => new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList =
                {
                    "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", command
                }
            };
            // Resolves Windows PowerShell under the system folder instead of relying on PATH; if
            // it is absent, one failure is recorded and both cases are skipped.
            string powerShell = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            if (!File.Exists(powerShell))
            {
                check("smartctl runner fixture is available", false);
                return;
            }

            // The check requires stdout to be exactly FLOOD_OK and stderr to hold all 262144
            // characters, so none of the flood may be lost or truncated.
            var flood = SmartMembers.RunProcessForSelfTest(
                Fixture(powerShell,
                    "[Console]::Error.Write(('E' * 262144)); " +
                    "[Console]::Error.Flush(); " +
                    "[Console]::Out.Write('FLOOD_OK'); [Console]::Out.Flush()"),
                TimeSpan.FromSeconds(10));
            check("smartctl runner drains a full stderr pipe without deadlock",
                flood is { Started: true, TimedOut: false, WaitFailed: false,
                    ExitProven: true, OutputDrainComplete: true,
                    StdOut: "FLOOD_OK" } &&
                flood.StdErr.Length == 262144);

            // The child prints its own descendant PID only after it has
            // successfully spawned that descendant. A tree-kill that
            // signals only the PowerShell parent would leave PING alive.
            var timeoutStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The 3-second limit is far shorter than the script's 30-second sleep, so this run can
            // only end through the timeout path.
            var treeTimeout = SmartMembers.RunProcessForSelfTest(
                Fixture(powerShell,
                    "$child=Start-Process -FilePath " +
                    "(Join-Path $env:WINDIR 'System32\\ping.exe') " +
                    "-ArgumentList @('-t','127.0.0.1') -WindowStyle Hidden -PassThru; " +
                    "[Console]::Out.WriteLine('CHILD_PID=' + $child.Id); " +
                    "[Console]::Out.Flush(); Start-Sleep -Seconds 30"),
                TimeSpan.FromSeconds(3));
            timeoutStopwatch.Stop();
            // Takes the first stdout line starting with CHILD_PID=; if none is found, childPid
            // stays 0 and the check fails.
            string childPidLine = treeTimeout.StdOut
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(line => line.StartsWith(
                    "CHILD_PID=", StringComparison.Ordinal));
            // Reports non-positive ids, ids with no process and exited processes as not running.
            static bool ProcessExists(int pid)
            {
                if (pid <= 0) return false;
                try
                {
                    using var process = System.Diagnostics.Process.GetProcessById(pid);
                    return !process.HasExited;
                }
                catch (ArgumentException) { return false; }
                catch (InvalidOperationException) { return false; }
            }
            int childPid = childPidLine != null &&
                int.TryParse(childPidLine["CHILD_PID=".Length..], out int parsedPid)
                ? parsedPid : 0;
            // Allows up to 2 seconds, polling every 25 ms, for the descendant to disappear after
            // the timeout.
            var reapStopwatch = System.Diagnostics.Stopwatch.StartNew();
            while (ProcessExists(childPid) &&
                   reapStopwatch.Elapsed < TimeSpan.FromSeconds(2))
                System.Threading.Thread.Sleep(25);
            bool childStillAlive = ProcessExists(childPid);
            // This is cleanup only: the survivor is killed only if it is still named PING,
            // guarding against a reused id, and the check still fails because childStillAlive was
            // recorded first.
            if (childStillAlive)
            {
                try
                {
                    using var process = System.Diagnostics.Process.GetProcessById(childPid);
                    if (string.Equals(process.ProcessName, "PING",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(2000);
                    }
                }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
            // The 12-second bound leaves room for the 3-second timeout plus the kill and drain,
            // and stays well under the 30-second sleep.
            check("timed-out smartctl runner kills descendants and drains both pipes",
                childPid > 0 && !childStillAlive &&
                treeTimeout is { Started: true, TimedOut: true, WaitFailed: false,
                    ForcedTermination: true, ExitProven: true,
                    OutputDrainComplete: true } &&
                timeoutStopwatch.Elapsed < TimeSpan.FromSeconds(12));
        }
    }
}
