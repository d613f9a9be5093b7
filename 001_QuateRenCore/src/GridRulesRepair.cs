namespace QuateRen.Core;

/// <summary>
/// One-shot repair of a store saved before schema 2.
///
/// Every pure-bounds `app:` formation (no `#` suffix, carrying the current
/// topology tag) gets its monitor tag re-derived from its own geometry: the
/// screen that holds the median X,Y of its place entries. When the new key is
/// already taken, one of the two records is preserved as `KEY#pre-r19`.
/// `apps` is then rebuilt from the finished formations and the store is
/// stamped, so the repair runs once.
/// </summary>
public static class GridRulesRepair
{
    /// <summary>
    /// The stamp written into `apps` once the repair has run.
    /// </summary>
    public const string StampKey = "_r19";

    /// <summary>
    /// True while the store does not carry the stamp. Run checks it itself.
    /// </summary>
    public static bool Needed(GridRules rules)
    {
        return !rules.Apps.ContainsKey(StampKey);
    }

    /// <summary>
    /// Re-keys the pure-bounds formations, preserves displaced records as
    /// `KEY#pre-r19`, then rebuilds `apps` from the finished record and
    /// stamps it. Returns the applied steps, in order.
    /// </summary>
    public static System.Collections.Generic.List<string> Run(GridRules rules, System.Collections.Generic.IReadOnlyList<GridScreen> sortedScreens, int screenCount)
    {
        var steps = new System.Collections.Generic.List<string>();
        if (!Needed(rules)) return steps;

        string topo = GridEngine.TopoTag(screenCount);
        // The keys are copied to a list first because the loop adds and removes formations while
        // it runs.
        foreach (string key in System.Linq.Enumerable.ToList(rules.Formations.Keys))
        {
            if (key.StartsWith("archived:", System.StringComparison.OrdinalIgnoreCase)) continue;
            if (!key.StartsWith("app:", System.StringComparison.OrdinalIgnoreCase)) continue;
            // ParseKey keeps each marker on its segment, so the segments join back into a key by
            // plain concatenation with no separators.
            var (cls, grp, sid, tag, sig) = ParseKey(key);
            // Only untagged keys carrying the current topology tag are re-keyed; any key with a
            // `#` suffix, including an already preserved `#pre-r19` record, is left alone.
            if (!cls.Equals("desktop", System.StringComparison.OrdinalIgnoreCase) && sig.Length == 0 && tag.Equals(topo, System.StringComparison.OrdinalIgnoreCase))
            {
                var form = rules.Formations[key];
                string derived = DeriveTagByMedian(form, sortedScreens);
                // The new key drops the old `$` segment and puts the derived one in its place.
                // When no screen holds the median, derived is "" and the key simply loses its `$`
                // segment.
                string key2 = $"app:{cls}{grp}{derived}{tag}";
                // A key that already carries the right tag is skipped, so it produces no step.
                if (key2.Equals(key, System.StringComparison.OrdinalIgnoreCase)) continue;

                if (rules.Formations.ContainsKey(key2))
                {
                    // Already taken. A record with a `$` id yields the spot;
                    // otherwise it takes the spot and the occupant is preserved.
                    bool tagged = sid.Length > 0;
                    // A second clash on the same key2 overwrites an earlier `#pre-r19` record, so
                    // only the last displaced record survives.
                    string keep = key2 + "#pre-r19";
                    if (tagged)
                    {
                        rules.Formations[keep] = form;
                        rules.Formations.Remove(key);
                        steps.Add($"r19 migration: '{key}' lost the canonical spot to the newer '{key2}' - preserved as '{keep}'");
                    }
                    else
                    {
                        var other = rules.Formations[key2];
                        rules.Formations[keep] = other;
                        rules.Formations[key2] = form;
                        rules.Formations.Remove(key);
                        steps.Add($"r19 migration: '{key}' -> '{key2}' (its elder preserved as '{keep}')");
                    }
                }
                else
                {
                    rules.Formations[key2] = form;
                    rules.Formations.Remove(key);
                    steps.Add($"r19 migration: '{key}' -> '{key2}' ($M {(sid.Length > 0 ? "re-derived" : "added")} by geometry)");
                }
            }
        }

        // Counted before the rebuild so the step can report the old and new row counts; the stamp
        // row is included in the new count only after the line below.
        int before = rules.Apps.Count;
        RebuildApps(rules);
        steps.Add($"r19 migration: apps table rebuilt from formations ({before} row(s) -> {rules.Apps.Count})");
        // The stamp goes in after the rebuild because RebuildApps clears the table and would erase
        // it.
        rules.Apps[StampKey] = "done (schema 2)";
        return steps;
    }

