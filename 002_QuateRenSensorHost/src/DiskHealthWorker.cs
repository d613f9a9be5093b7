/*
 * Runs slow disk health reads on one background thread so callers never wait for them. Request
 * returns a stored result for a disk if there is one; otherwise it queues that disk when the
 * worker is idle and answers at once with a placeholder reading. The thread takes the single
 * pending request under the lock, calls the read delegate outside it, and stores the outcome under
 * the disk key, so callers must ask again to get it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using QuateRen.Core;

namespace QuateRen.SensorHost;

internal sealed class DiskHealthWorker : IDisposable
{
    private readonly Func<WinDisk, DateTime, DiskHealthReading> read;
    private readonly object gate = new();
    private readonly AutoResetEvent ready = new(false);
    private readonly Dictionary<string, DiskHealthReading> completed = new(StringComparer.Ordinal);
    private readonly Thread thread;
    /// <summary>
    /// Holds at most one queued request: a Request made while another is queued or running is not
    /// recorded, and that caller only gets the placeholder.
    /// </summary>
    private (string Key, WinDisk Disk, DateTime At)? pending;
    private bool running;
    private bool stopping;
    internal DiskHealthWorker(Func<WinDisk, DateTime, DiskHealthReading> read)
    {
        this.read = read;
        thread = new Thread(Loop) { IsBackground = true, Name = "CCO optional disk health" };
        thread.Start();
    }
    internal DiskHealthReading Request(WinDisk disk, DateTime at)
    {
        // The key joins number, bus type, trimmed serial and name with NUL separators, so disks
        // that differ in any part get separate results.
        var key = $"{disk.DiskNumber}\0{disk.BusType}\0{disk.SerialNumber?.Trim()}\0{disk.Name}";
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(stopping, this);
            // Removing consumes the result, so the next Request for the same disk starts a fresh
            // read.
            if (completed.Remove(key, out var done))
                return done;
            if (!running && pending is null)
            {
                pending = (key, disk, at);
                ready.Set();
            }
            return new DiskHealthReading(false, "Detailed drive health is still being collected; other readings continue.",
                at, default, default, default, "unknown", "nvme-health-log", true);
        }
    }
    private void Loop()
    {
        while (true)
        {
            ready.WaitOne();
            (string Key, WinDisk Disk, DateTime At) work;
            DiskHealthReading outcome;
            lock (gate)
            {
                if (stopping) { ready.Dispose(); break; }
                if (pending is not { } queued) continue;
                work = queued; pending = null; running = true;
            }
            try { outcome = read(work.Disk, work.At); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                outcome = new DiskHealthReading(false, $"Detailed health collection failed ({ex.GetType().Name}).",
                    work.At, default, default, default, "unknown", "nvme-health-log", false);
            }
            lock (gate)
            {
                running = false;
                if (stopping) { ready.Dispose(); break; }
                // Caps stored results at 64: when the store is full and the key is new, the first
                // key in enumeration order is dropped.
                if (completed.Count >= 64 && !completed.ContainsKey(work.Key))
                    completed.Remove(completed.Keys.First());
                completed[work.Key] = outcome;
            }
        }
    }
    public void Dispose()
    {
        lock (gate) { if (stopping) return; stopping = true; pending = null; ready.Set(); }
        // A stuck native operation must not hold up the exit; the worker is abandoned after a bounded wait.
        thread.Join(250);
    }
}
