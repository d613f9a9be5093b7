namespace QuateRen.Core;

// The single definition of coordination locations. Each process holds its own
// copy of a relative path; a mismatch is a silent split where two writers fight
// over one file and neither party can tell, so every side resolves through here.
public static class CrystalPaths
{
    // Environment overrides for the per-user root and the runtime directory.
    public const string RootEnvVar = "CCO_ROOT";
    public const string RuntimeEnvVar = "CCO_RUNTIME";
    const string ConfigLeaf = "orbs.config.json";
    public const bool GuestMode = false;
    public const string GuestPrefix = "port-";

    // Per-user home for settings and runtime files.

    public static string Root => _root.Value;
    public static string RuntimeDir => _runtime.Value;
    public static string ConfigFile => Path.Combine(Root, ConfigLeaf);

    public static string Runtime(string leaf) => Path.Combine(RuntimeDir, leaf);

    // On-disk names drop the guest prefix, so every process names an orb's
    // files the same way.
    public static string FileId(string orbId) =>
        orbId.StartsWith(GuestPrefix, StringComparison.Ordinal)
            ? orbId[GuestPrefix.Length..] : orbId;

    // Per-orb runtime files; metric state and alert names are lower-cased.
    public static string Position(string orbId) => Runtime("orbs." + FileId(orbId) + ".position");

    public static string Heartbeat(string orbId) => Runtime("orbs." + FileId(orbId) + ".heartbeat");

    /// <summary>
    /// Lower-casing makes "CPU" and "cpu" share one file; position, heartbeat, pin and arrange
    /// files keep their case.
    /// </summary>
    public static string State(string metric) => Runtime("orbs." + FileId(metric).ToLowerInvariant() + ".state");

    public static string Alert(string metric) => Runtime("orbs." + FileId(metric).ToLowerInvariant() + ".alert");

    public static string Pin(string orbId) => Runtime("orbs." + FileId(orbId) + ".pinned");

    public static string Arrange(string orbId) => Runtime("orbs." + FileId(orbId) + ".arrange");

    public static string ClickThroughSignal => Runtime("orbs.clickthrough");

    public static string ConfigVersionSignal => Runtime("orbs.config.version");

    public static string ManualLayout => GuestScoped("manual-layout", ".json");

    public static string GuestScoped(string stem, string ext) =>
        Runtime(stem + ext);

    public static string HubPlacement => GuestScoped("hub", ".window");

    public static string HubOpenRequest => GuestScoped("hub.open", ".request");

    // The single per-user startup registration the orbs share.
    public static string StartupValueName => "QuateRenOrbs";

    // An existing directory from the environment wins, then the nearest
    // directory at or above the application that holds the config file, then
    // the per-user application-data directory, created with an empty config.
    static string ResolveRoot()
    {
        var assigned = Environment.GetEnvironmentVariable(RootEnvVar);
        // An override naming a missing directory is ignored, not created.
        if (!string.IsNullOrWhiteSpace(assigned) && Directory.Exists(assigned))
            return Path.TrimEndingDirectorySeparator(assigned);

        // Development checkout: a config file at or above the application wins.
        var probe = AppContext.BaseDirectory;
        // At most 12 levels are probed; the loop stops early once GetDirectoryName returns null at
        // a drive root.
        for (int depth = 0; depth < 12 && !string.IsNullOrEmpty(probe); depth++)
        {
            if (File.Exists(Path.Combine(probe, ConfigLeaf))) return Path.TrimEndingDirectorySeparator(probe);
            probe = Path.GetDirectoryName(probe.TrimEnd(Path.DirectorySeparatorChar));
        }

        var home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuateRenOrbs");
        try
        {
            Directory.CreateDirectory(home);
            var config = Path.Combine(home, ConfigLeaf);
            if (!File.Exists(config))
                File.WriteAllText(config, "{}");
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return home;
    }

    static string ResolveRuntime()
    {
        var assigned = Environment.GetEnvironmentVariable(RuntimeEnvVar);
        var path = !string.IsNullOrWhiteSpace(assigned)
            ? assigned
            : Path.Combine(Root, "runtime");

        try
        {
            Directory.CreateDirectory(path);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        return Path.TrimEndingDirectorySeparator(path);
    }

    /// <summary>
    /// Lazy gives one resolution per process, thread-safe by default; environment changes made
    /// after first use are not seen.
    /// </summary>
    static readonly Lazy<string> _root = new(ResolveRoot);
    static readonly Lazy<string> _runtime = new(ResolveRuntime);
}
