using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuateRen.Core;

/// <summary>
/// The outcome of one attempt to write overlay-config.json. Callers that merely save user preferences
/// may ignore it; the firmware writer must not - it has to know whether the write actually landed so it
/// can keep an honest dirty state and retry on the next scan.
/// </summary>
public readonly record struct ConfigWriteResult(bool Ok, int Attempts, bool LockTaken, string Detail)
{
    public static ConfigWriteResult Fail(string detail) => new(false, 0, false, detail);
}

/// <summary>
/// How every process in the app writes overlay-config.json.
///
/// The rule it enforces: <b>never write config from an in-memory baseline.</b> Read the current file,
/// change the few keys you own, write that back. A writer whose baseline is a snapshot taken at startup
/// overwrites every preference saved since then - by the tray app, by the clean-install path, by another
/// screen - with stale values. That is how users lose their distro, wallpaper and layout choices.
///
/// It also enforces one-writer-at-a-time with a named mutex and write-then-replace atomicity, because the
/// overlay and the control screen are separate processes that both write this one file.
/// </summary>
public static class ConfigWriter
{
    /// <summary>Long enough for a sibling process's write; short enough that a wedged one cannot stall a scan.</summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// One name for the shared config-write lock. Both processes run the same user in the same desktop
    /// session, so Local is the right scope and matches the firmware's other local mutexes.
    /// </summary>
    public const string MutexName = @"Local\QuateRenOrbsConfigWrite";

    private const int MaxAttempts = 4;

