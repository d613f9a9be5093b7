using System.Diagnostics;
using Microsoft.Win32;

namespace QuateRen.SensorHost;

/// <summary>
/// Reports whether the PawnIO driver that the hardware library uses for port access is registered
/// with Windows, and its file version. The registration is not proof the driver works, hence
/// "registered-unverified". A failed probe is reported, never thrown.
/// </summary>
internal static class PawnIoBackendProbe
{
    internal static LhmBackendInfo Probe() => Probe(ReadRegistration);

    internal static LhmBackendInfo Probe(Func<(bool Installed, Version? Version)> probe)
    {
        try
        {
            var (installed, version) = probe();
            return new LhmBackendInfo
            {
                PawnIoState = installed ? "registered-unverified" : "not-installed",
                PawnIoInstalled = installed,
                PawnIoVersion = version?.ToString(),
            };
        }
        catch (Exception ex)
        {
            return new LhmBackendInfo { PawnIoState = "probe-failed", ProbeErrorType = ex.GetType().FullName };
        }
    }

    private static (bool Installed, Version? Version) ReadRegistration()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("PawnIO is a Windows driver.");
        using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
        if (service?.GetValue("ImagePath") is not string image) return (false, null);
        // Driver image paths are written relative to the system root, e.g. \SystemRoot\System32\drivers\PawnIO.sys.
        var path = Environment.ExpandEnvironmentVariables(image.Replace(@"\SystemRoot", "%SystemRoot%",
            StringComparison.OrdinalIgnoreCase).TrimStart('\\', '?'));
        var info = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path) : null;
        return (true, info is null ? null : new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart));
    }
}