    /// <summary>Base name, `:` segment, `$` segment, `@` segment and `#` segment of a key, each with its marker.</summary>
    private static (string, string, string, string, string) ParseKey(string key)
    {
        string s = key.StartsWith("app:", System.StringComparison.OrdinalIgnoreCase) ? key.Substring(4) : key;
        string sig = "";
        string rest = "";
        string sid = "";
        string cls = "";
        int h = s.IndexOf('#');
        // The segments are split off from the right in the order `#`, `@`, `$`, `:`. Example:
        // "app:foo:x$M2@T3#y" gives ("foo", ":x", "$M2", "@T3", "#y").
        if (h >= 0) { sig = s.Substring(h); s = s.Substring(0, h); }
        int t = s.IndexOf('@');
        if (t >= 0) { rest = s.Substring(t); s = s.Substring(0, t); }
        int siid = s.IndexOf('$');
        if (siid >= 0) { sid = s.Substring(siid); s = s.Substring(0, siid); }
        int c = s.IndexOf(':');
        if (c >= 0) { cls = s.Substring(c); s = s.Substring(0, c); }
        return (s, cls, sid, rest, sig);
    }

    /// <summary>
    /// `$M` plus the 1-based index of the screen holding the median X,Y of
    /// the formation's place entries, in the given order; "" off every
    /// screen or for no parseable entry.
    /// </summary>
    private static string DeriveTagByMedian(GridFormation form, System.Collections.Generic.IReadOnlyList<GridScreen> screens)
    {
        var xs = new System.Collections.Generic.List<int>();
        var ys = new System.Collections.Generic.List<int>();
        foreach (string rect in form.Place.Values)
        {
            int c = rect.IndexOf(',');
            // A place entry must read "x,y" at its start. Only the text before the first comma and
            // the text after it are parsed, so "10,20,30" fails on "20,30" and is skipped.
            if (c > 0 && int.TryParse(rect.AsSpan(0, c).Trim(), out int x) && int.TryParse(rect.AsSpan(c + 1).Trim(), out int y))
            {
                xs.Add(x);
                ys.Add(y);
            }
        }
        if (xs.Count == 0) return "";

        // The X and Y values are sorted on their own, so the median point may match no single
        // entry.
        xs.Sort();
        ys.Sort();
        // With an even count this takes the upper middle value. For example, xs {0,100,200,300}
        // gives cx 200.
        int cx = xs[xs.Count / 2];
        int cy = ys[ys.Count / 2];
        for (int i = 0; i < screens.Count; i++)
        {
            // Screen bounds include the left and top edge and exclude the right and bottom edge.
            // Screens are tried in the given order, so on an overlap the first one wins.
            if (cx >= screens[i].X && cx < screens[i].X + screens[i].Width && cy >= screens[i].Y && cy < screens[i].Y + screens[i].Height)
                return "$M" + (i + 1);
        }
        return "";
    }

    /// <summary>
    /// Clears `apps` and rebuilds it from the finished formations: every key
    /// without a `#` suffix and not `archived:` maps its name (without the
    /// `app:` prefix and the `@` segment) to `app:` plus that name.
    /// </summary>
    private static void RebuildApps(GridRules rules)
    {
        rules.Apps.Clear();
        foreach (string fk in rules.Formations.Keys)
        {
            if (fk.Contains('#') || fk.StartsWith("archived:", System.StringComparison.OrdinalIgnoreCase)) continue;
            string s = fk.StartsWith("app:", System.StringComparison.OrdinalIgnoreCase) ? fk.Substring(4) : fk;
            int at = s.IndexOf('@');
            // Names differing only in their `@` segment collapse to one row, and the last key
            // enumerated wins.
            if (at >= 0) s = s.Substring(0, at);
            if (s.Length == 0) continue;

            rules.Apps[s] = "app:" + s;
        }
    }
}