    /// <summary>
    /// The one sanctioned way to change a preference: read the current file, let <paramref name="mutate" />
    /// edit the current object in place, then write it back. Return false from the callback when there is
    /// nothing to change.
    /// </summary>
    /// <remarks>
    /// Re-checking the file's stamp immediately before the replace catches a tray save (which has no lock
    /// of its own) that landed during our read; the retry then re-reads it, so neither writer's changes
    /// are lost. The named mutex covers the overlay &lt;-&gt; overlay case and the well-behaved case where we
    /// simply wait our turn.
    /// </remarks>
    public static ConfigWriteResult Mutate(Func<JsonObject, bool> mutate, string? configPath = null, string? versionPath = null)
    {
        string path = configPath ?? CrystalPaths.ConfigFile;
        string signal = versionPath ?? CrystalPaths.ConfigVersionSignal;
        using var mutex = new Mutex(false, MutexName);
        bool taken = false;
        try
        {
            // An abandoned mutex still passes ownership to this thread, so it is taken. If the
            // wait times out, the write goes ahead without the lock, and LockTaken reports that.
            try { taken = mutex.WaitOne(LockTimeout); } catch (AbandonedMutexException) { taken = true; }
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                (JsonObject? tree, string stamp, string? readError) = ReadTree(path);
                // A read error means the file is damaged or unreadable. It is never written, so
                // the intact parts survive.
                if (readError != null) return new ConfigWriteResult(false, attempt, taken, readError);
                // The callback may run up to four times, once per attempt, on a fresh tree each
                // time. It must be safe to repeat.
                if (!mutate(tree!)) return new ConfigWriteResult(true, attempt, taken, "no change; nothing written");
                // The file is stamped again just before the write. A change since the read means
                // another save landed, so the loop re-reads and merges with it rather than
                // overwriting it.
                if (Stamp(path) != stamp)
                {
                    if (attempt == MaxAttempts) return new ConfigWriteResult(false, attempt, taken, "config changed underneath us on every attempt; nothing written");
                    continue;
                }
                string? writeError = WriteTree(path, tree!);
                if (writeError != null) return new ConfigWriteResult(false, attempt, taken, writeError);
                // The version signal is bumped only after a successful replace, so readers are
                // never told about a write that did not land.
                BumpVersion(signal);
                return new ConfigWriteResult(true, attempt, taken, attempt == 1 ? "written" : $"written after {attempt} attempts (config moved under us)");
            }
            return new ConfigWriteResult(false, MaxAttempts, taken, "retries exhausted");
        }
        finally
        {
            // The mutex is released only if this thread holds it. A release without ownership
            // would throw.
            if (taken) { try { mutex.ReleaseMutex(); } catch (ApplicationException) { } }
        }
    }

    /// <summary>size|ticks identity of a config file, or a sentinel for the two non-file states.</summary>
    private static string Stamp(string path)
    {
        try
        {
            FileInfo fi = new(path);
            // The stamp combines size and write time, for example "512|638000000000000000". Two
            // writes of the same size within one timestamp tick look identical.
            return fi.Exists ? $"{fi.Length}|{fi.LastWriteTimeUtc.Ticks}" : "absent";
        }
        catch (IOException) { return "unreadable"; }
        catch (UnauthorizedAccessException) { return "unreadable"; }
    }

    /// <summary>
    /// The live config root, or (node: null, error) when the file exists but cannot be trusted - in that
    /// case the caller must not write at all, because rewriting a damaged file silently destroys whatever
    /// of it is still intact.
    /// </summary>
    private static (JsonObject? node, string stamp, string? error) ReadTree(string path)
    {
        string stamp = Stamp(path);
        // A missing or blank file starts an empty root. Unlike a damaged file, there is nothing to
        // lose.
        if (!File.Exists(path)) return (new JsonObject(), stamp, null);
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        { return (null, stamp, "could not read config: " + x.GetType().Name + ": " + x.Message); }
        if (string.IsNullOrWhiteSpace(text)) return (new JsonObject(), stamp, null);
        try
        {
            // A comment or trailing comma must not make the whole file look corrupt - that would disable the
            // safety net entirely - but genuinely unreadable content must still be refused.
            JsonDocumentOptions tolerant = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            JsonObject? obj = JsonNode.Parse(text, documentOptions: tolerant) as JsonObject;
            return obj != null ? (obj, stamp, null) : (null, stamp, "config root is not a JSON object; refusing to replace it");
        }
        catch (JsonException x)
        { return (null, stamp, "config is corrupt and was NOT overwritten: " + x.Message); }
    }

    /// <summary>
    /// CRLF (the repo's committed style for this file), UTF-8 without BOM, written to a sibling temp file
    /// and then swapped in, so a reader never observes a half-written config.
    /// </summary>
    private static string? WriteTree(string path, JsonObject node)
    {
        try
        {
            string? dir = Path.GetDirectoryName(path);
            if (dir != null && dir.Length > 0) Directory.CreateDirectory(dir);
            using MemoryStream ms = new();
            using (Utf8JsonWriter writer = new(ms, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                node.WriteTo(writer);
            string json = Encoding.UTF8.GetString(ms.ToArray());
            // Line endings are first folded to LF and then expanded, so existing CRLFs are not
            // doubled to CR CR LF.
            json = json.Replace("\r\n", "\n").Replace("\n", "\r\n");
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            // File.Replace needs an existing target, so the first write moves the temp file into
            // place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            return null;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        { return "could not write config: " + x.GetType().Name + ": " + x.Message; }
    }

    private static void BumpVersion(string versionPath)
    {
        try
        {
            string? dir = Path.GetDirectoryName(versionPath);
            if (dir != null && dir.Length > 0) Directory.CreateDirectory(dir);
            AtomicFile.TryWriteAllText(versionPath, DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        { FaultWriter.Write("config.versionbump", x); }
    }

    // ---------------- tree helpers for callers that write a section in place ----------------

    /// <summary>Sets a numeric node only when the value differs; returns whether anything changed.</summary>
    public static bool SetNumber(JsonObject parent, string key, double value)
    {
        // A difference under 1e-9 counts as equal, so round-tripped doubles do not cause needless
        // writes.
        if (parent[key] is JsonValue v && v.TryGetValue<double>(out double cur) && Math.Abs(cur - value) < 1e-9) return false;
        parent[key] = JsonValue.Create(value);
        return true;
    }

    /// <summary>Sets a string node only when the value differs; returns whether anything changed.</summary>
    public static bool SetString(JsonObject parent, string key, string value)
    {
        // The match ignores case, so a change that only alters case counts as no change and is not
        // written.
        if (parent[key] is JsonValue v && v.TryGetValue<string>(out string? cur) && string.Equals(cur, value, StringComparison.OrdinalIgnoreCase)) return false;
        parent[key] = JsonValue.Create(value);
        return true;
    }

    /// <summary>Sets a boolean node only when the value differs; returns whether anything changed.</summary>
    public static bool SetBool(JsonObject parent, string key, bool value)
    {
        if (parent[key] is JsonValue v && v.TryGetValue<bool>(out bool cur) && cur == value) return false;
        parent[key] = JsonValue.Create(value);
        return true;
    }

    /// <summary>
    /// Replaces a string array only when it differs in content and order. Assigning the same node to a new
    /// parent would throw, so the replacement is always a fresh array.
    /// </summary>
    public static bool SetStringArray(JsonObject parent, string key, IReadOnlyList<string> values)
    {
        if (parent[key] is JsonArray arr && arr.Count == values.Count)
        {
            bool same = true;
            for (int i = 0; i < values.Count; i++)
                if (arr[i] is not JsonValue v || !v.TryGetValue<string>(out string? s) || !string.Equals(s, values[i], StringComparison.Ordinal)) { same = false; break; }
            if (same) return false;
        }
        JsonArray fresh = new();
        foreach (string v in values) fresh.Add(JsonValue.Create(v));
        parent[key] = fresh;
        return true;
    }

    /// <summary>Gets the object at <paramref name="key" />, creating and attaching it when absent.</summary>
    public static JsonObject Section(JsonObject root, string key) => root[key] as JsonObject ?? ((JsonObject)(root[key] = new JsonObject()));

    /// <summary>
    /// A blank or whitespace string also yields the fallback.
    /// </summary>
    public static string Str(JsonObject? parent, string key, string fallback) => parent?[key] is JsonValue v && v.TryGetValue<string>(out string? s) && !string.IsNullOrWhiteSpace(s) ? s : fallback;

    /// <summary>A number that may have been written as a string or by a hand-edited file; non-finite falls back.</summary>
    public static double Number(JsonObject? parent, string key, double fallback)
    {
        if (parent?[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<double>(out double d)) return d;
        // Strings are parsed with the invariant culture, so "1.5" reads the same whatever the
        // locale.
        if (v.TryGetValue<string>(out string? s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) &&
            double.IsFinite(d)) return d;
        return fallback;
    }

    public static bool Bool(JsonObject? parent, string key, bool fallback)
    {
        if (parent?[key] is not JsonValue v) return fallback;
        if (v.TryGetValue<bool>(out bool b)) return b;
        if (v.TryGetValue<string>(out string? s) && bool.TryParse(s, out b)) return b;
        return fallback;
    }

    /// <summary>
    /// The live config root for a caller that needs to read only. Null when the file exists but cannot be
    /// trusted - a read must not be allowed to stand in for a structurally valid config.
    /// </summary>
    public static JsonObject? Read(string? configPath = null)
    {
        (JsonObject? tree, _, string? error) = ReadTree(configPath ?? CrystalPaths.ConfigFile);
        // Callers must treat null as "do not trust". An empty object is returned only for a
        // missing or blank file.
        return error == null ? tree : null;
    }
}
