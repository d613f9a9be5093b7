/*
 * Finds running QuateRenSensorHost processes whose main module path equals a given path, pins each
 * by PID, UTC start time and a SHA-256 of the image, and pairs each with at most one trace session
 * whose name encodes an output-directory scope and that PID. Capture builds the pinned state and
 * re-checks it before returning it. StopPinnedHosts re-checks the live roster before each kill.
 * Cleanup then stops the captured sessions only after confirming that every owner has exited and
 * its PID is no longer found. Native calls fill 4096-byte property buffers that Read turns into
 * Session records, and record equality serves as the "unchanged" test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace QuateRen.SensorInstaller;

// Exact migration boundary for the pinned legacy host owners and their ETW
// frame sessions.
internal sealed class InstallerFrameSessionCleanup : IDisposable
{
    /// <summary>
    /// Offset inside each native buffer where the session name is written and from which Read
    /// accepts name offsets; Read rejects anything smaller.
    /// </summary>
    private const int PropertiesSize = 120;
    private const int Allocation = 4096;
    private readonly Owner[] _owners; private readonly string _path;
    private readonly Session[] _sessions; private readonly byte[] _imageHash;
    internal sealed record OwnerIdentity(int Pid, DateTime Started, string Path);

    [DllImport("advapi32.dll", EntryPoint = "QueryAllTracesW", CharSet = CharSet.Unicode)]
    private static extern uint QueryAllTracesW([In, Out] IntPtr[] properties, uint count, out uint written);
    [DllImport("advapi32.dll", EntryPoint = "ControlTraceW", CharSet = CharSet.Unicode)]
    private static extern uint ControlTraceW(ulong handle, string name, IntPtr properties, uint code);

    private InstallerFrameSessionCleanup(
        Owner[] owners, string path, Session[] sessions, byte[] imageHash)
    {
        _owners = owners; _path = path; _sessions = sessions; _imageHash = imageHash;
    }

    /// <summary>
    /// Current may hold fewer hosts than pinned, since exited hosts just drop out, but never a new
    /// or changed one. Example: pinned {1234, 5678} and current {1234} passes; current {1234} with
    /// a different start time throws.
    /// </summary>
    internal static void ValidateOwnerRoster(
        OwnerIdentity[] pinned, OwnerIdentity[] current)
    {
        if (pinned.Length > 16 ||
            pinned.Select(o => o.Pid).Distinct().Count() != pinned.Length ||
            current.Select(o => o.Pid).Distinct().Count() != current.Length ||
            pinned.Any(o => o.Pid <= 0 || o.Started.Kind != DateTimeKind.Utc) ||
            current.Any(o => !pinned.Any(p => OwnerMatches(
                o.Pid, o.Started, o.Path, p.Pid, p.Started, p.Path))))
            throw new InvalidOperationException("Protected host roster changed or is ambiguous; stop refused.");
    }
    /// <summary>
    /// Lower-cases the directory, hashes it and keeps the first 8 bytes as 16 uppercase hex
    /// characters, which is the form SelectOwned requires.
    /// </summary>
    internal static string Scope(string outputDirectory) =>
        Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(outputDirectory.ToLowerInvariant())), 0, 8);

    /// <summary>
    /// Both times must be UTC, and the PID must be positive, so a zero PID or a local-time value
    /// never matches even against itself.
    /// </summary>
    internal static bool OwnerMatches(
        int pid, DateTime started, string path,
        int expectedPid, DateTime expectedStarted, string expectedPath) =>
        pid == expectedPid && pid > 0 && started == expectedStarted &&
        started.Kind == DateTimeKind.Utc &&
        string.Equals(path, expectedPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Value equality over all eight fields lets a single != compare name, GUID and configuration.
    /// </summary>
    internal sealed record Session(string Name, Guid Guid, uint Mode, uint Clock,
        uint BufferSize, uint MinimumBuffers, uint MaximumBuffers, uint FlushTimer);

    internal static Session[] SelectOwned(
        IEnumerable<Session> inventory, string scope, int pid)
    {
        // The uppercase-only pattern accepts exactly what Scope produces.
        if (!Regex.IsMatch(scope, "^[0-9A-F]{16}$") || pid <= 0)
            throw new InvalidOperationException("Invalid authenticated frame-session scope.");
        // For scope S and PID 1234 the prefix is "QuateRenGameFrames_S_1234_"; the trailing
        // underscore stops PID 12 from matching sessions of PID 123.
        string prefix = $"QuateRenGameFrames_{scope}_{pid}_";
        var selected = inventory
            .Where(s => s.Name.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
        // Zero matches returns an empty array, while two matches, a suffix other than 32 lowercase
        // hex characters, or a configuration that Valid rejects all throw.
        if (selected.Length > 1 || selected.Any(s =>
                !Regex.IsMatch(s.Name, "^" + Regex.Escape(prefix) + "[0-9a-f]{32}$") || !Valid(s)))
            throw new InvalidOperationException("Ambiguous or invalid old host game-frame session.");
        return selected;
    }

    /// <summary>
    /// Accepts only sessions whose mode, clock, buffer size and flush timer equal these fixed
    /// values and whose buffer counts are positive and ordered.
    /// </summary>
    private static bool Valid(Session session) =>
        session.Guid != Guid.Empty && session.Mode == 0x08400100 && session.Clock == 1 &&
        session.BufferSize == 64 && session.MinimumBuffers > 0 &&
        session.MaximumBuffers >= session.MinimumBuffers && session.FlushTimer == 1;

    private sealed record Owner(Process Process, int Pid, DateTime Started);

    /// <summary>
    /// On any failure every Process kept so far is disposed before the exception propagates; on
    /// success the returned object owns them until Dispose.
    /// </summary>
    internal static InstallerFrameSessionCleanup Capture(
        string expectedPath, string outputDirectory)
    {
        var owners = new List<Owner>();
        try
        {
            foreach (Process candidate in Process.GetProcessesByName("QuateRenSensorHost"))
            {
                try
                {
                    // Reading SafeHandle makes the Process object open a handle to the process
                    // before its module and start time are read.
                    _ = candidate.SafeHandle;
                    if (!string.Equals(candidate.MainModule?.FileName, expectedPath, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (candidate.HasExited) throw new InvalidOperationException("Old host exited during identity capture.");
                    if (owners.Count == 16) throw new InvalidOperationException("Too many exact old protected hosts; stop refused.");
                    owners.Add(new Owner(candidate, candidate.Id, candidate.StartTime.ToUniversalTime()));
                }
                finally { if (!owners.Any(o => o.Process == candidate)) candidate.Dispose(); }
            }
            // With no matching hosts nothing is hashed or inventoried; the empty capture still
            // rejects any exact host that appears later.
            if (owners.Count == 0)
                return new InstallerFrameSessionCleanup(
                    Array.Empty<Owner>(), expectedPath, Array.Empty<Session>(), Array.Empty<byte>());
            byte[] image = SHA256.HashData(File.ReadAllBytes(expectedPath));

            Session[] inventory = Inventory();
            // Every owner gets the same scope, so sessions differ only by the PID part of their
            // names.
            Session[] selected = owners.SelectMany(o => SelectOwned(inventory, Scope(outputDirectory), o.Pid)).ToArray();
            if (selected.Select(s => s.Guid).Distinct().Count() != selected.Length)
                throw new InvalidOperationException("Old frame-session GUID is shared across owners; capture refused.");
            // After the inventory, each owner is refreshed and compared again, so a host that
            // exited or changed between pinning and inventory aborts the capture.
            foreach (Owner owner in owners)
            {
                owner.Process.Refresh();
                if (!owner.Process.HasExited && OwnerMatches(
                        owner.Process.Id, owner.Process.StartTime.ToUniversalTime(),
                        owner.Process.MainModule?.FileName ?? "", owner.Pid, owner.Started, expectedPath))
                    continue;
                throw new InvalidOperationException("Old host identity changed during frame-session capture.");
            }
            // Hashing the image a second time catches a replacement that happened while the
            // sessions were being read.
            if (!SHA256.HashData(File.ReadAllBytes(expectedPath)).AsSpan().SequenceEqual(image))
                throw new InvalidOperationException("Old host identity changed during frame-session capture.");
            // A per-name re-query must equal the inventoried record, which rules out a session
            // restarted with a different GUID or settings.
            foreach (Session session in selected)
                if (Query(session.Name) != session)
                    throw new InvalidOperationException("Old frame-session identity changed during capture.");
            foreach (Owner owner in owners)
                Console.WriteLine($"Pinned exact old host {owner.Pid}, start {owner.Started:O}.");
            Console.WriteLine($"Pinned {selected.Length} exact old frame sessions across {owners.Count} authenticated hosts.");
            var capture = new InstallerFrameSessionCleanup(
                owners.ToArray(), expectedPath, selected, image);
            // A final whole-roster check rejects an exact host that started after the process
            // scan.
            capture.ValidateLiveRoster();
            return capture;
        }
        catch
        {
            foreach (Owner owner in owners) owner.Process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the live roster from scratch on each call and disposes each Process it opens.
    /// </summary>
    internal void ValidateLiveRoster()
    {
        var current = new List<OwnerIdentity>();
        foreach (Process candidate in Process.GetProcessesByName("QuateRenSensorHost"))
        using (candidate)
        {
            _ = candidate.SafeHandle;
            if (!string.Equals(candidate.MainModule?.FileName,
                    _path, StringComparison.OrdinalIgnoreCase)) continue;
            current.Add(new OwnerIdentity(candidate.Id, candidate.StartTime.ToUniversalTime(), _path));
        }
        ValidateOwnerRoster(_owners.Select(o => new OwnerIdentity(
            o.Pid, o.Started, _path)).ToArray(), current.ToArray());
        // The image hash is compared only when hosts were pinned, because an empty capture stores
        // an empty hash.
        if (_owners.Length != 0 && !SHA256.HashData(File.ReadAllBytes(_path)).AsSpan().SequenceEqual(_imageHash))
            throw new InvalidOperationException("Pinned protected host image changed; stop refused.");
    }

    internal void StopPinnedHosts()
    {
        ValidateLiveRoster();
        foreach (Owner owner in _owners)
        {
            // The roster is validated again before each kill, so a host started or swapped during
            // the loop stops the sequence.
            ValidateLiveRoster();
            owner.Process.Refresh();
            if (owner.Process.HasExited) continue;
            if (!OwnerMatches(owner.Process.Id, owner.Process.StartTime.ToUniversalTime(),
                    owner.Process.MainModule?.FileName ?? "", owner.Pid, owner.Started, _path))
                throw new InvalidOperationException("Pinned protected host identity changed; stop refused.");
            owner.Process.Kill();
            // A host still running after five seconds aborts the loop, leaving later owners
            // unkilled.
            if (!owner.Process.WaitForExit(5000))
                throw new InvalidOperationException("Pinned old protected host did not exit.");
        }
    }

    /// <summary>
    /// Callers pass query, stop and report as delegates, so the stop order can run without native
    /// calls.
    /// </summary>
    internal static void CleanupPinned(Session[] sessions, bool forceShutdown, bool explicitShutdownCompletedCleanly,
        Func<string, Session?> query, Action<Session> stop, Action<string> report)
    {
        if (!forceShutdown || !explicitShutdownCompletedCleanly)
            throw new InvalidOperationException("Old frame-session owner is alive or PID was reused; cleanup refused.");
        // A first pass checks all sessions before any is stopped, so one changed session leaves
        // every session running.
        foreach (Session captured in sessions)
        {
            Session? current = query(captured.Name);
            if (current != null && current != captured)
                throw new InvalidOperationException("Captured frame session GUID/config changed; cleanup refused.");
        }

        // A second pass re-queries each session right before stopping it and confirms afterwards
        // that the name is gone.
        foreach (Session captured in sessions)
        {
            Session? current = query(captured.Name);
            if (current == null) { report("Owned frame session already absent: " + captured.Name); continue; }
            if (current != captured) throw new InvalidOperationException("Frame session changed before exact stop; cleanup refused.");
            stop(captured);
            if (query(captured.Name) != null)
                throw new InvalidOperationException("Exact old frame session did not disappear; migration refused.");
            report("Stopped exact old frame session: " + captured.Name + " " + captured.Guid);
        }
    }

    /// <summary>
    /// The path argument is _path on both sides, so only PID and start time are compared here.
    /// </summary>
    internal void Cleanup()
    {
        bool exited = true, notReused = true;
        foreach (Owner owner in _owners)
        {
            owner.Process.Refresh();
            if (!OwnerMatches(owner.Process.Id, owner.Process.StartTime.ToUniversalTime(), _path,
                    owner.Pid, owner.Started, _path))
                throw new InvalidOperationException("Pinned old host start identity changed.");
            exited &= owner.Process.HasExited;
            // If the PID still resolves to any process, notReused becomes false and CleanupPinned
            // refuses.
            try { using var _ = Process.GetProcessById(owner.Pid); notReused = false; }
            catch (ArgumentException) { }
        }
        // Passing exited and notReused as the two flags makes cleanup proceed only when every
        // owner has exited and its PID is no longer found.
        try { CleanupPinned(_sessions, exited, notReused, Query, Stop, Console.WriteLine); }
        catch (Exception exception)
        { Console.Error.WriteLine("Exact frame-session migration cleanup failed: " + exception.Message); throw; }
    }

    public void Dispose()
    {
        foreach (Owner owner in _owners) owner.Process.Dispose();
    }

    /// <summary>
    /// Zeroes the buffer, writes its total size at offset 0 and the name offset 120 at offset 116.
    /// A 40-character name is copied with its terminator as 82 bytes starting at 120.
    /// </summary>
    private static IntPtr Properties(string? name = null, Guid? guid = null)
    {
        IntPtr p = Marshal.AllocHGlobal(Allocation);
        for (int i = 0; i < Allocation; i++) Marshal.WriteByte(p, i, 0);
        Marshal.WriteInt32(p, 0, Allocation); Marshal.WriteInt32(p, 116, PropertiesSize);
        if (name != null) Marshal.Copy(Encoding.Unicode.GetBytes(name + "\0"), 0, p + PropertiesSize, (name.Length + 1) * 2);
        // The GUID is written at offset 24, where Read also takes it from.
        if (guid != null) Marshal.Copy(guid.Value.ToByteArray(), 0, p + 24, 16);
        return p;
    }
    internal static uint U32(IntPtr p, int offset) => unchecked((uint)Marshal.ReadInt32(p, offset));
    private static Session Read(IntPtr p)
    {
        byte[] guid = new byte[16]; Marshal.Copy(p + 24, guid, 0, 16);
        int nameOffset = Marshal.ReadInt32(p, 116);
        // Bounds the offset so that at least one UTF-16 character fits inside the 4096 bytes.
        if (nameOffset < PropertiesSize || nameOffset >= Allocation - 2)
            throw new InvalidOperationException("Invalid native frame-session name offset.");
        // Reads every character to the end of the buffer and cuts at the first null.
        string name = Marshal.PtrToStringUni(p + nameOffset, (Allocation - nameOffset) / 2)?.Split('\0')[0]
            ?? throw new InvalidOperationException("Unreadable native frame session.");
        return new Session(name, new(guid), U32(p, 64), U32(p, 40), U32(p, 48), U32(p, 52), U32(p, 56), U32(p, 68));
    }
    private static Session[] Inventory()
    {
        var buffers = new List<IntPtr>();
        try
        {
            // Allocates 256 buffers, which caps the inventory; the finally block frees all of them
            // even on failure.
            for (int i = 0; i < 256; i++) buffers.Add(Properties());
            uint status = QueryAllTracesW(buffers.ToArray(), (uint)buffers.Count, out uint written);
            // A written count above the buffer count would index past the list, so it throws.
            if (status != 0 || written > buffers.Count) throw new InvalidOperationException("Native frame-session inventory failed: " + status);
            return buffers.Take((int)written).Select(Read).ToArray();
        }
        finally { foreach (IntPtr p in buffers) Marshal.FreeHGlobal(p); }
    }
    /// <summary>
    /// Control code 0 is used here to query; status 4201 is treated as the session being absent and
    /// returns null.
    /// </summary>
    private static Session? Query(string name)
    {
        IntPtr p = Properties(name); try
        {
            uint status = ControlTraceW(0, name, p, 0);
            if (status == 4201) return null;
            if (status != 0) throw new InvalidOperationException("Exact frame-session query failed: " + status);
            return Read(p);
        }
        finally { Marshal.FreeHGlobal(p); }
    }
    /// <summary>
    /// Control code 1 is sent with a buffer carrying the captured name and GUID; status 4201 counts
    /// as already stopped.
    /// </summary>
    private static void Stop(Session session)
    {
        IntPtr p = Properties(session.Name, session.Guid); try
        {
            uint status = ControlTraceW(0, session.Name, p, 1);
            if (status != 0 && status != 4201) throw new InvalidOperationException("Exact frame-session stop failed: " + status);
        }
        finally { Marshal.FreeHGlobal(p); }
    }
}
