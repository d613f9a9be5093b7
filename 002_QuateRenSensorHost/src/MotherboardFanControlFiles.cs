/*
 * Reads and writes a small fixed set of JSON documents for motherboard-fan control, with byte
 * limits and, when sealing is requested, locked-down Windows access rules. ReadBounded decodes a
 * stream as strict UTF-8 up to a byte cap. ParseObject requires a non-empty JSON object with no
 * repeated property names at any depth. WriteAtomic validates the leaf name, the directory chain
 * and the JSON with ParseObject, writes a write-through temporary file beside the target, then
 * replaces or moves it into place. When sealing, CreateProtectedFileSecurity builds the
 * descriptor, and HasProtectedDescriptor and ParentDescriptorsAreProtected check parents, the old
 * file, the temporary file and the published file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>Shared bounded persistence for fixed protected motherboard-fan files.</summary>
internal static class MotherboardFanControlFiles
{
    /// <summary>
    /// Fixed leaf names; WriteAtomic accepts these five plus "motherboard-fan-control.json" and
    /// nothing else.
    /// </summary>
    internal const string Journal = "mobo-fan.journal.json";
    internal const string Owner = "mobo-fan.owner.json";
    internal const string Guardian = "mobo-fan.guardian.json";
    internal const string Enrollment = "mobo-fan.enrollment.json";
    internal const string RestoreRequest = "mobo-fan.restore-request.json";
    internal const int MaximumRequestBytes = 65_536;
    /// <summary>
    /// ReadBounded refuses any cap above this value, so 131,072 bytes is the largest document it
    /// can return.
    /// </summary>
    internal const int MaximumProtectedBytes = 131_072;
    /// <summary>
    /// Web defaults are kept, but property-name matching is switched to case-sensitive; the depth
    /// of 32 matches the depth ParseObject allows.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { MaxDepth = 32, PropertyNameCaseInsensitive = false };

    /// <summary>
    /// Accepts only text starting "S-1-", at most 184 characters, made of 'S', '-' and ASCII
    /// digits; for example "S-1-5-18" gives Global\QuateRen.MotherboardFanWriter.S-1-5-18, while
    /// anything else throws instead of yielding a name.
    /// </summary>
    internal static string WriterMutexName(string sid) =>
        string.IsNullOrEmpty(sid) || sid.Length > 184 || !sid.StartsWith("S-1-", StringComparison.Ordinal) || sid.Any(c => c != 'S' && c != '-' && !char.IsAsciiDigit(c))
            ? throw new ArgumentException("Invalid writer identity.")
            : @"Global\QuateRen.MotherboardFanWriter." + sid;

    internal static string ReadBounded(Stream stream, int maximumBytes)
    {
        // The cap is checked first so that maximumBytes + 1 below cannot overflow and no read
        // exceeds the global limit.
        if (maximumBytes <= 0 || maximumBytes > MaximumProtectedBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }
        using MemoryStream result = new();
        byte[] buffer = new byte[4096];
        do
        {
            // Each read asks for at most one byte past the cap; with a cap of 10 and 10 bytes
            // already held, it requests 1, and if that byte arrives the length of 11 ends the loop
            // and throws.
            int read = stream.Read(buffer, 0, Math.Min(buffer.Length, maximumBytes + 1 - (int)result.Length));
            if (read == 0)
            {
                // throwOnInvalidBytes is true, so malformed UTF-8 raises an exception instead of
                // being replaced with substitute characters.
                Encoding encoding = new UTF8Encoding(false, true);
                return encoding.GetString(result.ToArray());
            }
            result.Write(buffer, 0, read);
        }
        while (result.Length <= maximumBytes);
        throw new InvalidDataException("Fan document is too large.");
    }

    internal static void WriteAtomic(string protectedDirectory, string leaf, string json, bool sealProtected = false)
    {
        // A fixed set of names keeps callers from writing arbitrary files or paths containing
        // separators.
        if (leaf is not (Journal or Owner or Guardian or Enrollment or RestoreRequest or "motherboard-fan-control.json"))
        {
            throw new ArgumentException("Unknown protected fan document.");
        }
        if (!Path.IsPathFullyQualified(protectedDirectory) || !Directory.Exists(protectedDirectory))
        {
            throw new IOException("Protected fan directory is unavailable.");
        }
        string directory = Path.GetFullPath(protectedDirectory);
        SecurityIdentifier? reader = null;
        if (sealProtected)
        {
            // Only the installed data directory may be sealed; the comparison ignores case and a
            // trailing separator.
            if (!string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(SensorDataPaths.ProtectedDataDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Only the installed protected fan directory may be sealed.");
            }
            // The reader SID doubles as the sealing flag: every later ACL step runs only when it
            // is non-null.
            reader = new SecurityIdentifier(SensorDataPaths.CurrentUserSid);
            // All three ancestor directories must pass the protected-directory check, and only the
            // data directory may grant the reader.
            if (!ParentDescriptorsAreProtected(
                    new DirectoryInfo(SensorDataPaths.ProtectedProductDirectory).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner),
                    new DirectoryInfo(SensorDataPaths.ProtectedSensorRoot).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner),
                    new DirectoryInfo(SensorDataPaths.ProtectedDataDirectory).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner),
                    reader))
            {
                throw new UnauthorizedAccessException("Protected fan parent security changed.");
            }
        }
        DirectoryInfo ancestor = new(directory);
        // Walks from the target directory up to the root, refusing any symbolic link or junction
        // that could redirect the write; Parent is null at the root, which ends the loop.
        while (ancestor is not null)
        {
            if ((ancestor.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Linked fan directory refused.");
            }
            ancestor = ancestor.Parent!;
        }
        // The size limit is measured in UTF-8 bytes, not characters.
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        if (bytes.Length > MaximumProtectedBytes)
        {
            throw new InvalidDataException("Fan document is too large.");
        }
        // Parsed and disposed at once purely to validate, so a non-object, overly deep or
        // duplicate-field document is never written.
        using (ParseObject(json, MaximumProtectedBytes)) { }
        string destination = Path.Combine(directory, leaf);
        if (File.Exists(destination) && (File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("Linked fan document refused.");
        }
        // An existing sealed file whose descriptor has changed is refused rather than overwritten.
        if (reader is not null && File.Exists(destination) &&
            !HasProtectedDescriptor(new FileInfo(destination).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner), reader))
        {
            throw new UnauthorizedAccessException("Existing fan document security changed.");
        }
        // The temporary file sits in the same directory with a random suffix so the final rename
        // stays on one volume, and CreateNew fails instead of reusing an existing name.
        string temporary = Path.Combine(directory, leaf + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // WriteThrough and Flush(true) push the bytes to disk before the file is renamed into
            // place.
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            if (reader is not null)
            {
                // The descriptor is set on the temporary file and read back before publishing, so
                // the destination never appears with weaker access rules.
                new FileInfo(temporary).SetAccessControl(CreateProtectedFileSecurity(reader));
                if (!HasProtectedDescriptor(new FileInfo(temporary).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner), reader))
                {
                    throw new UnauthorizedAccessException("Temporary fan document could not be protected.");
                }
            }
            if (File.Exists(destination))
            {
                // File.Replace swaps the existing file in; the null backup name means no backup
                // copy is kept.
                File.Replace(temporary, destination, null);
            }
            else
            {
                File.Move(temporary, destination);
            }
            // The published file is checked once more after the swap.
            if (reader is not null &&
                !HasProtectedDescriptor(new FileInfo(destination).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner), reader))
            {
                throw new UnauthorizedAccessException("Published fan document is not protected.");
            }
        }
        finally
        {
            // Removes the temporary file when any step threw; after a successful replace or move
            // it no longer exists.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Builds the descriptor HasProtectedDescriptor expects: inheritance blocked with inherited
    /// rules discarded, Administrators as owner, full control for Administrators and SYSTEM, and
    /// read-and-execute for the reader.
    /// </summary>
    internal static FileSecurity CreateProtectedFileSecurity(SecurityIdentifier reader)
    {
        SecurityIdentifier administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
        SecurityIdentifier localSystem = new(WellKnownSidType.LocalSystemSid, null);
        FileSecurity result = new();
        result.SetAccessRuleProtection(true, false);
        result.SetOwner(administrators);
        result.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
        result.AddAccessRule(new FileSystemAccessRule(localSystem, FileSystemRights.FullControl, AccessControlType.Allow));
        result.AddAccessRule(new FileSystemAccessRule(reader, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
        return result;
    }

    /// <summary>
    /// The product and sensor-root directories may grant no one beyond the protected identities;
    /// only the data directory may also admit the reader.
    /// </summary>
    internal static bool ParentDescriptorsAreProtected(
        DirectorySecurity product,
        DirectorySecurity sensorRoot,
        DirectorySecurity data,
        SecurityIdentifier reader) =>
        ProtectedAcl.IsProtectedDirectory(product, null)
        && ProtectedAcl.IsProtectedDirectory(sensorRoot, null)
        && ProtectedAcl.IsProtectedDirectory(data, reader);

    /// <summary>
    /// The protected descriptor rule: inheritance blocked, owned by Administrators or SYSTEM, and
    /// only explicit Allow rules granting both full control, plus read access for <paramref name="reader"/>.
    /// With no reader, no third identity may appear.
    /// </summary>
    internal static bool HasProtectedDescriptor(FileSystemSecurity security, SecurityIdentifier? reader)
    {
        SecurityIdentifier administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
        SecurityIdentifier localSystem = new(WellKnownSidType.LocalSystemSid, null);
        IdentityReference? owner = security.GetOwner(typeof(SecurityIdentifier));
        if (!security.AreAccessRulesProtected || owner is null || (!owner.Equals(administrators) && !owner.Equals(localSystem)))
        {
            return false;
        }
        bool administratorsPresent = false, systemPresent = false, readerPresent = false;
        // Inherited rules are included in the enumeration so that any inherited entry is seen and
        // rejected.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.IsInherited || rule.AccessControlType != AccessControlType.Allow)
            {
                return false;
            }
            if (rule.IdentityReference.Equals(administrators))
            {
                if (rule.FileSystemRights != FileSystemRights.FullControl) return false;
                administratorsPresent = true;
            }
            else if (rule.IdentityReference.Equals(localSystem))
            {
                if (rule.FileSystemRights != FileSystemRights.FullControl) return false;
                systemPresent = true;
            }
            else if (reader is not null && rule.IdentityReference.Equals(reader))
            {
                // The reader's rights must stay within ReadAndExecute plus Synchronize and must
                // include ReadData; plain Read passes, while adding any write right fails.
                const FileSystemRights exactReaderRights = FileSystemRights.ReadAndExecute | FileSystemRights.Synchronize;
                if ((rule.FileSystemRights & ~exactReaderRights) != 0 || (rule.FileSystemRights & FileSystemRights.ReadData) == 0) return false;
                readerPresent = true;
            }
            else
            {
                return false;
            }
        }
        // Both full-control entries are required; the reader entry is required only when a reader
        // was given.
        return administratorsPresent && systemPresent && (reader is null || readerPresent);
    }

    /// <summary>
    /// Returns a JsonDocument the caller must dispose; if validation fails, the document is
    /// disposed here before rethrowing.
    /// </summary>
    internal static JsonDocument ParseObject(string text, int maximumBytes)
    {
        // The byte size is checked before parsing, so oversized text is never handed to the
        // parser.
        if (string.IsNullOrWhiteSpace(text) || Encoding.UTF8.GetByteCount(text) > maximumBytes)
        {
            throw new InvalidDataException("Fan document is empty or too large.");
        }
        JsonDocument document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 });
        try
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException("Fan document must be an object.");
            }
            RejectDuplicateProperties(document.RootElement);
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Walks every nested object and array; each object gets its own name set, so the same name in
    /// sibling objects is allowed.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Names are compared ignoring case, so "speed" and "Speed" in one object count as
            // duplicates even though JsonOptions matches names case-sensitively.
            HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw new InvalidDataException("Duplicate fan document field.");
                }
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                RejectDuplicateProperties(item);
            }
        }
    }
}
