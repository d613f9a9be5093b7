/*
 * Turns a flat list of raw sensor readings into a dashboard-shaped Convenience object with CPU,
 * GPU, memory and storage slots. Build gathers the Windows storage inventory and memory-module
 * info, then hands off to BuildWithWindowsInventory. That method runs the four per-category
 * builders only when sensors exist, then merges Windows storage and attaches a drive-member
 * collection. Each builder picks sensors by a substring of HardwareType and fills named slots by
 * matching SensorName against exact strings or the case-insensitive generated regexes at the end.
 * GPU selection goes through one static tracker shared by every caller and guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuateRen.Core;

namespace QuateRen.SensorHost;

/// <summary>
/// Builds the convenience (dashboard-shaped) block from raw sensors. Wide nets: any sensor whose
/// <c>SensorType</c> matches a known unit and whose <c>SensorName</c> matches a relaxed regex is
/// considered. The result exposes named slots rather than raw sensors.
/// </summary>
public static partial class ConvenienceBuilder {
  /// <summary>
  /// Shared options for most of the generated regexes below, so name matching ignores case without
  /// depending on the current culture.
  /// </summary>
  private const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

  // Serialises selected-GPU resolution across concurrent callers, so the tracker's stored state stays
  // in step with the index actually returned to the current caller.
  private static readonly object GpuSelectionSync = new object();
  /// <summary>
  /// One instance serves every Build call in the process; this code only reaches it while holding
  /// GpuSelectionSync.
  /// </summary>
  private static readonly GpuSelectionTracker GpuSelection = new GpuSelectionTracker();

  /// <summary>
  /// Public entry point: supplies the live storage inventory and memory modules, and passes no
  /// SMART probe, so the probe branch below receives a null probe result.
  /// </summary>
  public static Convenience Build(
      List<RawSensor> sensors,
      bool includeSmartMembers = true,
      string memberProbeUnavailableReason = null) {
    return BuildWithWindowsInventory(
        sensors, StorageMerge.Inventory(), includeSmartMembers, memberProbeUnavailableReason,
        null, MemoryModuleInfo.Get());
  }

  /// <summary>
  /// Overload with the inventory, probe and memory modules injected; a null memoryModules is
  /// replaced by MemoryModules.Unknown.
  /// </summary>
  internal static Convenience BuildWithWindowsInventory(
      List<RawSensor> sensors, IReadOnlyList<WinDisk> windowsStorage,
      bool includeSmartMembers = true, string memberProbeUnavailableReason = null,
      Func<SmartProbeResult> smartProbe = null, MemoryModules memoryModules = null) {
    var c = new Convenience();
    // With no sensors the Convenience keeps its defaults, but the storage merge and member
    // collection below still run against the empty storage list.
    if (sensors.Count > 0) {
      BuildCpu(sensors, c.Cpu);
      BuildGpus(sensors, c.Gpus);
      BuildMemory(sensors, c.Memory, memoryModules ?? MemoryModules.Unknown);
      BuildStorage(sensors, c.Storage);
    }

    // Must run after BuildStorage because it works on c.Storage; the returned container owners
    // decide whether the last branch applies.
    var containerOwners = StorageMerge.Apply(c.Storage, windowsStorage);
    // Branch order: a requested probe wins, then an explicit unavailability reason, then the
    // not-requested marker only when container owners exist; otherwise StorageMemberCollection is
    // left unset.
    if (includeSmartMembers) {
      c.StorageMemberCollection = SmartMembers.Apply(
        c.Storage, windowsStorage, smartProbe?.Invoke(), containerOwners);
    } else if (!string.IsNullOrWhiteSpace(memberProbeUnavailableReason)) {
      c.StorageMemberCollection = SmartMembers.Apply(
        c.Storage, windowsStorage,
        SmartProbeResult.NotRequested(
          "protected-dependency-not-sealed", memberProbeUnavailableReason),
        containerOwners);
    } else if (containerOwners.Count > 0) {
      // No probe was requested: record that state explicitly.
      c.StorageMemberCollection = SmartMembers.Apply(
        c.Storage, windowsStorage,
        SmartProbeResult.NotRequested(
          "member-probe-not-requested", "Physical drive-member collection was not requested"),
        containerOwners);
    }
    return c;
  }

  private static void BuildCpu(List<RawSensor> sensors, CpuConvenience cpu) {
    var perCoreTemp = new Dictionary<string, double>(StringComparer.Ordinal);
    var perCoreClk = new Dictionary<string, double>(StringComparer.Ordinal);
    var tjOffsets = new Dictionary<string, double>(StringComparer.Ordinal);
    string hwName = null;
    var threadSum = new Dictionary<int, double>();
    var threadCnt = new Dictionary<int, int>();
    var loadByLogical = new Dictionary<int, double>();
    foreach (var s in sensors) {
      if (!s.HardwareType.Contains("Cpu", StringComparison.OrdinalIgnoreCase)) continue;

      // The name comes from the first CPU sensor, even one without a value; a blank name leaves
      // hwName null, so a later sensor gets another chance to supply it.
      if (hwName == null) hwName = string.IsNullOrWhiteSpace(s.HardwareName) ? null : s.HardwareName;

      if (!s.Value.HasValue) continue;
      double v = s.Value.Value;
      // Zero placeholders are dropped before classification so they cannot fill or overwrite a
      // slot with a fake 0.
      if (QuateRen.Core.SensorSnapshotAcceptance.IsUnsupportedAmdCpuZeroPlaceholder(
            s.HardwareType, s.HardwareIdentifier, s.HardwareName, s.SensorType, v)) continue;
      if (QuateRen.Core.SensorSnapshotAcceptance.IsUnsupportedIntelPackagePowerZeroPlaceholder(
            s.HardwareType, s.HardwareIdentifier, s.SensorType, s.SensorName, v)) continue;
      switch (s.SensorType) {
        case "Temperature": {
          // Distance-to-TjMax is its own convention (per core, deg-C below TjMax): it is kept apart
          // from absolute temperatures and only used to derive TjMax. Other TjMax-ish values are ignored.
          var dm = CoreDistanceToTjMax().Match(s.SensorName);
          // The key built here must match the perCoreTemp keys: "P-Core #2 Distance to TjMax"
          // becomes "P2" and "CPU Core #3 Distance to TjMax" becomes "3".
          if (dm.Success) {
            string kind = dm.Groups[1].Value;
            int di = int.Parse(dm.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            tjOffsets[kind.StartsWith("P-", StringComparison.OrdinalIgnoreCase) ? "P" + di
                    : kind.StartsWith("E-", StringComparison.OrdinalIgnoreCase) ? "E" + di : di.ToString(System.Globalization.CultureInfo.InvariantCulture)] = v;
            break;
          }
          // Runs after the distance check because this broader pattern also matches distance
          // captions, which would otherwise be discarded before being recorded.
          if (TjMaxOrDistance().IsMatch(s.SensorName)) break;
          // "CPU Package" always overwrites, while Core Average and Tctl below only fill an empty
          // slot, so a package reading arriving later still takes precedence.
          if (CpuPackage().IsMatch(s.SensorName)) { cpu.PackageTempC = v; break; }
          var p = PCore().Match(s.SensorName);
          if (p.Success) { perCoreTemp["P" + Idx(p)] = v; break; }
          var e = ECore().Match(s.SensorName);
          if (e.Success) { perCoreTemp["E" + Idx(e)] = v; break; }
          var t = CpuCoreN().Match(s.SensorName);
          if (t.Success) { perCoreTemp[Idx(t).ToString(System.Globalization.CultureInfo.InvariantCulture)] = v; break; }
          if (CoreAverage().IsMatch(s.SensorName)) { cpu.PackageTempC ??= v; break; }
          if (AmdTctl().IsMatch(s.SensorName)) { cpu.PackageTempC ??= v; break; }
          break;
        }
        case "Power": {
          // Intel-style names assign directly; the AMD names only fill slots that are still empty.
          if (CpuPackage().IsMatch(s.SensorName)) { cpu.PackagePowerW = v; break; }
          if (CpuCores().IsMatch(s.SensorName)) { cpu.CoresPowerW = v; break; }
          if (AmdPackagePower().IsMatch(s.SensorName)) { cpu.PackagePowerW ??= v; break; }
          if (AmdCoresPower().IsMatch(s.SensorName)) { cpu.CoresPowerW ??= v; break; }
          break;
        }
        case "Clock": {
          var p = PCore().Match(s.SensorName);
          if (p.Success) { perCoreClk["P" + Idx(p)] = v; break; }
          var e = ECore().Match(s.SensorName);
          if (e.Success) { perCoreClk["E" + Idx(e)] = v; break; }
          var t = CpuCoreN().Match(s.SensorName);
          if (t.Success) { perCoreClk[Idx(t).ToString(System.Globalization.CultureInfo.InvariantCulture)] = v; break; }
          // AMD "Core #n" names are recognised for clocks only, not for temperatures or loads.
          var a = AmdCoreN().Match(s.SensorName);
          if (a.Success) { perCoreClk[Idx(a).ToString(System.Globalization.CultureInfo.InvariantCulture)] = v; break; }
          break;
        }
        case "Load": {
          // "CPU Core #1 Thread #2" adds to core 1's running sum and count; group 2 (the thread
          // number) is not used.
          var th = CoreThread().Match(s.SensorName);
          if (th.Success) {
            int l = int.Parse(th.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            threadSum[l] = threadSum.TryGetValue(l, out var s0) ? s0 + v : v;
            threadCnt[l] = (threadCnt.TryGetValue(l, out var c0) ? c0 : 0) + 1;
            break;
          }
          var cl = CpuCoreN().Match(s.SensorName);
          // Plain "CPU Core #n" loads are kept per number; any number that also has thread loads
          // is filtered out later.
          if (cl.Success) loadByLogical[int.Parse(cl.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)] = v;
          else if (CpuTotal().IsMatch(s.SensorName)) cpu.TotalLoadPercent = Math.Round(v, 1);
          break;
        }
      }
    }

    // Offset keys are positional. Convert each only to its own core's TjMax; never convert it into
    // an absolute temperature.
    foreach (var (key, offset) in tjOffsets) {
      // An offset without an absolute temperature under the same key is dropped. Example: "P1" at
      // 60 with distance 40 gives TjMax 100; across cores the highest result is kept.
      if (!perCoreTemp.TryGetValue(key, out double temp)) continue;
      double tjC = temp + offset;  // Distance = TjMax - Temperature, hence TjMax = Temperature + Distance.
      if (!cpu.TjMaxC.HasValue || tjC > cpu.TjMaxC.Value) cpu.TjMaxC = tjC;
    }
    if (cpu.TjMaxC.HasValue) cpu.TjMaxSource = "sensor";
    else {
      // Per-model thresholds where no sensor publishes one; intentionally absent otherwise.
      double? fallback = CpuThermalLimits.TjMaxFor(hwName);
      // "family" marks a model-table value; when the table has nothing, TjMaxC and TjMaxSource
      // stay unset.
      if (fallback is double limit) { cpu.TjMaxC = limit; cpu.TjMaxSource = "family"; }
    }

    // Cores with per-thread loads are averaged per core; the remaining logical loads are listed
    // after them. When both kinds exist they are labelled as P- and E-cores.
    int[] sortedLogical = loadByLogical.Keys
        .Where(k => !threadSum.ContainsKey(k))
        .OrderBy(k => k).ToArray();
    // Example: thread loads for cores 1 and 2 plus plain loads for 1–4 leave sortedLogical {3,4},
    // giving keys P1, P2, E1, E2. Keys are renumbered from 1 whatever the source numbers were.
    bool intelLike = threadSum.Count > 0 && sortedLogical.Length > 0;
    foreach (var (k, i) in threadSum.OrderBy(kv => kv.Key).Select((kv, i) => (kv.Key, i))) {
      int c = threadCnt[k];
      // The count is incremented together with each sum, so it is at least 1 here; the guard only
      // avoids a division by zero.
      double avg = c > 0 ? threadSum[k] / c : 0;
      string key = intelLike ? ("P" + (i + 1)) : (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
      cpu.PerCoreLoadPercent[key] = Math.Round(avg, 1);
    }
    foreach (var (i, k) in sortedLogical.Select((k, i) => (i, k))) {
      string key = intelLike ? ("E" + (i + 1)) : (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
      cpu.PerCoreLoadPercent[key] = Math.Round(loadByLogical[k], 1);
    }

    CopyOrdered(perCoreTemp, cpu.PerCoreTempsC);
    CopyOrdered(perCoreClk, cpu.PerCoreClocksMHz);
    // The loads are copied out, cleared and re-inserted so the entries go back in CopyOrdered's
    // rank order, like the temperature and clock maps.
    var mergedLoad = new Dictionary<string, double>(cpu.PerCoreLoadPercent, StringComparer.Ordinal);
    cpu.PerCoreLoadPercent.Clear();
    CopyOrdered(mergedLoad, cpu.PerCoreLoadPercent);
  }

  /// <summary>
  /// Reads capture group 1; a digit run too long for int makes int.Parse throw.
  /// </summary>
  private static int Idx(Match m) => int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

  // P-cores before E-cores before plain core numbers, numeric within each class.
  private static void CopyOrdered(Dictionary<string, double> src, Dictionary<string, double> dst) {
    // The final ordinal key comparison gives a fixed order for keys with the same rank and number,
    // such as "P1" and "p1".
    foreach (var kv in src.OrderBy(kv => CoreKeyRank(kv.Key))
                          .ThenBy(kv => CoreKeyNumber(kv.Key))
                          .ThenBy(kv => kv.Key, StringComparer.Ordinal)) dst[kv.Key] = kv.Value;
  }

  // Key format is either one letter ("P"/"E", possibly lower case) followed by the number, or a bare number.
  private static int CoreKeyRank(string key) =>
    key.Length == 0 ? 3 :
    (key[0] == 'P' || key[0] == 'p') ? 0 :
    (key[0] == 'E' || key[0] == 'e') ? 1 :
    char.IsDigit(key[0]) ? 2 : 3;

  /// <summary>
  /// "P12" yields 12 and "7" yields 7; a bare "P" or a non-numeric tail yields int.MaxValue,
  /// placing it last within its class.
  /// </summary>
  private static int CoreKeyNumber(string key) =>
    key.Length > 0 && int.TryParse(char.IsDigit(key[0]) ? key.AsSpan() : key.AsSpan(1),
                                   System.Globalization.NumberStyles.Integer,
                                   System.Globalization.CultureInfo.InvariantCulture, out int n)
      ? n : int.MaxValue;

  /// <summary>
  /// Groups GPU sensors into one bucket per device and keeps buckets in first-seen order, so the
  /// output order follows the input before selection reorders it.
  /// </summary>
  private static void BuildGpus(List<RawSensor> sensors, List<GpuConvenience> gpus) {
    var gpuOrder = new List<string>();
    var gpuByName = new Dictionary<string, List<RawSensor>>(StringComparer.Ordinal);
    foreach (var s in sensors) {
      if (!s.HardwareType.Contains("Gpu", StringComparison.OrdinalIgnoreCase)) continue;
      // Without an identifier the key is type plus name, joined by a NUL character so different
      // type/name pairs cannot join into the same key.
      string key = !string.IsNullOrWhiteSpace(s.HardwareIdentifier) ? s.HardwareIdentifier : s.HardwareType + "\0" + s.HardwareName;
      if (!gpuByName.TryGetValue(key, out var bucket)) {
        gpuByName[key] = bucket = new List<RawSensor>();
        gpuOrder.Add(key);
      }
      bucket.Add(s);
    }

    foreach (var key in gpuOrder) {
      // The first sensor of the bucket supplies the name, type and identifier for the whole
      // device.
      var first = gpuByName[key][0];
      var g = new GpuConvenience {
        Name = first.HardwareName,
        HardwareType = first.HardwareType,
        HardwareIdentifier = first.HardwareIdentifier,
      };
      foreach (var s in gpuByName[key]) {
        if (!s.Value.HasValue) continue;
        double v = s.Value.Value;
        switch (s.SensorType) {
          case "Load":
            if (s.SensorName == "GPU Core") g.CoreLoadPercent = v;
            break;
          case "Temperature":
            // The junction pattern is tested before HotSpot because "Memory Hot Spot" matches
            // both; plain "GPU Memory" fills the junction slot only when nothing better was seen.
            if (s.SensorName == "GPU Core") g.CoreTempC = v;
            else if (MemoryJunction().IsMatch(s.SensorName)) g.MemoryJunctionTempC = v;
            else if (HotSpot().IsMatch(s.SensorName)) g.HotspotTempC = v;
            else if (s.SensorName == "GPU Memory") g.MemoryJunctionTempC ??= v;
            break;
          case "Fan":
            // Several fan sensors collapse into the highest RPM.
            if (GpuFan().IsMatch(s.SensorName)) g.FanRpm = Math.Max(g.FanRpm ?? v, v);
            break;
          case "Clock":
            if (s.SensorName == "GPU Core") g.CoreClockMHz = v;
            else if (s.SensorName == "GPU Memory") g.MemoryClockMHz = v;
            break;
          case "Power":
            // If more than one of these names is present, the last one in the bucket wins.
            if (s.SensorName == "GPU Package" || s.SensorName == "GPU Total" || s.SensorName == "GPU Board Power") {
              g.PowerW = v;
            }
            break;
          case "SmallData":
            if (s.SensorName == "GPU Memory Used") g.VramUsedMB = v;
            else if (s.SensorName == "GPU Memory Total") g.VramTotalMB = v;
            break;
          case "Voltage":
            if (s.SensorName == "GPU Core Voltage") g.VoltageV = v;
            break;
        }
      }
      // With no matching D3D load, DefaultIfEmpty yields a single null and Max returns null, so
      // the slot stays empty; loads outside 0–100 or non-finite are ignored.
      if (string.Equals(g.HardwareType, "GpuIntel", StringComparison.OrdinalIgnoreCase)) {
        // Without a "GPU Core" load, use the busiest D3D engine, including numbered ones.
        g.CoreLoadPercent ??= gpuByName[key]
          .Where(s => s.SensorType == "Load" &&
                      (s.SensorName == "D3D" || s.SensorName.StartsWith("D3D ", StringComparison.Ordinal)) &&
                      s.Value is float load && float.IsFinite(load) && load >= 0 && load <= 100)
          .Select(s => (double?)s.Value.Value).DefaultIfEmpty().Max();
        // Without package/total/board power, fall back to the "GPU Power" sensor.
        g.PowerW ??= gpuByName[key]
          .Where(s => s.SensorType == "Power" && s.SensorName == "GPU Power"
                   && s.Value is float power && float.IsFinite(power) && power >= 0)
          .Select(s => (double?)s.Value.Value).FirstOrDefault();
      }
      gpus.Add(g);
    }

    // Select one GPU and move it to the front of the list.
    var candidates = gpus
      .Select(g => new GpuSelectionCandidate(
        g.Name, g.HardwareIdentifier, g.VramTotalMB,
        g.FanRpm.HasValue, g.PowerW.HasValue, g.CoreTempC.HasValue, g.CoreLoadPercent.HasValue))
      .ToList();
    int selected;
    // The lock keeps the tracker's update and the returned index together when several threads
    // build at once.
    lock (GpuSelectionSync) selected = GpuSelection.SelectIndex(candidates);
    // A negative index means nothing was selected: no GPU is flagged and the list order is kept.
    if (selected < 0) return;
    gpus[selected].Selected = true;
    // Moving the chosen GPU to index 0 keeps the remaining GPUs in their original relative order.
    if (selected > 0) {
      var chosen = gpus[selected];
      gpus.RemoveAt(selected);
      gpus.Insert(0, chosen);
    }
  }

  private static void BuildMemory(List<RawSensor> sensors, MemoryConvenience mem, MemoryModules modules) {
    double? hottestDimm = null;
    // The hottest positive DIMM temperature across all modules.
    foreach (var s in sensors) {
      if (!s.Value.HasValue) continue;
      double v = s.Value.Value;
      // Load and usage come only from hardware named exactly "Total Memory"; DIMM temperatures
      // below are accepted from any hardware.
      if (s.HardwareName == "Total Memory") {
        if (s.SensorType == "Load" && MemoryLoad().IsMatch(s.SensorName)) mem.LoadPercent = v;
        else if (s.SensorType == "Data" && s.SensorName.Contains("Memory Used", StringComparison.OrdinalIgnoreCase)) mem.UsedGB = v;
        else if (s.SensorType == "Data" && s.SensorName.Contains("Memory Available", StringComparison.OrdinalIgnoreCase)) mem.AvailableGB = v;
      }
      // Zero and negative DIMM readings are ignored; with none left, HottestDimmTempC stays null.
      if (s.SensorType == "Temperature" && DimmTemp().IsMatch(s.SensorName) && v > 0)
        hottestDimm = Math.Max(hottestDimm ?? v, v);
    }
    mem.HottestDimmTempC = hottestDimm;
    // Module details come from the module info alone, not from sensors, and are copied even when
    // no memory sensor matched.
    mem.SpeedMHz = modules.SpeedMHz;
    mem.RatedSpeedMHz = modules.RatedSpeedMHz;
    mem.ModuleCount = modules.ModuleCount;
    mem.TotalGB = modules.TotalGB;
  }

  // Only Storage-typed hardware belongs here. Sensors are grouped per drive by hardware identifier,
  // or by hardware name when no identifier is published.
  internal static void BuildStorage(List<RawSensor> sensors, List<StorageConvenience> storage) {
    var storageOrder = new List<string>();
    var storageByName = new Dictionary<string, List<RawSensor>>(StringComparer.Ordinal);
    foreach (var s in sensors) {
      if (!s.HardwareType.Contains("Storage", StringComparison.OrdinalIgnoreCase)) continue;
      // Unlike the GPU key, the fallback is the bare hardware name, so identifier-less drives
      // sharing a name merge into one entry.
      string key = !string.IsNullOrWhiteSpace(s.HardwareIdentifier) ? s.HardwareIdentifier : s.HardwareName;
      if (!storageByName.TryGetValue(key, out var bucket)) {
        storageByName[key] = bucket = new List<RawSensor>();
        storageOrder.Add(key);
      }
      bucket.Add(s);
    }

    // Prefer the Composite temperature when present; otherwise take the first positive drive
    // temperature that is not a device-published limit.
    foreach (var key in storageOrder) {
      var bucket = storageByName[key];
      var drive = new StorageConvenience {
        Name = Sanitize.CleanHardwareName(bucket[0].HardwareName, "Unknown drive"),
        SensorHardwareIdentifier = bucket[0].HardwareIdentifier,
      };
      // The first positive Composite reading wins and the scan stops there.
      foreach (var s in bucket)
        if (s.SensorType == "Temperature" && s.SensorName == "Composite Temperature" &&
            s.Value is float composite && composite > 0) { drive.TempC = composite; break; }
      if (drive.TempC == null)
        foreach (var s in bucket) {
          if (s.SensorType != "Temperature" || s.Value is not float temp || temp <= 0) continue;
          if (ThresholdTemp().IsMatch(s.SensorName)) continue;  // device-published limit, not the drive
          drive.TempC = temp; break;
        }
      foreach (var s in bucket) {
        if (s.Value is not float v) continue;
        double d = v;
        switch (s.SensorType) {
          case "Level":
            // "Life" is remaining life directly; SMART "Percentage Used" is converted into remaining
            // life unless one is already set.
            if (s.SensorName == "Life" && d >= 0 && d <= 100) {
              drive.RemainingLifePercent = d;
              drive.HealthPercent = d;
              drive.HealthState = StorageHealth.FromRemainingLife(d);
              drive.HealthSource = "smart-endurance";
              drive.RemainingLifeSource = "smart-endurance";
              drive.HealthReasons.Add($"Device-reported remaining life: {d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%");
              break;
            }
            // Values up to 255 are accepted and clamped: 7 used gives 93 remaining, and 120 used
            // gives 0.
            if (s.SensorName == "Percentage Used" && d >= 0 && d <= 255 && drive.RemainingLifePercent == null) {
              drive.RemainingLifePercent = Math.Max(0, 100 - d);
              drive.HealthPercent = drive.RemainingLifePercent;
              drive.HealthState = StorageHealth.FromRemainingLife(drive.RemainingLifePercent.Value);
              drive.HealthSource = "smart-endurance";
              drive.RemainingLifeSource = "smart-endurance";
              drive.HealthReasons.Add($"Device-reported endurance used: {d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%");
            }
            break;
          case "Load":
            switch (s.SensorName) {
              // Unrecognised names in each sensor type are ignored and leave their slots null.
              case "Used Space": drive.UsedSpacePercent = d; break;
              case "Total Activity": drive.ActivityPercent = d; break;
              case "Read Activity": drive.ReadActivityPercent = d; break;
              case "Write Activity": drive.WriteActivityPercent = d; break;
            }
            break;
          case "Throughput":
            if (s.SensorName == "Read Rate") drive.ReadRateBytes = d;
            else if (s.SensorName == "Write Rate") drive.WriteRateBytes = d;
            break;
          case "Data":
            if (s.SensorName == "Total Space") drive.TotalSpaceGB = d;
            else if (s.SensorName == "Free Space") drive.FreeSpaceGB = d;
            break;
          case "Factor":
            if (s.SensorName == "Power On Hours") drive.PowerOnHours = d;
            break;
        }
      }
      storage.Add(drive);
    }
  }

  // Any TjMax or distance caption, in either case.
  [GeneratedRegex(@"TjMax|Distance", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
  private static partial Regex TjMaxOrDistance();

  // Distance below the core's own TjMax, not an absolute temperature.
  [GeneratedRegex(@"^(P-Core|E-Core|CPU Core) #?(\d+) Distance to TjMax$", Ci)]
  private static partial Regex CoreDistanceToTjMax();
  [GeneratedRegex(@"^CPU Package$", Ci)] private static partial Regex CpuPackage();
  [GeneratedRegex(@"^CPU Cores$", Ci)] private static partial Regex CpuCores();
  [GeneratedRegex(@"^Core Average$", Ci)] private static partial Regex CoreAverage();
  [GeneratedRegex(@"^P-Core #?(\d+)$", Ci)] private static partial Regex PCore();
  [GeneratedRegex(@"^E-Core #?(\d+)$", Ci)] private static partial Regex ECore();
  [GeneratedRegex(@"^CPU Core #?(\d+)$", Ci)] private static partial Regex CpuCoreN();
  /// <summary>
  /// Both numbers require "#"; group 1 is the core and group 2 the thread.
  /// </summary>
  [GeneratedRegex(@"^CPU Core #(\d+) Thread #(\d+)$", Ci)] private static partial Regex CoreThread();
  [GeneratedRegex(@"^CPU Total$", Ci)] private static partial Regex CpuTotal();
  /// <summary>
  /// Matches "Core (Tctl)" and "Core (Tctl/Tdie)".
  /// </summary>
  [GeneratedRegex(@"^Core \(Tctl(?:/Tdie)?\)$", Ci)] private static partial Regex AmdTctl();
  [GeneratedRegex(@"^Package$", Ci)] private static partial Regex AmdPackagePower();
  [GeneratedRegex(@"^Core \(SMU\)$", Ci)] private static partial Regex AmdCoresPower();
  /// <summary>
  /// Unlike CpuCoreN, this has no "CPU " prefix, so "CPU Core #n" names never reach it.
  /// </summary>
  [GeneratedRegex(@"^Core #?(\d+)$", Ci)] private static partial Regex AmdCoreN();
  [GeneratedRegex(@"Memory Junction|Memory Hot ?Spot", Ci)] private static partial Regex MemoryJunction();
  /// <summary>
  /// Unanchored, so it also matches "Memory Hot Spot"; BuildGpus checks MemoryJunction first for
  /// that reason.
  /// </summary>
  [GeneratedRegex(@"Hot ?Spot", Ci)] private static partial Regex HotSpot();
  [GeneratedRegex(@"GPU Fan", Ci)] private static partial Regex GpuFan();
  [GeneratedRegex(@"^Memory$", Ci)] private static partial Regex MemoryLoad();
  // DIMM temperature sensors ("DIMM #n").
  [GeneratedRegex(@"^DIMM #\d", Ci)] private static partial Regex DimmTemp();
  // Device-published limits rather than a measured temperature.
  [GeneratedRegex("Warning|Critical|Threshold|Limit|Resolution", Ci)]
  private static partial Regex ThresholdTemp();
}
