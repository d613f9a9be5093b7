/*
 * Supplies AMD GPU telemetry by driving a worker process started from this same executable. Each
 * poll sends a request, waits for one JSON line, checks it and turns every GPU row into sensor
 * readings. Transient failures stop the worker and schedule a restart with exponential backoff.
 * Deterministic errors, or a worker that cannot be cleaned up, disable the provider for the rest
 * of the session. QualifyStartup records the identities of the Windows AMD adapters, and from then
 * on every successful poll must cover exactly that set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>
/// State holds one of "disabled", "running", "backoff" or "ready", as computed by Diagnostics.
/// </summary>
internal sealed record AmdProviderRuntimeDiagnostics(
    string State,
    int ConsecutiveFailures,
    DateTime? BackoffUntilUtc,
    string? LastError);

public sealed class AmdTelemetryProvider : ITelemetryProvider, IDisposable
{
    /// <summary>
    /// Web defaults read camelCase property names and match them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _workerPath;
    private readonly Func<string, IAmdWorkerTransport> _startWorker;
    private readonly Func<DateTime> _utcNow;
    private readonly TimeSpan _responseTimeout;
    private readonly TimeSpan _initializationTimeout;
    private readonly TimeSpan _initialBackoff;
    private readonly TimeSpan _maximumBackoff;
    /// <summary>
    /// Null when no worker is running; StopWorker clears it in every path.
    /// </summary>
    private IAmdWorkerTransport? _worker;
    /// <summary>
    /// Earliest time a new worker may start; default means no backoff is pending.
    /// </summary>
    private DateTime _nextStartUtc;
    private int _consecutiveFailures;
    /// <summary>
    /// Once set, Poll fails at once without starting a worker; nothing here clears it.
    /// </summary>
    private string? _disabledReason;
    private string? _lastError;
    /// <summary>
    /// When non-null, a poll succeeds only if its adapter identities equal this set exactly.
    /// </summary>
    private HashSet<string>? _expectedAdapters;
    /// <summary>
    /// Set on every WorkerFailed call; true only when that failure disabled the session and worker
    /// cleanup raised nothing.
    /// </summary>
    internal bool CanUseLegacyReader { get; private set; }

    /// <summary>
    /// Any empty, unparsable or duplicate inventory entry, or any first-poll error, disables the
    /// provider for the session, even errors that Poll alone would retry.
    /// </summary>
    internal TelemetryProviderSnapshot QualifyStartup(
        IReadOnlyList<WindowsPciDevice> inventory)
    {
        if (inventory is null || inventory.Count == 0)
        {
            return WorkerFailed("No complete nonempty Windows AMD adapter inventory", disableForSession: true);
        }

        _expectedAdapters = new(StringComparer.Ordinal);
        foreach (var device in inventory)
        {
            // The synthetic sample sets PciIdentityFromWindows so that TryCreate accepts it
            // without an ADL adapter index.
            if (!PhysicalAdapterId.TryCreate(
                    new AmdGpuSample
                    {
                        PciIdentityFromWindows = true,
                        PnpId = device.PnpId,
                        PciBus = device.Bus,
                        PciDevice = device.Device,
                        PciFunction = device.Function,
                    },
                    out var identity)
                || !_expectedAdapters.Add(identity.StableId))
            {
                return WorkerFailed("Ambiguous Windows AMD adapter inventory", true);
            }
        }

        var snapshot = Poll();
        // If the poll already disabled the session, its result is kept; calling WorkerFailed again
        // would count the failure twice and could reset CanUseLegacyReader to true after a cleanup
        // failure.
        if (snapshot.Error is not null && _disabledReason is null)
        {
            return WorkerFailed(snapshot.Error, true);
        }
        return snapshot;
    }

    public string Name => "amd-adlx";

    /// <summary>
    /// Positional defaults: 1800 ms response timeout, 2 s initial backoff, 30 s maximum backoff and
    /// 5 s initialization timeout.
    /// </summary>
    private AmdTelemetryProvider(string workerPath)
        : this(workerPath, ProcessAmdWorkerTransport.Start, () => DateTime.UtcNow,
            TimeSpan.FromMilliseconds(1800), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(5))
    {
    }

    /// <summary>
    /// The worker factory and clock are injectable; initialization timeout falls back to 5 seconds.
    /// </summary>
    internal AmdTelemetryProvider(
        string workerPath,
        Func<string, IAmdWorkerTransport> startWorker,
        Func<DateTime> utcNow,
        TimeSpan responseTimeout,
        TimeSpan initialBackoff,
        TimeSpan maximumBackoff,
        TimeSpan? initializationTimeout = null)
    {
        _workerPath = workerPath;
        _startWorker = startWorker;
        _utcNow = utcNow;
        _responseTimeout = responseTimeout;
        _initializationTimeout = initializationTimeout ?? TimeSpan.FromSeconds(5);
        _initialBackoff = initialBackoff;
        _maximumBackoff = maximumBackoff;
    }

    internal AmdProviderRuntimeDiagnostics Diagnostics
    {
        get
        {
            // Precedence is disabled, then running, then backoff.
            var state = _disabledReason is not null ? "disabled"
                : _worker is not null ? "running"
                : _utcNow() < _nextStartUtc ? "backoff" : "ready";
            return new(
                state,
                _consecutiveFailures,
                _nextStartUtc == default ? null : _nextStartUtc,
                _lastError);
        }
    }

    /// <summary>
    /// The worker is the current executable itself, so its path must be fully qualified, exist and
    /// not be a reparse point. An elevated host qualifies only in protected mode and from a
    /// protected SensorHost path. On rejection, null is returned and reason explains why.
    /// </summary>
    public static AmdTelemetryProvider? TryCreate(bool protectedMode, bool elevated, out string reason)
    {
        var path = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || !File.Exists(path))
        {
            reason = "current SensorHost executable path is unavailable";
            return null;
        }
        path = Path.GetFullPath(path);
        if (elevated
            && (!protectedMode || !QuateRenVersion.IsProtectedSensorHostPath(path)))
        {
            reason = "disabled for an elevated, non-protected development host";
            return null;
        }
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            reason = "worker executable is a reparse point";
            return null;
        }
        reason = "sealed same-binary worker";
        return new AmdTelemetryProvider(path);
    }

    /// <summary>
    /// Any exception becomes a failed snapshot, and exception types in IsDeterministicUnsupported
    /// disable the session.
    /// </summary>
    public TelemetryProviderSnapshot Poll()
    {
        try
        {
            if (_disabledReason is not null)
            {
                return Failed($"ADLX disabled for this SensorHost session: {_disabledReason}");
            }
            if (!EnsureWorker(out var startupError))
            {
                return Failed(startupError);
            }

            // EnsureWorker returned true, so _worker is set.
            _worker!.SendPoll();
            var pendingLine = _worker.ReadLineAsync();
            // On timeout, the read task is left pending and WorkerFailed stops the worker.
            if (!pendingLine.Wait(_responseTimeout))
            {
                return WorkerFailed("ADLX worker timed out", disableForSession: false);
            }
            var line = pendingLine.GetAwaiter().GetResult();
            if (string.IsNullOrWhiteSpace(line))
            {
                return WorkerFailed("ADLX worker exited or closed output before responding",
                    disableForSession: false);
            }
            var response = JsonSerializer.Deserialize<AmdWorkerResponse>(line, JsonOptions);
            // A worker-reported error disables the session when the worker asks for it or when its
            // error kind is deterministic.
            if (response is null || !string.IsNullOrEmpty(response.Error))
            {
                return WorkerFailed(response?.Error ?? "ADLX worker returned no response",
                    response?.DisableForSession == true
                        || IsDeterministicUnsupported(response?.ErrorKind));
            }
            if (response.Gpus.Count == 0)
            {
                return WorkerFailed("ADLX worker returned a successful response with zero GPU rows",
                    disableForSession: false);
            }
            // A timestamp with no offset is read as UTC; an unparsable one becomes MinValue, and
            // its huge age is rejected below.
            var generated = DateTime.TryParse(response.GeneratedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var parsed) ? parsed : DateTime.MinValue;
            var age = _utcNow() - generated;
            // Allows up to 2 seconds of clock skew into the future, so a sample stamped 3 s ahead
            // (age −3 s) fails.
            if (age > TelemetryMerger.MaxProviderAge || age < TimeSpan.FromSeconds(-2))
            {
                return WorkerFailed("ADLX worker returned a stale or invalid generatedAtUtc",
                    disableForSession: false);
            }

            var readings = new List<ProviderReading>();
            // Catches duplicate rows within this response and is later compared with the expected
            // inventory.
            var identities = new HashSet<string>(StringComparer.Ordinal);
            foreach (var gpu in response.Gpus)
            {
                if (!PhysicalAdapterId.TryCreate(gpu, out var identity)
                    || !identities.Add(identity.StableId))
                {
                    return WorkerFailed("ADLX returned an unknown or duplicate adapter identity",
                        disableForSession: false);
                }
                // Marks where this adapter's rows begin, so coverage is checked per adapter.
                var adapterStart = readings.Count;
                // Each metric adds a row even when its value is null; coverage looks only at valid
                // rows.
                Add(readings, gpu, identity, "Load", "GPU Core", gpu.CoreLoadPercent);
                Add(readings, gpu, identity, "Temperature", "GPU Core", gpu.CoreTempC);
                Add(readings, gpu, identity, "Temperature", "GPU Hot Spot", gpu.HotspotTempC);
                Add(readings, gpu, identity, "Temperature", "GPU Memory", gpu.MemoryTempC);
                Add(readings, gpu, identity, "Clock", "GPU Core", gpu.CoreClockMHz);
                Add(readings, gpu, identity, "Clock", "GPU Memory", gpu.MemoryClockMHz);
                Add(readings, gpu, identity, "Power", "GPU Package", gpu.PowerW);
                Add(readings, gpu, identity, "Power", "GPU Board Power", gpu.BoardPowerW);
                Add(readings, gpu, identity, "Fan", "GPU Fan", gpu.FanRpm);
                Add(readings, gpu, identity, "SmallData", "GPU Memory Used", gpu.VramUsedMB);
                Add(readings, gpu, identity, "SmallData", "GPU Memory Total", gpu.VramTotalMB);
                Add(readings, gpu, identity, "Voltage", "GPU Core Voltage", gpu.VoltageV);
                if (!HasLiveCoverage(readings.Skip(adapterStart), gpu.UnsupportedMetrics))
                {
                    return WorkerFailed("ADLX returned incomplete live readings for " + identity.StableId,
                        disableForSession: false);
                }
            }
            // SetEquals fails on missing adapters and on extra ones alike.
            if (_expectedAdapters is not null
                && !_expectedAdapters.SetEquals(identities))
            {
                return WorkerFailed("ADLX did not cover every Windows AMD adapter",
                    disableForSession: false);
            }

            // Success clears the failure count, the pending backoff and the last error.
            _consecutiveFailures = 0;
            _nextStartUtc = default;
            _lastError = null;
            return new TelemetryProviderSnapshot
            {
                Provider = Name,
                GeneratedAtUtc = generated,
                Readings = readings
            };
        }
        catch (Exception ex)
        {
            return WorkerFailed(ex.GetType().Name + ": " + ex.Message,
                IsDeterministicUnsupported(ex));
        }
    }

    /// <summary>
    /// Only rows accepted by TelemetryMerger.Valid count. At least one must be something other than
    /// total memory. Each metric must either be live or be flagged unsupported. VRAM needs a used
    /// row plus a total above zero. Power needs package or board power, unless both flags are set,
    /// because HasFlag with combined flags requires every bit.
    /// </summary>
    private static bool HasLiveCoverage(
        IEnumerable<ProviderReading> rows,
        AmdMetric unsupported)
    {
        var live = rows.Select(row => row.Sensor)
            .Where(TelemetryMerger.Valid)
            .ToArray();
        bool Has(string type, string name)
            => Array.Exists(live, row => row.SensorType == type && row.SensorName == name);
        bool Required(AmdMetric metric, string type, string name)
            => unsupported.HasFlag(metric) || Has(type, name);
        return Array.Exists(live, row => row.SensorName != "GPU Memory Total")
            && Required(AmdMetric.Usage, "Load", "GPU Core")
            && Required(AmdMetric.CoreTemperature, "Temperature", "GPU Core")
            && Required(AmdMetric.Hotspot, "Temperature", "GPU Hot Spot")
            && Required(AmdMetric.MemoryTemperature, "Temperature", "GPU Memory")
            && Required(AmdMetric.CoreClock, "Clock", "GPU Core")
            && Required(AmdMetric.MemoryClock, "Clock", "GPU Memory")
            && (unsupported.HasFlag(AmdMetric.VramUsage)
                || (Has("SmallData", "GPU Memory Used")
                    && Array.Exists(live, row => row is { SensorType: "SmallData",
                        SensorName: "GPU Memory Total", Value: > 0 })))
            && Required(AmdMetric.Fan, "Fan", "GPU Fan")
            && (Has("Power", "GPU Package") || Has("Power", "GPU Board Power")
                || unsupported.HasFlag(AmdMetric.PackagePower | AmdMetric.BoardPower));
    }

    /// <summary>
    /// Identifier example: type "Temperature" and name "GPU Hot Spot" give StableId +
    /// "/adlx/temperature/gpu-hot-spot"; the value is narrowed to float and null stays null.
    /// </summary>
    private static void Add(List<ProviderReading> readings, AmdGpuSample gpu,
        PhysicalAdapterIdentity identity, string type, string name, double? value)
        => readings.Add(new(
            new RawSensor
            {
                HardwareName = gpu.Name ?? "AMD GPU",
                HardwareType = "GpuAmd",
                HardwareIdentifier = identity.StableId,
                SensorName = name,
                SensorType = type,
                SensorIdentifier = identity.StableId + "/adlx/" + type.ToLowerInvariant() + "/"
                    + name.Replace(" ", "-", StringComparison.Ordinal).ToLowerInvariant(),
                Value = value is double v ? (float)v : null
            },
            identity));

    /// <summary>
    /// Returns true at once while the current worker is alive; a new worker must send the ready
    /// line within the initialization timeout.
    /// </summary>
    private bool EnsureWorker(out string error)
    {
        error = "";
        if (_worker is not null)
        {
            if (!_worker.HasExited)
            {
                return true;
            }
            // Registering this failure schedules a backoff, and the check below then holds the
            // restart until it passes.
            StopWorker();
            RegisterFailure("ADLX worker exited before the next poll", disableForSession: false);
        }
        if (_utcNow() < _nextStartUtc)
        {
            error = $"ADLX worker restart backoff until {_nextStartUtc:o}";
            return false;
        }
        // The factory may return null, which counts as a startup failure.
        _worker = _startWorker(_workerPath);
        if (_worker is null)
        {
            RegisterFailure("could not start ADLX worker", disableForSession: false);
            error = _lastError!;
            return false;
        }
        if (_worker.HasExited)
        {
            StopWorker();
            RegisterFailure("ADLX worker exited during startup", disableForSession: false);
            error = _lastError!;
            return false;
        }
        var pendingReady = _worker.ReadLineAsync();
        if (!pendingReady.Wait(_initializationTimeout))
        {
            error = WorkerFailed("ADLX initialization timed out", disableForSession: false).Error!;
            return false;
        }
        var ready = pendingReady.GetAwaiter().GetResult();
        // Anything but the exact ready line is read as a JSON error response, and a null line
        // means output closed.
        if (ready != "amd-worker-ready")
        {
            var response = ready is null ? null
                : JsonSerializer.Deserialize<AmdWorkerResponse>(ready, JsonOptions);
            error = WorkerFailed(
                response?.Error ?? "ADLX worker exited or sent an invalid startup response",
                response?.DisableForSession == true
                    || IsDeterministicUnsupported(response?.ErrorKind)).Error!;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Stops the worker first. A cleanup exception is appended to the message and always escalates
    /// to a session disable.
    /// </summary>
    private TelemetryProviderSnapshot WorkerFailed(string error,
        bool disableForSession = false)
    {
        var cleanupError = StopWorker();
        CanUseLegacyReader = disableForSession && cleanupError is null;
        if (cleanupError is not null)
        {
            error = error + "; worker cleanup " + cleanupError.GetType().Name
                + ": " + cleanupError.Message;
            disableForSession = true;
        }
        RegisterFailure(error, disableForSession);
        return Failed(error);
    }

    private void RegisterFailure(string error, bool disableForSession)
    {
        _lastError = error;
        // Capped at 31 so the counter stays bounded.
        _consecutiveFailures = Math.Min(_consecutiveFailures + 1, 31);
        if (disableForSession)
        {
            _disabledReason = error;
            _nextStartUtc = default;
            return;
        }
        // The delay doubles per failure and is capped at the maximum. Comparing against maximum /
        // initial avoids overflowing initial * multiplier. With the 2 s / 30 s defaults, failures
        // give 2, 4, 8 and 16 s; the fifth has multiplier 16 ≥ 15, giving 30 s.
        var exponent = Math.Min(_consecutiveFailures - 1, 10);
        var multiplier = 1L << exponent;
        // Clamping to one tick prevents division by zero when the initial backoff is zero or
        // negative.
        var initial = Math.Max(1L, _initialBackoff.Ticks);
        var maximum = Math.Max(initial, _maximumBackoff.Ticks);
        var delayTicks = multiplier >= maximum / initial
            ? maximum
            : initial * multiplier;
        _nextStartUtc = _utcNow().AddTicks(delayTicks);
    }

    /// <summary>
    /// Error kinds treated as permanent for this session.
    /// </summary>
    private static bool IsDeterministicUnsupported(string? errorKind)
        => errorKind is "unsupported-missing-adlx" or "unsupported-incompatible-adlx"
            or "unsupported-platform";

    /// <summary>
    /// Exception types treated as permanent for this session.
    /// </summary>
    private static bool IsDeterministicUnsupported(Exception ex)
        => ex is FileNotFoundException or DllNotFoundException
            or BadImageFormatException or EntryPointNotFoundException
            or PlatformNotSupportedException;

    /// <summary>
    /// A failed snapshot carries the current time and the error, with no readings.
    /// </summary>
    private TelemetryProviderSnapshot Failed(string error) => new()
    {
        Provider = Name,
        GeneratedAtUtc = _utcNow(),
        Error = error
    };

    /// <summary>
    /// Returns the first exception from Stop, from an unconfirmed exit or from Dispose, or null
    /// when there was no worker. It always disposes and clears _worker.
    /// </summary>
    private Exception? StopWorker()
    {
        if (_worker is null)
        {
            return null;
        }
        Exception? first = null;
        try
        {
            _worker.Stop();
            if (!_worker.HasExited)
            {
                first = new InvalidOperationException(
                    "ADLX worker exit was not confirmed");
            }
        }
        catch (Exception ex)
        {
            first = ex;
        }
        finally
        {
            try
            {
                _worker.Dispose();
            }
            catch (Exception ex)
            {
                first ??= ex;
            }
            _worker = null;
        }
        return first;
    }

    /// <summary>
    /// Any cleanup exception is discarded.
    /// </summary>
    public void Dispose() => StopWorker();
}
