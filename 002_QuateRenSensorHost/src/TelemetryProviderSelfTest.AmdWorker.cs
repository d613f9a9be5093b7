/*
 * Self-tests for the AMD ADLX worker path, each reporting a named pass or fail through the
 * supplied check callback. The first method passes synthetic loader and initialization exceptions
 * to AmdWorker.CreateFailureResponse and checks three things: whether the failure stays retryable
 * or disables the session, which error kind it gets, and whether the raw code appears in the
 * message. The lifecycle method runs providers over fake worker transports and a mutable clock. It
 * moves time by hand to check backoff growth and capping, recovery, multi-adapter startup
 * qualification, stop handling and session disable. VerifyFailure and VerifySessionDisable hold
 * the single-poll failure and disable scenarios that repeat.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using QuateRen.Core;

namespace QuateRen.SensorHost;

internal static partial class TelemetryProviderSelfTest
{
    /// <summary>
    /// Each group builds one response per code and then Zips the responses back with the same
    /// codes, so each response is checked against the code that produced it. All over the pairs
    /// means one mismatch fails the whole named check.
    /// </summary>
    private static void RunWorkerFailureClassificationSelfTests(Action<string, bool> check)
    {
        // A fixed timestamp keeps these responses independent of the real clock.
        var generatedAt = DateTime.Parse("2026-08-28T20:00:00Z");
        var retryableAdlxCodes = new[] { 3, 8, 13, 14, 15, 16, 17, 18 };
        var retryableAdlxFailures = retryableAdlxCodes
            .Select(result => AmdWorker.CreateFailureResponse(
                new AdlxInitializationException(result, permanent: false), generatedAt))
            .ToArray();
        // The null-conditional with ?? false makes a missing Error message fail the check instead
        // of throwing inside the lambda.
        check(
            "transient ADLX initialization results retain exact retry evidence",
            retryableAdlxFailures.Zip(retryableAdlxCodes).All(pair =>
                !pair.First.DisableForSession &&
                pair.First.ErrorKind == "adlx-initialization-failure" &&
                (pair.First.Error?.Contains($"result={pair.Second}", StringComparison.Ordinal) ?? false)));

        // Same shape with permanent: true. These codes must give unsupported-incompatible-adlx
        // with DisableForSession set, and the result code must still appear in the message.
        var permanentAdlxCodes = new[] { 4, 5, 6, 12 };
        var permanentAdlxFailures = permanentAdlxCodes
            .Select(result => AmdWorker.CreateFailureResponse(
                new AdlxInitializationException(result, permanent: true), generatedAt))
            .ToArray();
        check(
            "permanent ADLX initialization incompatibilities disable the session",
            permanentAdlxFailures.Zip(permanentAdlxCodes).All(pair =>
                pair.First.DisableForSession &&
                pair.First.ErrorKind == "unsupported-incompatible-adlx" &&
                (pair.First.Error?.Contains($"result={pair.Second}", StringComparison.Ordinal) ?? false)));

        // These results are also built with permanent: true, but the check expects an "interface
        // was null" message rather than the result code. A successful initialization that lacks
        // required interfaces must disable the session.
        var missingInterfaceFailures = new[] { 0, 1, 2 }
            .Select(result => AmdWorker.CreateFailureResponse(
                new AdlxInitializationException(result, permanent: true), generatedAt))
            .ToArray();
        check(
            "successful ADLX initialization without required interfaces disables the session",
            missingInterfaceFailures.All(response =>
                response.DisableForSession &&
                response.ErrorKind == "unsupported-incompatible-adlx" &&
                (response.Error?.Contains("interface was null", StringComparison.Ordinal) ?? false)));

        // Loader failures use a separate exception type, so codes such as 2 and 3 are classified
        // here on their own terms, independent of the initialization results above.
        var missingLoaderFailures = new[] { 2, 3, 126 }
            .Select(error => AmdWorker.CreateFailureResponse(
                new AdlxLoadException(error), generatedAt))
            .ToArray();
        check(
            "missing ADLX loader errors are classified without loading native code",
            missingLoaderFailures.Zip(new[] { 2, 3, 126 }).All(pair =>
                pair.First.DisableForSession &&
                pair.First.ErrorKind == "unsupported-missing-adlx" &&
                (pair.First.Error?.Contains($"Win32 error {pair.Second}", StringComparison.Ordinal) ?? false)));

        // Loader codes in this set disable the session as an incompatible ADLX rather than a
        // missing one.
        var incompatibleLoaderFailures = new[] { 127, 193, 216 }
            .Select(error => AmdWorker.CreateFailureResponse(
                new AdlxLoadException(error), generatedAt))
            .ToArray();
        check(
            "incompatible ADLX loader errors are classified without loading native code",
            incompatibleLoaderFailures.Zip(new[] { 127, 193, 216 }).All(pair =>
                pair.First.DisableForSession &&
                pair.First.ErrorKind == "unsupported-incompatible-adlx" &&
                (pair.First.Error?.Contains($"Win32 error {pair.Second}", StringComparison.Ordinal) ?? false)));

        // Any loader code outside the two listed sets, shown here with 5, must stay retryable as
        // adlx-load-failure and keep the exact Win32 code in the message.
        var retryableLoaderFailure = AmdWorker.CreateFailureResponse(
            new AdlxLoadException(5), generatedAt);
        check(
            "other ADLX loader errors remain retryable with exact evidence",
            !retryableLoaderFailure.DisableForSession &&
            retryableLoaderFailure.ErrorKind == "adlx-load-failure" &&
            retryableLoaderFailure.Error?.Contains("Win32 error 5", StringComparison.Ordinal) == true);

        // MarkEmptyGpuList changes the response in place; an empty enumeration must be reported
        // without disabling the session.
        var emptyGpuList = new AmdWorkerResponse { GeneratedAtUtc = generatedAt.ToString("o") };
        AmdWorker.MarkEmptyGpuList(emptyGpuList);
        check(
            "empty ADLX GPU enumeration remains retryable",
            !emptyGpuList.DisableForSession &&
            emptyGpuList.ErrorKind == "adlx-empty-gpu-list" &&
            emptyGpuList.Error?.Contains("no AMD GPU adapters", StringComparison.Ordinal) == true);
    }

    /// <summary>
    /// Scenarios use providers built over fake transports and a MutableClock, and several share one
    /// clock. VerifyFailure and VerifySessionDisable create a fresh provider per scenario, so
    /// earlier backoff state does not leak into later scenarios.
    /// </summary>
    private static void RunWorkerLifecycleSelfTests(Action<string, bool> check)
    {
        var inventoryStartClock = new MutableClock(new DateTime(2026, 11, 14, 23, 0, 0, DateTimeKind.Utc));
        // Every measured metric on every row is cleared, leaving only identity and inventory
        // fields. A poll over such rows must still report an error instead of passing as healthy
        // telemetry.
        var incomplete = JsonSerializer.Deserialize<AmdWorkerResponse>(Success(inventoryStartClock.UtcNow))!;
        foreach (var row in incomplete.Gpus)
        {
            row.CoreLoadPercent = null;
            row.MemoryTempC = row.HotspotTempC = row.CoreTempC = null;
            row.VramUsedMB = null;
            row.MemoryClockMHz = row.CoreClockMHz = null;
            row.VoltageV = null;
            row.FanRpm = row.BoardPowerW = row.PowerW = null;
        }
        using (var inventoryStart = Provider(
            () => FakeWorkerTransport.Line(JsonSerializer.Serialize(incomplete)), inventoryStartClock))
        {
            var snapshot = inventoryStart.Poll();
            check(
                "review: inventory-only AMD startup cannot qualify as a healthy telemetry owner",
                snapshot.Error is not null);
        }

        var clock = new MutableClock(new DateTime(2026, 8, 28, 20, 0, 0, DateTimeKind.Utc));
        // The scripted order is two transient errors, then a success. Each provider start dequeues
        // the next transport, so starts counts how many times a worker was spawned.
        var workers = new Queue<FakeWorkerTransport>(new[]
        {
            FakeWorkerTransport.Line(Error("transient ADLX read error", disableForSession: false)),
            FakeWorkerTransport.Line(Error("second transient ADLX read error", disableForSession: false)),
            FakeWorkerTransport.Line(Success(clock.UtcNow))
        });
        var starts = 0;
        using (var provider = Provider(() =>
        {
            starts++;
            return workers.Dequeue();
        }, clock))
        {
            // Peek before Poll captures the transport the provider is about to dequeue, so its
            // Stopped and Disposed flags can be inspected after the failure.
            var first = workers.Peek();
            var firstSnapshot = provider.Poll();
            check("normal ADLX JSON error is surfaced",
                firstSnapshot.Error?.Contains("transient", StringComparison.Ordinal) ?? false);
            check("normal ADLX JSON error stops and disposes child",
                first.Stopped && first.Disposed);
            // With the default settings, the first failure sets the backoff to exactly one second
            // past the current clock time.
            check("first ADLX failure applies initial backoff",
                provider.Diagnostics.ConsecutiveFailures == 1 &&
                provider.Diagnostics.BackoffUntilUtc == clock.UtcNow.AddSeconds(1));

            // This poll happens at the same clock time, inside the backoff window, so no second
            // worker may be started.
            provider.Poll();
            check("ADLX backoff prevents immediate respawn", starts == 1);

            // Advancing exactly one second puts the clock at BackoffUntilUtc, and the following
            // poll does spawn the second worker. A poll at the boundary instant is therefore
            // allowed.
            clock.Advance(TimeSpan.FromSeconds(1));
            var second = workers.Peek();
            provider.Poll();
            check("second ADLX failure stops and disposes child",
                second.Stopped && second.Disposed);
            // The window doubles from 1s to 2s after the second consecutive failure.
            check("ADLX restart backoff grows exponentially",
                provider.Diagnostics.ConsecutiveFailures == 2 &&
                provider.Diagnostics.BackoffUntilUtc == clock.UtcNow.AddSeconds(2));

            // Advancing the full 2s lets the third scripted worker, the success, start.
            clock.Advance(TimeSpan.FromSeconds(2));
            var recovered = provider.Poll();
            check("ADLX provider recovers after bounded backoff",
                recovered.Error is null && recovered.Readings.Count > 0);
            check("successful ADLX poll resets failure state",
                provider.Diagnostics.ConsecutiveFailures == 0 &&
                provider.Diagnostics.LastError is null);
            // Merging with an empty snapshot means every value in the merged result can only have
            // come from the recovered ADLX poll.
            var behavioralMerge = TelemetryMerger.Merge(
                new TelemetryProviderSnapshot(), recovered, clock.UtcNow);
            var behavioralGpu = BuildOffline(behavioralMerge, false)
                .Gpus.SingleOrDefault();
            // The expected numbers come from the Success fixture. A Fan row with value 0 shows
            // that a measured stopped fan is kept as a reading rather than dropped.
            check("ADLX alone supplies usage, VRAM, temperatures, power, clocks and measured stopped fan",
                behavioralGpu is
                {
                    CoreLoadPercent: 25d,
                    CoreTempC: 45d,
                    HotspotTempC: 53d,
                    MemoryJunctionTempC: 62d,
                    CoreClockMHz: 1700d,
                    MemoryClockMHz: 2300d,
                    VramUsedMB: 4096d,
                    VramTotalMB: 16384d
                } &&
                behavioralMerge.Any(row => row is { SensorType: "Power", Value: 80f }) &&
                behavioralMerge.Any(row => row is { SensorType: "Fan", Value: 0f }));
        }

        // The shared clock is not advanced between these scenarios, so each one is a first failure
        // on a new provider.
        VerifyFailure("malformed ADLX response",
            FakeWorkerTransport.Line("{not-json"), clock,
            error => error?.Contains("Json", StringComparison.OrdinalIgnoreCase) ?? false,
            check);
        VerifyFailure("early ADLX worker exit",
            FakeWorkerTransport.Line(null), clock,
            error => error?.Contains("exited", StringComparison.OrdinalIgnoreCase) ?? false,
            check);
        // The Never transport gets a 2ms timeout here; the other VerifyFailure scenarios use its
        // 50ms default.
        VerifyFailure("ADLX worker timeout",
            FakeWorkerTransport.Never(), clock,
            error => error?.Contains("timed out", StringComparison.OrdinalIgnoreCase) ?? false,
            check, timeout: TimeSpan.FromMilliseconds(2));

        VerifySessionDisable("missing ADLX DLL", "unsupported-missing-adlx", clock, check);
        VerifySessionDisable("incompatible ADLX ABI", "unsupported-incompatible-adlx", clock, check);
        // NeverDuringStartup must produce the ordinal text "initialization timed out", which tells
        // a startup stall apart from a read timeout.
        VerifyFailure("ADLX initialization timeout",
            FakeWorkerTransport.NeverDuringStartup(), clock,
            error => error?.Contains("initialization timed out", StringComparison.Ordinal) ?? false,
            check);

        // A sample generated six seconds before the clock time must be rejected as stale.
        VerifyFailure("stale ADLX sample",
            FakeWorkerTransport.Line(Success(clock.UtcNow.AddSeconds(-6))), clock,
            error => error?.Contains("stale", StringComparison.Ordinal) ?? false,
            check);

        // Deserializing the fixture twice gives independent objects, so editing extra cannot
        // change primary.
        var complete = JsonSerializer.Deserialize<AmdWorkerResponse>(Success(clock.UtcNow))!;
        var primary = complete.Gpus[0];
        var extra = JsonSerializer.Deserialize<AmdWorkerResponse>(Success(clock.UtcNow))!.Gpus[0];
        // The second adapter gets its own PnP id, bus 7 and adapter index 9 to match the second
        // WindowsPciDevice. Its fan RPM is null but explicitly flagged in UnsupportedMetrics.
        extra.PnpId = @"PCI\VEN_1002&DEV_164E\INSTANCE";
        extra.PciBus = 7;
        extra.AdlAdapterIndex = 9;
        extra.FanRpm = null;
        extra.UnsupportedMetrics = AmdMetric.Fan;
        // Two PCI devices are expected. At this point complete holds only the primary row, so the
        // bus 7 device is uncovered.
        var devices = new[] {
            new WindowsPciDevice(primary.PnpId, 3, 0, 0),
            new WindowsPciDevice(extra.PnpId, 7, 0, 0)
        };
        using (var qualifyingProvider = Provider(
            () => FakeWorkerTransport.Line(JsonSerializer.Serialize(complete)), clock))
        {
            // With one of two devices uncovered, startup must fail and leave the legacy reader
            // available.
            var startup = qualifyingProvider.QualifyStartup(devices);
            check("one of two AMD adapters cannot qualify the whole provider",
                startup.Error is not null && qualifyingProvider.CanUseLegacyReader);
        }
        // Adding the extra row covers both devices, so startup must now pass and the legacy reader
        // must be refused.
        complete.Gpus.Add(extra);
        using (var completeProvider = Provider(
            () => FakeWorkerTransport.Line(JsonSerializer.Serialize(complete)), clock))
        {
            var startup = completeProvider.QualifyStartup(devices);
            check("two covered AMD adapters qualify including explicitly unsupported fan RPM",
                startup.Error is null && !completeProvider.CanUseLegacyReader);
        }
        // The second row is replaced by one with identity and VRAM total only, which is static
        // inventory with no live metrics.
        complete.Gpus[1] = new AmdGpuSample
        {
            PnpId = extra.PnpId,
            PciBus = 7,
            PciDevice = 0,
            PciFunction = 0,
            AdlAdapterIndex = 9,
            VramTotalMB = 8192
        };
        // The same transport instance is returned so HasExited can be read after the provider
        // rejects startup.
        var staticWorker = FakeWorkerTransport.Line(JsonSerializer.Serialize(complete));
        using (var staticRejectingProvider = Provider(() => staticWorker, clock))
        {
            var startup = staticRejectingProvider.QualifyStartup(devices);
            check("static inventory on one adapter rejects startup and stops ADLX before fallback",
                startup.Error is not null &&
                staticRejectingProvider.CanUseLegacyReader &&
                staticWorker.HasExited);
        }
        // The same static-only response seen through Poll instead of QualifyStartup must lead to
        // retry backoff, not legacy fallback.
        using (var staticRejectingProvider = Provider(
            () => FakeWorkerTransport.Line(JsonSerializer.Serialize(complete)), clock))
        {
            var staticOnly = staticRejectingProvider.Poll();
            check("static-only adapter during polling triggers retry backoff",
                staticOnly.Error is not null &&
                staticRejectingProvider.Diagnostics.State == "backoff");
        }
        var stuck = FakeWorkerTransport.Line(Error(
            "unsupported", "unsupported-missing-adlx", disableForSession: true));
        // RefuseStop keeps the stop from being confirmed. Even with a disable-for-session error
        // and a minute of clock advance, no replacement worker may start and the legacy reader
        // must stay blocked.
        stuck.RefuseStop = true;
        var stuckStarts = 0;
        using (var stuckProvider = Provider(() =>
        {
            stuckStarts++;
            return stuck;
        }, clock))
        {
            stuckProvider.Poll();
            clock.Advance(TimeSpan.FromMinutes(1));
            stuckProvider.Poll();
            check("unconfirmed stop prevents both a replacement worker and legacy fallback",
                stuckStarts == 1 && !stuckProvider.CanUseLegacyReader);
        }

        var emptyResponse = new AmdWorkerResponse
        {
            GeneratedAtUtc = clock.UtcNow.ToString("o")
        };
        AmdWorker.MarkEmptyGpuList(emptyResponse);
        VerifyFailure("empty ADLX GPU enumeration",
            FakeWorkerTransport.Line(JsonSerializer.Serialize(emptyResponse)), clock,
            error => error?.Contains("no AMD GPU adapters", StringComparison.OrdinalIgnoreCase) ?? false,
            check);

        // A response with no rows that was not passed through MarkEmptyGpuList must still fail,
        // with a distinct "zero GPU rows" message.
        VerifyFailure("successful ADLX response with zero GPU rows",
            FakeWorkerTransport.Line(JsonSerializer.Serialize(
                new AmdWorkerResponse { GeneratedAtUtc = clock.UtcNow.ToString("o") })), clock,
            error => error?.Contains("zero GPU rows", StringComparison.OrdinalIgnoreCase) ?? false,
            check);

        // A separate clock keeps the capping trace from moving the shared clock.
        var capClock = new MutableClock(clock.UtcNow);
        var capStarts = 0;
        // The factory counts each start attempt and returns null, so every poll that reaches a
        // start fails.
        using var capProvider = Provider(() =>
        {
            capStarts++;
            return null;
        }, capClock, initialBackoff: TimeSpan.FromSeconds(1),
            maximumBackoff: TimeSpan.FromSeconds(4));
        // Trace: the first poll sets 1s and the clock advances 1s. The second sets 2s and the
        // clock advances 2s. The third sets 4s and the clock advances 4s, then expected becomes 8
        // and the loop ends. Each advance lands exactly on the boundary, so every poll spawns.
        for (var expected = 1; expected <= 4; expected *= 2)
        {
            capProvider.Poll();
            check($"ADLX backoff bounded at {expected}s",
                capProvider.Diagnostics.BackoffUntilUtc ==
                capClock.UtcNow.AddSeconds(expected));
            capClock.Advance(TimeSpan.FromSeconds(expected));
        }
        // The fourth poll fails again, but the window stays at the 4s maximum instead of growing
        // to 8s, after four start attempts.
        capProvider.Poll();
        check("ADLX exponential backoff remains capped",
            capProvider.Diagnostics.BackoffUntilUtc == capClock.UtcNow.AddSeconds(4) &&
            capStarts == 4);
    }

    /// <summary>
    /// Runs one poll against a new provider that always returns the given transport. It checks the
    /// error text with the caller's predicate, confirms the child was stopped and disposed, and
    /// confirms the provider is in backoff.
    /// </summary>
    private static void VerifyFailure(
        string name,
        FakeWorkerTransport worker,
        MutableClock clock,
        Func<string?, bool> errorCheck,
        Action<string, bool> check,
        TimeSpan? timeout = null)
    {
        // Unless the caller passes a timeout, the provider waits 50ms for the fake worker.
        using var provider = Provider(() => worker, clock,
            timeout ?? TimeSpan.FromMilliseconds(50));
        var snapshot = provider.Poll();
        check($"{name} is surfaced", errorCheck(snapshot.Error));
        check($"{name} stops and disposes child", worker.Stopped && worker.Disposed);
        check($"{name} enters bounded backoff",
            provider.Diagnostics.State == "backoff");
    }

    /// <summary>
    /// Builds a worker whose response carries the given error kind with disableForSession set, then
    /// polls twice without advancing the clock. The provider must report the disabled state after
    /// one start and allow the legacy reader.
    /// </summary>
    private static void VerifySessionDisable(string name, string errorKind,
        MutableClock clock, Action<string, bool> check)
    {
        var worker = FakeWorkerTransport.Line(Error(name, errorKind, disableForSession: true));
        var starts = 0;
        using var provider = Provider(() =>
        {
            starts++;
            return worker;
        }, clock);
        var snapshot = provider.Poll();
        // The second poll confirms that a disabled provider does not spawn another worker; starts
        // must still be one.
        provider.Poll();
        check($"{name} is surfaced",
            snapshot.Error?.Contains(name, StringComparison.OrdinalIgnoreCase) ?? false);
        check($"{name} stops and disposes child", worker.Stopped && worker.Disposed);
        check($"{name} disables ADLX for this session",
            provider.Diagnostics.State == "disabled" && starts == 1 &&
            provider.CanUseLegacyReader);
    }
}
