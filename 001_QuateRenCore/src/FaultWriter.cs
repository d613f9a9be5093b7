namespace QuateRen.Core;

/// <summary>
/// Records the last suppressed exception a publisher swallowed so an operator can find it.
/// One file per component under <see cref="CrystalPaths.Runtime"/>, overwritten on each
/// distinct fault (re-writing an identical one within a process's life is a no-op).
/// </summary>
public static class FaultWriter
{
    /// <summary>
    /// Last detail recorded per component; identical repeats are skipped so a recurring fault
    /// rewrites its file only once.
    /// </summary>
    private static readonly Dictionary<string, string> Seen = new(StringComparer.Ordinal);

    public static void Write(string component, string detail)
    {
        try
        {
            lock (Seen)
            {
                // Dedup is per component and exact text only, so a detail that differs in any
                // character writes again.
                if (Seen.TryGetValue(component, out var prior) && prior == detail) return;
                Seen[component] = detail;
            }
            // The file write happens outside the lock, so slow disk I/O never blocks other
            // components recording faults.
            AtomicFile.TryWriteAllText(CrystalPaths.Runtime($"cco.{component}.fault"), $"{DateTime.UtcNow:O}|{component}|{detail}");
        }
        catch
        {
            // Never let fault recording itself become the fault being recorded.
        }
    }

    /// <summary>
    /// Only the exception type name and message are kept; stack trace and inner exceptions are
    /// dropped.
    /// </summary>
    public static void Write(string component, Exception ex) => Write(component, ex.GetType().Name + ": " + ex.Message);

    /// <summary>Clears a component's recorded fault after a recovery, so a healthy component never reads as faulted.</summary>
    public static void Clear(string component)
    {
        try
        {
            // Forgetting the entry first lets the same fault be written again if it recurs after
            // recovery.
            lock (Seen) Seen.Remove(component);
            File.Delete(CrystalPaths.Runtime($"cco.{component}.fault"));
        }
        catch
        {
        }
    }

    /// <summary>True when this component has recorded a fault in this process that has not since been cleared.</summary>
    public static bool HasRecorded(string component)
    {
        lock (Seen) return Seen.ContainsKey(component);
    }
}
