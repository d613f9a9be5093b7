/*
 * Runs the worker executable as a child process with "--amd-worker" and exchanges lines with it
 * over redirected stdin and stdout. SendPoll writes a "poll" request and ReadLineAsync returns the
 * reply line. Stop first asks for "exit", then kills the process tree, widening its timeouts as it
 * escalates.
 */
namespace QuateRen.SensorHost;

using System.Diagnostics;

/// <summary>Process boundary behind the ADLX worker transport.</summary>
internal sealed class ProcessAmdWorkerTransport : IAmdWorkerTransport
{
    private readonly Process _process;

    private ProcessAmdWorkerTransport(Process process) => _process = process;

    internal static IAmdWorkerTransport? Start(string workerPath)
    {
        // Process.Start can return null, and Start then returns null instead of a transport.
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = workerPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            ArgumentList = { "--amd-worker" },
        });
        return process is null ? null : new ProcessAmdWorkerTransport(process);
    }

    public bool HasExited => _process.HasExited;
    public void SendPoll()
    {
        _process.StandardInput.WriteLine("poll");
        // Flushing pushes the line to the worker immediately rather than leaving it buffered.
        _process.StandardInput.Flush();
    }
    public Task<string?> ReadLineAsync() => _process.StandardOutput.ReadLineAsync();
    public void Stop()
    {
        if (_process.HasExited) return;
        try
        {
            // An IOException here means the pipe is already closed and is ignored, because the
            // kill path still follows.
            _process.StandardInput.WriteLine("exit");
            _process.StandardInput.Flush();
        }
        catch (IOException)
        {
        }
        if (_process.WaitForExit(750)) return;
        // Kill(true) ends the whole process tree. InvalidOperationException is ignored only if the
        // worker has exited in the meantime.
        try { _process.Kill(true); }
        catch (InvalidOperationException) when (_process.HasExited) { }
        if (!_process.WaitForExit(2000))
            throw new TimeoutException("ADLX worker did not exit after termination");
    }
    /// <summary>
    /// Dispose releases the Process object only and does not stop the worker, so call Stop first.
    /// </summary>
    public void Dispose() => _process.Dispose();
}
