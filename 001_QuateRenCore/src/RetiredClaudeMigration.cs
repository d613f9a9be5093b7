using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuateRen.Core;

/// <summary>
/// ONE-TIME, version-agnostic cleanup of state the retired 'claude' orb left behind.
///
/// Correctness rationale (2026-08-20): the definitive rebase deletes the retired composite
/// from the schema. The schema versions ORBS (GUID-keyed) — NEVER composites — so retired
/// composites need exactly this inline cleanup. It runs
/// on first startup of every release that drops the composite, after a timestamped backup;
/// a marker file makes it run at most once.
/// </summary>
public static class RetiredClaudeMigration
{
  private const string MarkerLeaf = "claude-retired.done";

  /// <summary>
  /// Pure pruning of a decoded config object. Exactly the keys Claude ever wrote:
  /// composites[id|layout == claude] (case-insensitive), claudeOrbFollowsApp, the literal
  /// string "CLAUDE" inside autoStartOrbs and myOrbs, and the palettes.CLAUDE entry.
  /// Nothing else is touched.
  /// </summary>
  public static bool PruneConfig(JsonObject cfg, System.Collections.Generic.List<string> removed)
  {
    bool changed = false;
    // This walks backwards so that RemoveAt does not shift entries that are still to be visited.
    if (cfg["composites"] is JsonArray comps)
    {
      for (int i = comps.Count - 1; i >= 0; i--)
      {
        // GetValue<string> throws InvalidOperationException on a non-string id. Run catches that
        // and withholds the marker.
        var id = comps[i]?["id"]?.GetValue<string>() ?? "";
        var layout = comps[i]?["layout"]?.GetValue<string>() ?? "";
        if (id.Equals("claude", StringComparison.OrdinalIgnoreCase) ||
          layout.Equals("CLAUDE", StringComparison.OrdinalIgnoreCase))
        {
          comps.RemoveAt(i); removed.Add("composites[claude]"); changed = true;
        }
      }
    }
    if (cfg.ContainsKey("claudeOrbFollowsApp"))
    { cfg.Remove("claudeOrbFollowsApp"); removed.Add("claudeOrbFollowsApp"); changed = true; }
    foreach (var key in new[] { "myOrbs", "autoStartOrbs" })
    {
      if (cfg[key] is not JsonArray arr) continue;
      for (int i = arr.Count - 1; i >= 0; i--)
        if (string.Equals(arr[i]?.GetValue<string>(), "CLAUDE", StringComparison.OrdinalIgnoreCase))
        { arr.RemoveAt(i); removed.Add($"{key}[CLAUDE]"); changed = true; }
    }
    if (cfg["palettes"] is JsonObject pal && pal.ContainsKey("CLAUDE"))
    { pal.Remove("CLAUDE"); removed.Add("palettes.CLAUDE"); changed = true; }
    return changed;
  }

  /// <summary>Backup → prune → delete per-orb claude state files → write marker. Idempotent.</summary>
  public static Result Run()
  {
    var marker = CrystalPaths.Runtime(MarkerLeaf);
    if (File.Exists(marker)) return new(false, Array.Empty<string>(), "already done");
    var removed = new System.Collections.Generic.List<string>();
    try
    {
      var beforeCfg = ConfigWriter.Read();
      // Stopping before the backup means nothing is changed if the config cannot be read.
      if (beforeCfg is null)
      { return new(false, Array.Empty<string>(), "config could not be read — no retired state was changed; marker withheld for a retry"); }
      if (!AtomicFile.TryWriteAllText(CrystalPaths.Runtime(
        $"orbs.config.pre-claude-retire.{DateTime.UtcNow:yyyyMMddHHmmss}.json"),
        beforeCfg.ToJsonString()))
      { return new(false, Array.Empty<string>(), "config backup failed — no retired state was changed; marker withheld for a retry"); }
      var r = ConfigWriter.Mutate(cfg => PruneConfig(cfg, removed));
      // If nothing matched, a failed write changed nothing, so cleanup carries on and the marker
      // is still written.
      if (!r.Ok && removed.Count > 0)
        return new(false, removed, "config write failed — marker withheld for a retry");
      foreach (var leaf in new[]
      {
        "orbs.claude.state", "orbs.claude.position", "orbs.claude.heartbeat",
        "orbs.claude.pinned", "orbs.claude.fault", "orbs.claude.alert"
      })
      { var p = CrystalPaths.Runtime(leaf); if (File.Exists(p) && AtomicFile.TryDelete(p)) removed.Add(leaf); }
      // The marker is written even when nothing was removed, so later startups return "already
      // done". A failed marker write only means a harmless rerun.
      AtomicFile.TryWriteAllText(marker, $"{DateTime.UtcNow:O} removed: {(removed.Count == 0 ? "nothing" : string.Join(", ", removed))}");
      return new(true, removed, removed.Count == 0 ? "no retired Claude state present" : $"removed {removed.Count} item(s)");
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
    {
      FaultWriter.Write("claude.retire", e);
      return new(false, removed, "failed — marker withheld for a retry");
    }
  }

  public readonly record struct Result(bool Ran, IReadOnlyList<string> Removed, string Detail);
}
