/*
 * Reads, writes and deletes records so that readers see either the old or the whole new content:
 * each write goes to a sibling .tmp file that is then moved over the target. QueueWrite keeps one
 * pending text per path plus a FIFO of paths, drained by a single background thread started on
 * first use. FlushQueue, TryWriteAllText and TryDelete run on the caller's thread. QueueGate
 * guards the pending state and WriteGate serializes writes and deletes; when both are held,
 * WriteGate is taken first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace QuateRen.Core;

/// <summary>
/// Atomic/retrying file IO for records that are read while other sessions are
/// racing.
/// </summary>
public static class AtomicFile
{
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>Returns text or null when missing/unreadable after retries.</summary>
    public static string? TryReadAllText(string path, int attempts = 3, int retryMs = 15)
    {
        // After an IO or access error, each attempt but the last sleeps retryMs, so attempts=3 and
        // retryMs=15 wait at most 30 ms in all; attempts of zero or less return null at once.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                // A missing file returns null without retrying.
                if (!File.Exists(path)) return null;
                // Sharing Write and Delete lets others keep writing, replacing or deleting the
                // file while it is open for reading.
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                // A byte order mark, if present, still decides the encoding; otherwise UTF-8 is
                // used.
                using var reader = new StreamReader(stream, Utf8NoBom, detectEncodingFromByteOrderMarks: true);
                return reader.ReadToEnd();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            if (attempt + 1 < attempts)
            {
                Thread.Sleep(retryMs);
            }
        }

        return null;
    }

    private static readonly object QueueGate = new();
    private static readonly Dictionary<string, string> Pending = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Queue<string> PendingOrder = new();
    private static readonly object WriteGate = new();
    private static bool _workerStarted;

    /// <summary>
    /// Coalesces rapid writes so each path is written at most once ahead —
    /// latest content wins. Durable writes must keep using the synchronous
    /// TryWriteAllText.
    /// </summary>
    public static void QueueWrite(string path, string text)
    {
        lock (QueueGate)
        {
            Pending[path] = text;
            // Queueing a path that is already waiting only replaces its text, so it keeps its
            // place and is written once.
            if (!PendingOrder.Contains(path)) PendingOrder.Enqueue(path);
            if (!_workerStarted)
            {
                _workerStarted = true;
                var worker = new Thread(WriterLoop) { IsBackground = true, Name = "cco-atomic-writer" };
                worker.Start();
            }

            // Wakes the worker if it is waiting on an empty queue.
            Monitor.Pulse(QueueGate);
        }
    }

    /// <summary>Flush queued writes (best effort).</summary>
    public static void FlushQueue(int maxMs = 1500)
    {
        var deadline = Environment.TickCount64 + maxMs;
        while (Environment.TickCount64 < deadline)
        {
            lock (QueueGate) { if (PendingOrder.Count == 0) break; }
            // Drains on the caller's thread alongside the worker and stops at the deadline even if
            // entries remain.
            if (!DrainOne()) break;
        }

        // The worker may have dequeued the last path and still be writing it; it holds WriteGate until done.
        lock (WriteGate) { }
    }

    private static bool DrainOne()
    {
        lock (WriteGate)
        {
            string? path;
            string? text;
            lock (QueueGate)
            {
                if (PendingOrder.Count == 0) return false;
                path = PendingOrder.Dequeue();
                // A path can stay in the order queue without text after TryWriteAllText or
                // TryDelete removed it; such an entry is dropped.
                if (!Pending.TryGetValue(path, out text)) return true;
                Pending.Remove(path);
            }

            WriteNow(path, text);
            return true;
        }
    }

    private static void WriterLoop()
    {
        while (true)
        {
            lock (QueueGate)
            {
                while (PendingOrder.Count == 0) Monitor.Wait(QueueGate);
            }

            // Errors go to FaultWriter.Write and the loop keeps going, so later writes still
            // happen.
            try { DrainOne(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                FaultWriter.Write("atomic-writer", ex);
            }
        }
    }

    public static bool TryWriteAllText(string path, string text)
    {
        // Dropping queued text for this path keeps the worker from later replacing this write with
        // older content.
        lock (QueueGate) Pending.Remove(path);
        lock (WriteGate)
        {
            return WriteNow(path, text);
        }
    }

    private static bool WriteNow(string path, string text)
    {
        var tempPath = path + ".tmp";
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(tempPath, text, Utf8NoBom);
            // The rename swaps the whole file in one step, so readers never see a partial one.
            File.Move(tempPath, path, overwrite: true);
            return true;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // On failure the temp file is removed on a best-effort basis, and false means the target
        // was not replaced.
        try
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        return false;
    }

    public static bool TryDelete(string path)
    {
        // Dropping queued text stops the worker from recreating the file after the delete.
        lock (QueueGate) Pending.Remove(path);
        lock (WriteGate)
        {
            try
            {
                // A file that is already missing counts as success.
                if (File.Exists(path)) File.Delete(path);
                return true;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            return false;
        }
    }

    public static DateTime TryGetLastWriteUtc(string path)
    {
        try
        {
            // DateTime.MinValue stands for a missing or unreadable file.
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }
        catch (IOException)
        {
            return DateTime.MinValue;
        }
        catch (UnauthorizedAccessException)
        {
            return DateTime.MinValue;
        }
    }
}
