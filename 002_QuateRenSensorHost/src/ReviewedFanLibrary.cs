using System.Diagnostics;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using LibreHardwareMonitor.Hardware;

namespace QuateRen.SensorHost;

/// <summary>
/// The motherboard fan adapter reflects on the hardware library's private Super I/O members, so it
/// runs only on the exact reviewed build: its file hash, version and the members it reaches into.
/// </summary>
internal static class ReviewedFanLibrary
{
    private static readonly (string Type, string[] Members)[] Shape =
    [
        ("LibreHardwareMonitor.Hardware.Motherboard.SuperIOHardware", ["_superIO", "_fans"]),
        ("LibreHardwareMonitor.Hardware.Motherboard.Lpc.Nct677X",
            ["Chip", "Controls", "_revision", "_isNuvotonVendor", "_port", "_lpcPort", "FAN_PWM_COMMAND_REG",
             "FAN_PWM_OUT_REG", "FAN_CONTROL_MODE_REG", "FAN_PWM_REQUEST_REG"]),
        ("LibreHardwareMonitor.Hardware.Mutexes", ["WaitIsaBus", "ReleaseIsaBus"]),
    ];

    internal static Assembly Library => typeof(Computer).Assembly;

    internal static string LibraryHash()
    {
        var path = Library.Location;
        return string.IsNullOrEmpty(path) || !File.Exists(path) ? "" : Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
    }

    /// <summary>Throws NotSupportedException unless the loaded library is the reviewed build.</summary>
    internal static void VerifyLoaded()
    {
        if (LibraryHash() != Nct6687DrFanAdapter.LibrarySha256)
            throw new NotSupportedException("The loaded hardware library is not the reviewed build.");
        if (FileVersionInfo.GetVersionInfo(Library.Location).ProductVersion?.Split('+')[0] != Nct6687DrFanAdapter.LibraryProductVersion)
            throw new NotSupportedException("The loaded hardware library version is not the reviewed version.");
        if (MissingMembers().FirstOrDefault() is { } missing)
            throw new NotSupportedException("The loaded hardware library lacks " + missing + ".");
    }

    internal static IEnumerable<string> MissingMembers()
    {
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (var (typeName, members) in Shape)
        {
            var type = Library.GetType(typeName);
            if (type is null) { yield return typeName; continue; }
            foreach (var member in members)
                if (type.GetMember(member, all).Length == 0) yield return typeName + "." + member;
        }
    }

    /// <summary>`--fan-library-self-test`: 0 when the loaded library is the reviewed one.</summary>
    internal static int Preflight()
    {
        try
        {
            VerifyLoaded();
            Console.WriteLine("PASS reviewed fan library " + Nct6687DrFanAdapter.LibraryProductVersion + " is loaded; no hardware was opened.");
            return 0;
        }
        catch (NotSupportedException ex)
        {
            Console.WriteLine("FAIL " + ex.Message + " No hardware was opened.");
            return 1;
        }
    }
}

/// <summary>`--fan-library-identity-tests`: the reviewed-library identity, one check per property.</summary>
internal static class ReviewedFanLibraryChecks
{
    internal static int Run()
    {
        int failed = 0;
        void Check(string name, bool ok) { Console.WriteLine((ok ? "PASS " : "FAIL ") + name); if (!ok) failed++; }
        Check("loaded hardware library bytes are the reviewed build", ReviewedFanLibrary.LibraryHash() == Nct6687DrFanAdapter.LibrarySha256);
        Check("earlier reviewed builds are recovery-only, never the loaded library",
            ReviewedFanLibrary.LibraryHash() is not (Nct6687DrFanAdapter.LegacyLibrarySha256 or Nct6687DrFanAdapter.PreviousLibrarySha256));
        var missing = ReviewedFanLibrary.MissingMembers().ToList();
        Check("reviewed Super I/O members are present" + (missing.Count == 0 ? "" : ": missing " + string.Join(", ", missing)), missing.Count == 0);
        bool refused = false;
        try { ReviewedFanLibrary.VerifyLoaded(); } catch (NotSupportedException) { refused = true; }
        Check("verification agrees with the identity checks", refused == (failed > 0));
        return failed == 0 ? 0 : 1;
    }
}

/// <summary>The directory form of the protected-file descriptor rule.</summary>
internal static class ProtectedAcl
{
    /// <summary>
    /// Inheritance blocked, owned by Administrators or SYSTEM, and only explicit Allow rules:
    /// full control for both, plus read-and-execute for <paramref name="reader"/> when given.
    /// </summary>
    internal static bool IsProtectedDirectory(DirectorySecurity security, SecurityIdentifier? reader) =>
        MotherboardFanControlFiles.HasProtectedDescriptor(security, reader);
}
