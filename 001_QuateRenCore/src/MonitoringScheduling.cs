using System;
using System.ComponentModel;
using System.Diagnostics;

namespace QuateRen.Core;

/// <summary>Keeps this process at a normal scheduling priority.</summary>
public static class MonitoringScheduling
{
    /// <summary>Returns this process to the same base priority as a normally launched application.</summary>
    public static void NormalizeOwnProcess()
    {
        // Priority classes are changed only on Windows; on every other OS this does nothing.
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            using var process = Process.GetCurrentProcess();
            // Only Idle and BelowNormal are raised; a process already running above normal keeps
            // its priority.
            if (NeedsNormalization(process.PriorityClass)) process.PriorityClass = ProcessPriorityClass.Normal;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            // Leave the host as-is if Windows refuses a priority update.
        }
    }

    /// <summary>Whether a priority class is below normal and should be raised.</summary>
    public static bool NeedsNormalization(ProcessPriorityClass priority)
        => priority is ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal;
}
