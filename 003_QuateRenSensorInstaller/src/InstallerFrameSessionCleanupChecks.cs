/*
 * Runs a table of self-checks against InstallerFrameSessionCleanup and hands each labelled boolean
 * outcome to the caller's check callback. One baseline Session is built, and record `with` copies
 * of it cover each case for OwnerMatches, ValidateOwnerRoster, SelectOwned, U32 and CleanupPinned.
 * CleanupPinned gets lambdas as its query, stop and report delegates. The lambdas share captured
 * locals (stopped, reported, exists, queries, remaining), and each case resets those locals, so
 * the order of the cases matters. Refuses and Succeeds turn an InvalidOperationException into a
 * boolean; any other exception propagates out of Run.
 */
using System.Runtime.InteropServices;

namespace QuateRen.SensorInstaller;

internal static class InstallerFrameSessionCleanupChecks
{
    /// <summary>
    /// A failed expectation only shows up as false passed to check. A direct call outside Refuses
    /// or Succeeds that throws ends the run.
    /// </summary>
    internal static void Run(Action<string, bool> check)
    {
        // The name is a prefix, the scope string, PID 123 and a 32-character suffix. Later cases
        // trim or replace that suffix to get malformed or ambiguous names. The other positional
        // values are the reference configuration that the session variants alter one field at a
        // time.
        var game = new InstallerFrameSessionCleanup.Session(
            "QuateRenGameFrames_9D5C55B0DB673D15_123_" + new string('a', 32),
            Guid.Parse("11111111-2222-3333-4444-555555555555"),
            0x0840_0100u,
            1,
            64,
            48,
            48,
            1);
        // This copy keeps the GUID and configuration but has a name without a PID or suffix and a
        // different Mode. The checks expect it never to be selected.
        var display = game with
        {
            Name = "QuateRenDisplayFrames_9D5C55B0DB673D15",
            Mode = 0x0040_0100u,
        };
        // This copy has the same scope but PID 456, and it keeps the game's GUID. It matches only
        // when selection asks for PID 456.
        var foreign = game with
        {
            Name = "QuateRenGameFrames_9D5C55B0DB673D15_456_" + new string('b', 32),
        };
        // Process starts are compared down to the tick. In the checks, AddTicks(1) is enough to
        // fail a match.
        var started = new DateTime(2026, 10, 11, 12, 0, 0, DateTimeKind.Utc);
        // In each OwnerMatches case the first three arguments vary and the last three stay the
        // reference PID, start and path. Any single difference must return false.
        check("frame migration exact process start/path identity accepted",
            InstallerFrameSessionCleanup.OwnerMatches(
                123, started, @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe",
                123, started, @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe"));
        check("frame migration wrong process path refuses",
            !InstallerFrameSessionCleanup.OwnerMatches(
                123, started, @"C:\other.exe",
                123, started, @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe"));
        check("frame migration changed process start refuses",
            !InstallerFrameSessionCleanup.OwnerMatches(
                123, started.AddTicks(1), @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe",
                123, started, @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe"));
        check("frame migration wrong process PID refuses",
            !InstallerFrameSessionCleanup.OwnerMatches(
                124, started, @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe",
                123, started, @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe"));
        // Here the instant is the same and only DateTimeKind is Unspecified. The match must still
        // fail, so the comparison covers more than the tick count.
        check("frame migration UTC process identity required",
            !InstallerFrameSessionCleanup.OwnerMatches(
                123, DateTime.SpecifyKind(started, DateTimeKind.Unspecified), @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe",
                123, started, @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe"));
        // There are three owners with distinct PIDs and starts one second apart on the same path.
        var firstOwner = new InstallerFrameSessionCleanup.OwnerIdentity(
            123, started, @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe");
        var secondOwner = new InstallerFrameSessionCleanup.OwnerIdentity(
            456, started.AddSeconds(1), @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe");
        var thirdOwner = new InstallerFrameSessionCleanup.OwnerIdentity(
            789, started.AddSeconds(2), @"C:\Program Files\QuateRen Orbs\SensorHost\sealed\QuateRenSensorHost.exe");
        var roster = new[] { firstOwner, secondOwner, thirdOwner };
        // The first argument is the pinned roster and the second is the current one. The current
        // roster may be any subset of the pinned one, down to empty, which covers exited owners.
        // An entry that is not an exact pinned identity must throw.
        check("frame migration multiple authenticated owners accepted",
            Succeeds(() => InstallerFrameSessionCleanup.ValidateOwnerRoster(roster, roster)));
        check("frame migration already exited owner does not block remaining pinned owners",
            Succeeds(() => InstallerFrameSessionCleanup.ValidateOwnerRoster(roster, [secondOwner])));
        check("frame migration all pinned owners absent accepted",
            Succeeds(() => InstallerFrameSessionCleanup.ValidateOwnerRoster(roster, Array.Empty<InstallerFrameSessionCleanup.OwnerIdentity>())));
        check("frame migration newcomer refuses whole owner roster",
            Refuses(() => InstallerFrameSessionCleanup.ValidateOwnerRoster(
                [firstOwner], [firstOwner, secondOwner])));
        // PID 456 comes back with a start three seconds later, which is a reused PID. It must
        // refuse the whole roster, not just that one owner.
        check("frame migration reused second PID refuses whole roster",
            Refuses(() => InstallerFrameSessionCleanup.ValidateOwnerRoster(
                roster, [firstOwner, secondOwner with { Started = started.AddSeconds(3) }])));
        check("frame migration changed second path refuses whole roster",
            Refuses(() => InstallerFrameSessionCleanup.ValidateOwnerRoster(
                roster, [firstOwner, secondOwner with { Path = @"C:\foreign.exe" }])));
        // A duplicate refuses whether it sits in the pinned list or in the current list.
        check("frame migration duplicate pinned owner refuses",
            Refuses(() => InstallerFrameSessionCleanup.ValidateOwnerRoster(
                [firstOwner, firstOwner], [firstOwner])));
        check("frame migration duplicate current owner refuses",
            Refuses(() => InstallerFrameSessionCleanup.ValidateOwnerRoster(
                roster, [firstOwner, firstOwner])));
        // This pinned roster has 17 owners with distinct PIDs 1 through 17 and must refuse. The
        // three-owner roster above passes.
        check("frame migration excessive pinned roster refuses",
            Refuses(() => InstallerFrameSessionCleanup.ValidateOwnerRoster(
                Enumerable.Range(1, 17)
                    .Select(pid => firstOwner with { Pid = pid }).ToArray(),
                Array.Empty<InstallerFrameSessionCleanup.OwnerIdentity>())));
        // SelectOwned keeps only sessions whose name carries both the given scope and the given
        // PID. The foreign name holds 456, so only game survives for PID 123.
        check("frame migration exact PID nonce selection excludes foreign owner",
            InstallerFrameSessionCleanup.SelectOwned([game, foreign], "9D5C55B0DB673D15", 123).SequenceEqual([game]));
        check("frame migration fixed same-scope display is never selected",
            InstallerFrameSessionCleanup.SelectOwned([game, display], "9D5C55B0DB673D15", 123).SequenceEqual([game]));
        check("frame migration display-only live-looking session cannot gain ownership",
            InstallerFrameSessionCleanup.SelectOwned([display], "9D5C55B0DB673D15", 123).Length == 0);
        // A well-formed scope that simply differs returns an empty result. A malformed scope such
        // as "bad" throws instead.
        check("frame migration wrong output scope cannot select session",
            InstallerFrameSessionCleanup.SelectOwned([game], "AAAAAAAAAAAAAAAA", 123).Length == 0);
        check("frame migration invalid scope refuses",
            Refuses(() => InstallerFrameSessionCleanup.SelectOwned([game], "bad", 123)));
        // Dropping the last character leaves a 31-character suffix. The checks expect that to
        // throw rather than be skipped.
        check("frame migration malformed nonce refuses",
            Refuses(() => InstallerFrameSessionCleanup.SelectOwned(
                [game with { Name = game.Name[..^1] }], "9D5C55B0DB673D15", 123)));
        // These are two sessions for PID 123 that differ only in their suffix. Picking one would
        // be a guess, so the call must throw.
        check("frame migration ambiguous same-PID sessions refuse",
            Refuses(() => InstallerFrameSessionCleanup.SelectOwned(
                [game, game with { Name = game.Name[..^32] + new string('b', 32) }],
                "9D5C55B0DB673D15", 123)));
        check("frame migration native empty GUID refuses",
            Refuses(() => InstallerFrameSessionCleanup.SelectOwned(
                [game with { Guid = Guid.Empty }], "9D5C55B0DB673D15", 123)));
        check("frame migration unsigned independent mode preserved",
            game.Mode == 0x0840_0100u);
        // This is a four-byte unmanaged buffer. The value with its top bit set is written through
        // an unchecked int cast, and U32 at offset 0 must read it back as the same uint, with no
        // sign extension.
        var highBit = Marshal.AllocHGlobal(sizeof(int));
        try
        {
            Marshal.WriteInt32(highBit, unchecked((int)0x9880_0180u));
            check("frame migration unrelated high-bit DWORD remains unsigned",
                InstallerFrameSessionCleanup.U32(highBit, 0) == 0x9880_0180u);
        }
        finally
        {
            // finally frees the buffer even if U32 throws.
            Marshal.FreeHGlobal(highBit);
        }
        // A session whose name matches must still have the expected Mode, Clock and buffer
        // settings. A mismatch throws rather than dropping the session quietly.
        check("frame migration unrelated high-bit mode cannot gain ownership",
            Refuses(() => InstallerFrameSessionCleanup.SelectOwned(
                [game with { Mode = 0x9880_0180u }], "9D5C55B0DB673D15", 123)));
        check("frame migration wrong native mode refuses",
            Refuses(() => InstallerFrameSessionCleanup.SelectOwned(
                [game with { Mode = 0x0040_0100u }], "9D5C55B0DB673D15", 123)));
        check("frame migration wrong native clock refuses",
            Refuses(() => InstallerFrameSessionCleanup.SelectOwned(
                [game with { Clock = 2 }], "9D5C55B0DB673D15", 123)));
        check("frame migration malformed buffer config refuses",
            Refuses(() => InstallerFrameSessionCleanup.SelectOwned(
                [game with { MaximumBuffers = 1 }], "9D5C55B0DB673D15", 123)));
        // These counters are captured by the fake delegates. In the calls, the argument order is
        // pinned sessions, forceShutdown, explicitShutdownCompletedCleanly, query by name, stop
        // and report.
        var stopped = 0;
        var reported = 0;
        var exists = true;
        var foreignUnchanged = foreign;
        // The query returns game until stop clears exists. The re-query after the stop therefore
        // sees absence, which gives exactly one stop and one report.
        InstallerFrameSessionCleanup.CleanupPinned(
            [game], forceShutdown: true, explicitShutdownCompletedCleanly: true,
            name => exists ? game : null, _ => { stopped++; exists = false; }, _ => reported++);
        check("frame migration scheduler forced shutdown cleans pinned orphan and reports",
            stopped == 1 && reported == 1 && !exists && foreignUnchanged == foreign);
        stopped = 0;
        reported = 0;
        // The session is absent from the first query, so nothing is stopped, but it is still
        // reported.
        InstallerFrameSessionCleanup.CleanupPinned([game], true, true,
            _ => null, _ => stopped++, _ => reported++);
        check("frame migration graceful absent session reports without stop",
            stopped == 0 && reported == 1);
        // stopped is not reset between these refusal cases. Any stray stop would also fail every
        // later case up to the reset before the multi-owner run. In the shown cases a present
        // session is stopped only when both flags are true.
        check("frame migration live old process refuses stop",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                [game], forceShutdown: false, explicitShutdownCompletedCleanly: true,
                _ => game, _ => stopped++, _ => { })) && stopped == 0);
        check("frame migration exited PID reuse refuses stop",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                [game], forceShutdown: true, explicitShutdownCompletedCleanly: false,
                _ => game, _ => stopped++, _ => { })) && stopped == 0);
        // A present session whose GUID or FlushTimer differs from the pinned record refuses before
        // stop.
        check("frame migration changed native GUID refuses stop",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                [game], true, true,
                _ => game with { Guid = Guid.NewGuid() }, _ => stopped++, _ => { })) && stopped == 0);
        check("frame migration changed native config refuses stop",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                [game], true, true,
                _ => game with { FlushTimer = 2 }, _ => stopped++, _ => { })) && stopped == 0);
        // The first query returns the pinned session and every later one returns a new GUID. A
        // refusal with no stop shows the session is queried again just before stopping.
        var queries = 0;
        check("frame migration second GUID check catches replacement before stop",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                [game], true, true,
                _ => ++queries == 1 ? game : game with { Guid = Guid.NewGuid() },
                _ => stopped++, _ => { })) && stopped == 0);
        // Refuses counts this InvalidOperationException whether CleanupPinned rethrows it or wraps
        // it. Either way, stop must not have run.
        check("frame migration native query denial refuses stop",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                [game], true, true,
                _ => throw new InvalidOperationException("denied"),
                _ => stopped++, _ => { })) && stopped == 0);
        // game verifies and foreign does not. Zero stops shows every pinned session is checked
        // before any of them is stopped.
        check("frame migration full roster preflight prevents partial stop",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                [game, foreign], true, true,
                name => name == game.Name ? game : foreign with { Guid = Guid.NewGuid() },
                _ => stopped++, _ => { })) && stopped == 0);
        // Stop here leaves the session in place. The query after the stop still finds it, so the
        // call must refuse.
        check("frame migration absence must be proved after stop",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                [game], true, true, _ => game, _ => { }, _ => { })));
        // This session is for PID 456 but has its own GUID, so it is distinct from game.
        var otherGame = foreign with { Guid = Guid.Parse("22222222-3333-4444-5555-666666666666") };
        // PID 789 has no session and display is never selected. The result is [game, otherGame] in
        // PID order.
        var selected = new[] { 123, 456, 789 }
            .SelectMany(pid => InstallerFrameSessionCleanup.SelectOwned(
                new[] { game, otherGame, display }, "9D5C55B0DB673D15", pid))
            .ToArray();
        // The dictionary stands in for the live sessions. Stop removes an entry, so the next query
        // by that name returns null.
        var remaining = selected.ToDictionary(session => session.Name);
        stopped = 0;
        InstallerFrameSessionCleanup.CleanupPinned(selected, true, true,
            name => remaining.GetValueOrDefault(name), session =>
            {
                stopped++;
                remaining.Remove(session.Name);
            }, _ => { });
        check("frame migration two owners and trace-free third clean exact sessions",
            stopped == 2 && remaining.Count == 0 && selected.SequenceEqual([game, otherGame]));
        stopped = 0;
        // Each query returns the selected record for that name. Only the flags make these two
        // cases refuse, and they refuse with no stop for either session.
        check("frame migration one live owner blocks all captured traces",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                selected, forceShutdown: false, explicitShutdownCompletedCleanly: true,
                name => selected.Single(s => s.Name == name), _ => stopped++, _ => { })) && stopped == 0);
        check("frame migration one reused owner blocks all captured traces",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                selected, forceShutdown: true, explicitShutdownCompletedCleanly: false,
                name => selected.Single(s => s.Name == name), _ => stopped++, _ => { })) && stopped == 0);
        // Only the second session's GUID changes, yet the first session must not be stopped
        // either.
        check("frame migration changed second owner GUID prevents first stop",
            Refuses(() => InstallerFrameSessionCleanup.CleanupPinned(
                selected, true, true,
                name => name == game.Name ? game : otherGame with { Guid = Guid.NewGuid() },
                _ => stopped++, _ => { })) && stopped == 0);
        // game starts out absent and otherGame present. That gives exactly one stop, and both end
        // up gone.
        remaining = selected.ToDictionary(session => session.Name);
        remaining.Remove(game.Name);
        InstallerFrameSessionCleanup.CleanupPinned(selected, true, true,
            name => remaining.GetValueOrDefault(name), session =>
            {
                stopped++;
                remaining.Remove(session.Name);
            }, _ => { });
        check("frame migration recovery handles mixed gracefully absent and orphan sessions",
            stopped == 1 && remaining.Count == 0);
    }

    /// <summary>
    /// Returns true only for an InvalidOperationException. A normal return gives false, and other
    /// exception types propagate.
    /// </summary>
    internal static bool Refuses(Action action)
    {
        try
        {
            action();
            return false;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }

    /// <summary>
    /// This is the mirror of Refuses. It returns true on a normal return, false on an
    /// InvalidOperationException, and lets other exceptions propagate.
    /// </summary>
    internal static bool Succeeds(Action action)
    {
        try
        {
            action();
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
