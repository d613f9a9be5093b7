/*
 * Keeps one JSON journal of GPU fan settings per adapter, in a file named by the uppercase hex
 * SHA-256 of the adapter string. The constructor opens a companion .lock file with no sharing, so
 * a second store for the same adapter cannot open while the first is undisposed. Read,
 * ReadExisting and Inventory all go through ReadPath, which returns null for a missing file and
 * throws InvalidDataException for oversized or malformed content. Save replaces the journal by
 * writing a temporary file and moving it over, and Clear deletes the journal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuateRen.Core;

namespace QuateRen.SensorHost;

sealed class GpuFanStore : IGpuFanStore, IDisposable
{
    readonly string _path;
    readonly System.IO.FileStream _lease;
    /// <summary>
    /// Web defaults mean camelCase property names on write and case-insensitive matching on read.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web);

    internal static string DefaultDirectory => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "QuateRen Orbs", "GpuFanControl");

    /// <summary>
    /// A 32-byte digest becomes 64 hex characters, so any adapter string, however long or odd,
    /// yields a fixed-length file name that Inventory can recognise.
    /// </summary>
    internal static string AdapterPath(string adapter, string suffix, string? directory = null)
    {
        byte[] bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(adapter));
        return System.IO.Path.Combine(directory ?? DefaultDirectory, System.Convert.ToHexString(bytes) + suffix);
    }

    /// <summary>
    /// Checks only the default directory.
    /// </summary>
    internal static bool HasSavedState(string adapter) => System.IO.File.Exists(AdapterPath(adapter, ".json"));
    /// <summary>Claims the adapter journal. The separate lock file is held exclusively for the
    /// lifetime of the store.</summary>
    internal GpuFanStore(string adapter, string? directory = null)
    {
        directory ??= DefaultDirectory;
        System.IO.Directory.CreateDirectory(directory);
        // Must stay identical to AdapterPath, or Inventory's identity check and ReadExisting would
        // look for a different file than this store writes.
        string identity = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(adapter)));
        _path = System.IO.Path.Combine(directory, identity + ".json");
        // FileShare.None makes any other open of this lock file fail with an IOException until
        // Dispose. The lock file itself is never deleted here.
        _lease = new(System.IO.Path.Combine(directory, identity + ".lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
    }

    public GpuFanJournal? Read() => ReadPath(_path);
    internal static GpuFanJournal? ReadExisting(string adapter, string? directory = null) => ReadPath(AdapterPath(adapter, ".json", directory));
    /// <summary>
    /// Throws rather than skipping when any well-named record is too many, unreadable or
    /// mismatched, so callers get all valid records or none.
    /// </summary>
    internal static IReadOnlyList<GpuFanRecoveryEntry> Inventory(string? directory = null)
    {
        directory ??= DefaultDirectory;
        if (!System.IO.Directory.Exists(directory)) return Array.Empty<GpuFanRecoveryEntry>();
        var entries = new List<GpuFanRecoveryEntry>();
        foreach (var path in System.IO.Directory.EnumerateFiles(directory, "*.json"))
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            if (name.Length != 64 || !name.All(char.IsAsciiHexDigit)) continue;
            // The check runs before adding, so the 33rd valid-named file throws.
            if (entries.Count >= 32) throw new System.IO.InvalidDataException("Too many GPU recovery records.");
            var journal = ReadPath(path) ?? throw new System.IO.InvalidDataException("Recovery record disappeared while reading.");
            // Recomputing the path from the recorded adapter rejects a journal copied or renamed
            // under another adapter's hash.
            if (journal.Protocol != 1 || journal.Adapter is not { Length: > 0 and <= 512 } ||
                !string.Equals(System.IO.Path.GetFullPath(path), AdapterPath(journal.Adapter, ".json", directory), StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("Recovery record identity/protocol could not be validated.");
            // An invalid owner or an unrecognised state collapses to legacy-pending. Only "owned"
            // gets the ownership-check message.
            string state = GpuFanControl.ValidOwner(journal.Owner) ? journal.RecoveryState : "legacy-pending";
            if (state is not ("owned" or "conflict" or "mode-unverified" or "legacy-pending")) state = "legacy-pending";
            entries.Add(new(journal.Adapter, state, state == "owned" ? "Saved GPU fan settings require an ownership/recovery check." : "Saved GPU recovery is blocked for review; settings have not been overwritten."));
        }
        return entries;
    }

    static GpuFanJournal? ReadPath(string path)
    {
        System.IO.FileStream stream;
        // Sharing read, write and delete means this read does not block Save's move or Clear on
        // the same file.
        try { stream = new(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete); }
        catch (System.IO.FileNotFoundException) { return null; }
        catch (System.IO.DirectoryNotFoundException) { return null; }
        using (stream)
        {
            // Refuse an oversized file before deserialization.
            if (stream.Length > 64 * 1024) throw new System.IO.InvalidDataException("Saved GPU fan settings are too large.");
            // A JSON literal null deserializes to null and is treated as empty. Parse errors are
            // rewrapped so callers see InvalidDataException.
            try { return System.Text.Json.JsonSerializer.Deserialize<GpuFanJournal>(stream, Options) ?? throw new System.IO.InvalidDataException("Empty GPU fan settings."); }
            catch (System.Text.Json.JsonException ex) { throw new System.IO.InvalidDataException("Saved GPU fan settings are invalid; no GPU command was issued.", ex); }
        }
    }

    public void Save(GpuFanJournal journal)
    {
        var tmp = _path + ".tmp";
        try
        {
            using (var stream = new System.IO.FileStream(tmp, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                System.Text.Json.JsonSerializer.Serialize(stream, journal, Options);
                // Flushing to disk before the move means the replaced journal holds the complete
                // serialized content.
                stream.Flush(true);
            }
            System.IO.File.Move(tmp, _path, true);
        }
        finally { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
    }
    public void Clear() => System.IO.File.Delete(_path);
    /// <summary>
    /// Releases only the lock. The journal file stays.
    /// </summary>
    public void Dispose() => _lease.Dispose();
}
