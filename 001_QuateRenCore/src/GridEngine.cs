/*
 * Turns one snapshot of screens, orbs, the foreground window and user flags into an ordered list
 * of commands per tick, without moving anything itself. ReconcileGrid is the entry point. It
 * derives a context key from the foreground window and debounces focus changes. It waits out drags
 * and newly appeared orbs, then either applies a learned formation through Resolve and
 * ApplyFormation or arms the step-aside dodge for an app with no rule. Per-orb dictionaries of
 * expected positions, flight deadlines and dodge homes carry state between ticks. Remember must
 * end every tick so the next tick can tell user drags from engine moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuateRen.Core;

/// <summary>
/// The window-grid state machine. Pure logic: it *computes* commands; the host executes them.
/// </summary>
public sealed class GridEngine
{
    /// <summary>
    /// Ids present on the previous tick; null until the first Remember, and compared against the
    /// current ids to start the newborn grace.
    /// </summary>
    private HashSet<string>? _prevOrbIds;
    /// <summary>
    /// When the current _lastFg was first seen; together with _fgPending it drives the
    /// FocusDebounceMs wait.
    /// </summary>
    private DateTime _fgSince;
    private bool _fgPending;
    /// <summary>
    /// Time of the latest orb movement the engine did not cause; null means no drag. Cleared once
    /// SettleMs has passed since it was last set.
    /// </summary>
    private DateTime? _dragSince;
    /// <summary>
    /// False only until the first automated tick, so the orbs present at startup are adopted rather
    /// than treated as newborn.
    /// </summary>
    private bool _startupAdopted;
    private string? _appliedFor;
    /// <summary>
    /// Default orb size in px; overwritten at the start of every tick from config or from the most
    /// common visible size.
    /// </summary>
    private int _orbPx;
    /// <summary>
    /// While this deadline is ahead, IsArranging is true and orbs whose dodge window closes forget
    /// their home instead of returning to it.
    /// </summary>
    private DateTime? _arrangingUntil;
    /// <summary>
    /// End of the newborn grace; while it is ahead, no formation is applied.
    /// </summary>
    private DateTime? _newbornUntil;
    /// <summary>
    /// A dodge waiting out DodgeDwellMs: the context key and window handle it was armed for, and
    /// when the wait started.
    /// </summary>
    private (string Key, long Hwnd, DateTime Since)? _dodgePending;
    /// <summary>
    /// Ticks of the last click already handled, so a click reported on several ticks is acted on
    /// once.
    /// </summary>
    private long _clickSeen;
    private const int ClickWitnessMs = 3000;

    /// <summary>
    /// Mutated in place by Learn, forget, first-sight recording and RebuildApps; SaveRules commands
    /// ask the host to persist it.
    /// </summary>
    public GridRules Rules { get; private set; }

    /// <summary>
    /// Process part of the last settled context, the name Learn saves under and forget removes.
    /// </summary>
    public string LearnFor => _learnFor;

    /// <summary>The last ctx whose formation was actually applied.</summary>
    public string? AppliedFor => _appliedFor;

    /// <summary>
    /// True from a formation that moved at least one orb until ArrangeIdleMs later.
    /// </summary>
    public bool IsArranging(DateTime utcNow) => _arrangingUntil is { } until && utcNow < until;

    /// <summary>
    /// Handles with an open dodge episode. DodgeLifecycle closes an episode once env.Watched lacks
    /// its handle, reports either of its first two flags false, or reports a different non-zero
    /// pid.
    /// </summary>
    public IReadOnlyCollection<long> WatchedHwnds => _dodgeEpisodes.Keys;

    /// <summary>
    /// How long after the last unexplained orb movement automation stays paused.
    /// </summary>
    public int SettleMs { get; init; } = 2500;
    /// <summary>
    /// How long a new foreground context must hold before its formation or no-rule handling runs.
    /// </summary>
    public int FocusDebounceMs { get; init; } = 600;
    /// <summary>
    /// Distance in px within which an orb counts as already at its target, or as still where the
    /// engine sent it.
    /// </summary>
    public int SnapTolPx { get; init; } = 6;
    /// <summary>
    /// Space between lattice cells; also added once to the usable width when counting columns.
    /// </summary>
    public int GutterPx { get; init; } = 24;

    /// <summary>
    /// Gap between the screen's edge and the nearest orb, in px.
    /// </summary>
    public int MarginPx { get; init; } = 24;
    /// <summary>
    /// How long after a command an orb's motion is attributed to the engine rather than to a drag.
    /// </summary>
    public int FlightMs { get; init; } = 4000;

    /// <summary>
    /// Ruling 16's dwell timer: how long a step-aside condition must hold before the MOVE is
    /// issued. Cancelled if the focus moves on or stops overlapping within the window.
    /// </summary>
    public int DodgeDwellMs { get; init; } = 1500;
    /// <summary>
    /// Smallest size the uniform fit may shrink to, and the last step PlanDodge tries.
    /// </summary>
    public int AutoSizeMinPx { get; init; } = 100;

    /// <summary>
    /// Largest square an orb may grow to when the free area allows (the uniform-fit's own ceiling).
    /// </summary>
    public int AutoSizeMaxPx { get; init; } = 600;

    // Per-orb-id EXPECTED top-left, written when a command is issued.
    private readonly Dictionary<string, (int X, int Y)> _expected = new(StringComparer.Ordinal);
    /// <summary>
    /// Positions from the previous tick, compared with the current ones to detect drags.
    /// </summary>
    private readonly Dictionary<string, (int X, int Y)> _lastRects = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-orb deadline until which movement is treated as the engine's own flight, not a drag.
    /// </summary>
    private readonly Dictionary<string, DateTime> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Explorer classes and "process|class" pairs already logged as ignored, so each is logged once
    /// per run.
    /// </summary>
    private readonly HashSet<string> _chromeSeen = new(StringComparer.Ordinal);

    /// <summary>
    /// Last foreground key that was not ours; focus on chrome or our own windows leaves it, and so
    /// the effective context, unchanged.
    /// </summary>
    private string _lastFg = "";
    private string _learnFor = "";
    /// <summary>
    /// Screens signature from the previous automated tick; empty until then, so the first tick does
    /// not log a change.
    /// </summary>
    private string _lastGridSig = "";

    /// <summary>
    /// Length of the IsArranging window that follows a formation which moved something.
    /// </summary>
    public int ArrangeIdleMs { get; init; } = 10_000;
    /// <summary>
    /// Grace after a new orb id appears, during which no formation is applied.
    /// </summary>
    public int NewbornGraceMs { get; init; } = 6000;

    /// <summary>
    /// Orbs the user dragged while they were dodged; cleared when no dodge episode remains open.
    /// </summary>
    private readonly HashSet<string> _episodeMoved = new(StringComparer.OrdinalIgnoreCase);
    // Where each dodged orb sat before it stepped aside.
    private readonly Dictionary<string, (int x, int y, int size, int mon)> _dodgeHome = new(StringComparer.OrdinalIgnoreCase);

    // Every dodged-for window, keyed by hwnd, with its pid and the orbs that stepped aside for it.
    private readonly Dictionary<long, (long pid, HashSet<string> ids)> _dodgeEpisodes = new();

    /// <summary>
    /// The no-rule context whose dodge may re-arm while it stays applied; empty when a rule applied
    /// or after release.
    /// </summary>
    private string _noRuleFor = "";
    /// <summary>
    /// Zero-based monitor a travelled formation was last gathered onto; -1 until the first travel.
    /// </summary>
    private int _gatheredMon = -1;
    /// <summary>
    /// App keys whose dangling formation reference was already logged, so each is logged once.
    /// </summary>
    private readonly HashSet<string> _danglersLogged = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Orbs sized by the uniform auto-fit during ApplyFormation, with that px; removed when an orb
    /// is placed without fitting.
    /// </summary>
    private readonly Dictionary<string, int> _autoSized = new(StringComparer.OrdinalIgnoreCase);

    public GridEngine(GridRules rules, int initialOrbPx = 280)
    {
        Rules = rules;
        // Used only until the first tick, which replaces it with the configured or measured size.
        _orbPx = initialOrbPx;
    }

    /// <summary>
    /// One tick: reads everything from <paramref name="env"/> and returns the commands to run, in
    /// order. A learned formation is applied once the foreground app has held focus for
    /// FocusDebounceMs and no orb is being dragged; an app with no rule arms the step-aside dodge
    /// and is recorded once as met.
    /// </summary>
    public List<GridCommand> ReconcileGrid(GridEnv env)
    {
        var cmds = new List<GridCommand>();
        // With no screens there is nothing to place against, so no state is touched either.
        if (env.Screens.Count == 0) return cmds;
        var now = env.UtcNow;
        // A positive configured size wins; otherwise the most common visible size is measured.
        _orbPx = env.ConfigOrbPx > 0 ? env.ConfigOrbPx : MeasureOrbSize(env.Orbs);
        // Positions are still recorded while automation is off, so moves made meanwhile are not
        // read as a drag when it is switched back on.
        if (!env.AutomationEnabled)
        {
            Remember(env);
            return cmds;
        }

        // A changed monitor layout invalidates whatever was applied for the old one.
        var gridSig = string.Join(";", env.Screens.Select(s => $"{s.X},{s.Y},{s.Width},{s.Height}"));
        if (_lastGridSig.Length > 0 && gridSig != _lastGridSig)
        {
            cmds.Add(new GridCommand.Log("screens changed - formations are re-applied"));
            _appliedFor = null;
        }
        _lastGridSig = gridSig;

        // Orbs that appear after startup get a grace period before a formation moves them.
        var ids = env.Orbs.Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
        // The first automated tick only adopts the current orbs. Later, any id missing from the
        // previous tick restarts the grace, for example a third orb appearing beside two known
        // ones.
        if (!_startupAdopted) _startupAdopted = true;
        else if (_prevOrbIds != null && ids.Any(id => !_prevOrbIds.Contains(id)))
            _newbornUntil = now.AddMilliseconds(NewbornGraceMs);

        // An orb that moved where nothing of ours sent it is being dragged; automation waits for it to settle.
        foreach (var orb in env.Orbs)
        {
            // Orbs that are new since the last tick or have not moved give no drag evidence.
            if (!_lastRects.TryGetValue(orb.Id, out var last) || (last.X == orb.X && last.Y == orb.Y)) continue;
            // Movement before the flight deadline is the engine's own command playing out.
            if (_inFlight.TryGetValue(orb.Id, out var until) && now < until) continue;
            _dragSince = now;
            // A dodged orb the user moves stays where it was put.
            if (_dodgeHome.Remove(orb.Id)) _episodeMoved.Add(orb.Id);
        }
        // Example: a drag last seen at t and SettleMs 2500 keeps automation paused until t+2500ms,
        // and each further movement pushes that out.
        if (_dragSince is { } drag && (now - drag).TotalMilliseconds >= SettleMs) _dragSince = null;

        // A fresh click on one of our orbs is the user handling it, so nothing dodges away from it.
        if (env.Click is { } click && click.Time.Ticks != _clickSeen && (now - click.Time).TotalMilliseconds <= ClickWitnessMs)
        {
            _clickSeen = click.Time.Ticks;
            // A pending dodge is dropped when the click lands on the module rect; an open episode
            // is unaffected.
            if (click.InsideModuleRect) _dodgePending = null;
        }

        // isOurs is true for chrome, our own process and matching windows, which must not become
        // the context.
        var key = DeriveAppKey(env, cmds, out var isOurs);
        // Only a new key restarts the debounce; seeing the same key again, or a key of ours,
        // leaves the timer alone.
        if (!isOurs && key.Length > 0 && key != _lastFg)
        {
            _lastFg = key;
            _fgSince = now;
            _fgPending = true;
        }
        // The context acted on this tick, which may lag the real foreground while that is ours or
        // chrome.
        var effective = _lastFg;

        // Learn uses _learnFor from an earlier settled tick, not the key just derived.
        if (env.SaveFlag != null) Learn(env, cmds);
        // Removes the bare "app:name" formation and every topology variant such as "app:name@2m",
        // case-insensitively, and sets _appliedFor to null so the focused context is handled
        // again.
        if (env.ForgetFlag != null && _learnFor.Length > 0)
        {
            Rules.Apps.Remove(_learnFor);
            foreach (var form in Rules.Formations.Keys.Where(k => k.Equals("app:" + _learnFor, StringComparison.OrdinalIgnoreCase)
                || k.StartsWith("app:" + _learnFor + "@", StringComparison.OrdinalIgnoreCase)).ToList())
                Rules.Formations.Remove(form);
            cmds.Add(new GridCommand.Log($"forget: {_learnFor} no longer has a formation"));
            cmds.Add(new GridCommand.SaveRules());
            _appliedFor = null;
        }
        if (env.ReleaseFlag != null)
        {
            // The arrangement stays let go until the focus changes, as after Learn.
            _appliedFor = _lastFg;
            _noRuleFor = "";
            _arrangingUntil = null;
            cmds.Add(new GridCommand.Log("release: the arrangement is let go"));
        }
        // Fit moves orbs and sets their flight deadlines, so those moves are not read as a drag
        // next tick.
        if (env.FitFlag != null) Fit(env, cmds);
        if (env.TidySaveFlag != null)
        {
            // Fits first, then asks the host to save the resulting hand.
            Fit(env, cmds);
            cmds.Add(new GridCommand.SaveHand());
        }
        if (env.ApplyFlag != null)
        {
            // Forces a re-apply and skips the focus debounce, so the formation runs this tick if
            // no drag or grace blocks it.
            _appliedFor = null;
            _fgPending = false;
        }

        // Settled when no focus change is pending or the new focus has held FocusDebounceMs, for
        // example a focus change at t with FocusDebounceMs 600 settles from t+600ms.
        var settled = !_fgPending || (now - _fgSince).TotalMilliseconds >= FocusDebounceMs;
        // Quiet needs no drag in progress and no newborn grace running.
        var quiet = _dragSince == null && !(_newbornUntil is { } newborn && now < newborn);
        if (effective.Length > 0 && settled && quiet)
        {
            _fgPending = false;
            // Item1 of SplitKey is the process name without state or monitor, e.g. "code" from
            // "code:left$M2".
            _learnFor = SplitKey(effective).Item1;
            // Falls back from the exact key through broader keys and may borrow a formation
            // learned on another monitor.
            var resolved = Resolve(effective, env.Screens.Count, cmds, env.Screens);
            if (resolved is { } found)
            {
                if (_appliedFor != effective)
                {
                    var (_, _, monTag) = SplitKey(effective);
                    int? gather = null, from = null;
                    // Item3 is non-negative only when the formation came from another monitor.
                    // Example: context "code$M2" served by a "$M1" entry gives gather 1 and from
                    // 0, so orbs on monitor 0 are translated to monitor 1.
                    if (found.Item3 >= 0)
                    {
                        gather = MonIndex(monTag) - 1;
                        from = found.Item3;
                        _gatheredMon = gather.Value;
                    }
                    cmds.Add(new GridCommand.Log($"arrange: {effective} -> {found.Item2}"));
                    var changed = ApplyFormation(found.Item1, env, cmds, out _, gather, from);
                    _appliedFor = effective;
                    _noRuleFor = "";
                    // The arranging window opens only when a command was issued, so a formation
                    // already in place does not block dodges' returns.
                    if (changed > 0) _arrangingUntil = now.AddMilliseconds(ArrangeIdleMs);
                }
            }
            else if (_appliedFor != effective)
            {
                // The desktop never dodges, so it never becomes the no-rule context that re-arms it.
                _appliedFor = effective;
                // The no-rule branch still records the desktop as applied so it is not revisited
                // every tick.
                if (!effective.Equals("desktop", StringComparison.OrdinalIgnoreCase))
                {
                    _noRuleFor = effective;
                    // Starts the dwell only if the foreground rect has a usable shape and covers a
                    // visible unpinned orb.
                    ArmDodge(env, effective);
                    var met = SplitKey(effective).Item1;
                    // Met is keyed by the bare process; only its first sighting produces a
                    // FirstSight command.
                    if (!Rules.Met.ContainsKey(met))
                    {
                        Rules.Met[met] = effective;
                        cmds.Add(new GridCommand.FirstSight(met, effective));
                    }
                }
            }
        }

        // Runs every automated tick, settled or not, so pending dodges can fire and closed windows
        // can release their orbs.
        DodgeLifecycle(env, cmds, effective);
        // With no open episode, no orb is still dodged, so the per-episode drag marks are dropped.
        if (_dodgeEpisodes.Count == 0) _episodeMoved.Clear();
        // Must run last: the next tick compares against these positions to spot drags.
        Remember(env);
        return cmds;
    }

    private void Remember(GridEnv env)
    {
        // Rebuilds both snapshots from scratch so orbs that vanished leave no stale entry.
        _prevOrbIds = env.Orbs.Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
        _lastRects.Clear();
        foreach (var orb in env.Orbs) _lastRects[orb.Id] = (orb.X, orb.Y);
    }

    /// <summary>Saves the visible orbs where they stand as the formation for the app in focus.</summary>
    private void Learn(GridEnv env, List<GridCommand> cmds)
    {
        // Nothing has settled yet, or a forget emptied nothing: _learnFor is set only when a
        // context settles.
        if (_learnFor.Length == 0)
        {
            cmds.Add(new GridCommand.Log("save: no app in focus to learn for"));
            return;
        }
        var name = "app:" + _learnFor;
        // Hidden and pinned orbs are left out of the cast, so applying the formation later hides
        // orbs that were hidden when it was learned.
        var cast = env.Orbs.Where(o => o.Visible && !o.Pinned).ToList();
        var form = new GridFormation
        {
            Cast = cast.Select(o => o.Id).ToList(),
            Place = cast.ToDictionary(o => o.Id, o => o.X + "," + o.Y),
        };
        // Only sizes differing from the current default are stored, so the default follows later
        // size changes.
        foreach (var orb in cast.Where(o => o.SizePx != _orbPx)) form.Size[orb.Id] = orb.SizePx;
        // Stored under the topology-specific name, e.g. "app:code@2m" with two screens.
        Rules.Formations[name + TopoTag(env.Screens.Count)] = form;
        Rules.Apps[_learnFor] = name;
        // Marking the context as applied stops the tick from immediately re-applying the formation
        // it just saved.
        _appliedFor = _lastFg;
        cmds.Add(new GridCommand.Log($"save: {name} learned with {cast.Count} orb(s)"));
        cmds.Add(new GridCommand.SaveRules());
    }

    /// <summary>Resizes the visible orbs uniformly to fit where they stand.</summary>
    private void Fit(GridEnv env, List<GridCommand> cmds)
    {
        // Only visible, unpinned orbs are fitted; each keeps its monitor index for per-screen
        // grouping.
        var slots = env.Orbs.Where(o => o.Visible && !o.Pinned).Select(o => (o.Id, o.X, o.Y, o.Mon)).ToList();
        if (slots.Count == 0) return;
        var (px, spots) = FitFormationUniform(slots, _orbPx, env.Screens, AutoSizeMinPx, AutoSizeMaxPx, MarginPx);
        // A zero size means nothing could be placed, for example when every slot named a monitor
        // that no longer exists.
        if (px <= 0) return;
        foreach (var (id, (x, y)) in spots)
        {
            // The monitor is taken at the orb's new centre.
            cmds.Add(new GridCommand.Move(id, x, y, px, ScreenAt(x + px / 2, y + px / 2, env.Screens)));
            _expected[id] = (x, y);
            _inFlight[id] = env.UtcNow.AddMilliseconds(FlightMs);
        }
        cmds.Add(new GridCommand.Log($"fit: {spots.Count} orb(s) at {px}px"));
    }

    public static string TopoTag(int screenCount) => "@" + screenCount + "m";

    /// <summary>
    /// Classifies a window rect given as left, top, right, bottom. It returns ":max" when zoomed,
    /// ":full" when the rect covers a whole screen, ":left" or ":right" for a half-snapped window,
    /// and "" otherwise.
    /// </summary>
    public static string StateSuffix(bool isZoomed, int[]? rect, IReadOnlyList<GridScreen> screens, int tolPx = 20)
    {
        if (isZoomed) return ":max";
        if (rect == null || rect.Length < 4) return "";

        foreach (var s in screens)
        {
            // Fullscreen is tested against full screen bounds, not the work area.
            if (rect[0] <= s.X && rect[1] <= s.Y && rect[2] >= s.X + s.Width && rect[3] >= s.Y + s.Height)
                return ":full";
        }

        foreach (var s in screens)
        {
            // Example with work area 0,0,1920,1040 and tolPx 20: rect 0,0,960,1040 spans the
            // height, is 960 wide against a 960 half, starts at the left edge and ends at the
            // midpoint, so it is ":left".
            var mid = s.WorkX + s.WorkWidth / 2;
            var spansHeight = Math.Abs(rect[1] - s.WorkY) <= tolPx
                && Math.Abs(rect[3] - (s.WorkY + s.WorkHeight)) <= tolPx;
            // Width and midpoint checks allow twice the tolerance, for snapped windows whose
            // frames overlap the midline slightly.
            var halfWide = Math.Abs(rect[2] - rect[0] - s.WorkWidth / 2) <= 2 * tolPx;
            if (!spansHeight || !halfWide) continue;

            if (Math.Abs(rect[0] - s.WorkX) <= tolPx && Math.Abs(rect[2] - mid) <= 2 * tolPx)
                return ":left";
            if (Math.Abs(rect[0] - mid) <= 2 * tolPx && Math.Abs(rect[2] - (s.WorkX + s.WorkWidth)) <= tolPx)
                return ":right";
        }
        return "";
    }

    /// <summary>
    /// Looks up the topology-specific name before the generic one. Example: "app:code" with 2
    /// screens tries "app:code@2m", then "app:code"; a variant "x" appends "#x" to both.
    /// </summary>
    public (GridFormation, string)? ResolveFormation(string baseKey, string variant, int screenCount)
    {
        var suffix = string.IsNullOrEmpty(variant) ? "" : "#" + variant;
        foreach (var key in new[] { baseKey + TopoTag(screenCount) + suffix, baseKey + suffix })
        {
            if (Rules.Formations.TryGetValue(key, out var form))
                return (form, key);
        }
        return null;
    }

    /// <summary>
    /// Exact cell ids resolve directly. Otherwise the column and row are clamped into monitor 1's
    /// lattice whatever monitor was named, e.g. "M3:C9R9" becomes "M1:C5R2" when M1 spans columns
    /// 0-5 and rows 0-2.
    /// </summary>
    public (int, int)? ResolveCell(string cellId, IReadOnlyList<GridScreen> screens)
    {
        var lattice = BuildLattice(screens);
        if (lattice.TryGetValue(cellId, out var exact)) return exact;
        if (!TryParseCellId(cellId, out _, out var col, out var row)) return null;

        int maxCol = -1, maxRow = -1;
        foreach (var key in lattice.Keys)
        {
            if (TryParseCellId(key, out var m, out var c, out var r) && m == 1)
            {
                maxCol = Math.Max(maxCol, c);
                maxRow = Math.Max(maxRow, r);
            }
        }
        if (maxCol < 0) return null;

        var clamped = $"M1:C{Math.Min(col, maxCol)}R{Math.Min(row, maxRow)}";
        return lattice.TryGetValue(clamped, out var cell) ? cell : null;
    }

    /// <summary>
    /// Parses "M&lt;digits&gt;:C&lt;digits&gt;R&lt;digits&gt;" and nothing more; any extra
    /// character, missing digit or wrong letter returns false with zero outputs.
    /// </summary>
    private static bool TryParseCellId(string s, out int mon, out int col, out int row)
    {
        mon = col = row = 0;
        if (s.Length < 6 || s[0] != 'M') return false;

        static bool ReadNumber(string text, ref int pos, out int value)
        {
            value = 0;
            var digits = 0;
            while (pos < text.Length && char.IsAsciiDigit(text[pos]))
            {
                value = value * 10 + (text[pos] - '0');
                pos++;
                digits++;
            }
            return digits > 0;
        }

        var pos = 1;
        // Bounds-checks pos + 1 before reading the ":C" pair so a truncated id fails rather than
        // throwing.
        if (!ReadNumber(s, ref pos, out var m) || pos + 1 >= s.Length || s[pos] != ':' || s[pos + 1] != 'C')
            return false;
        mon = m;

        pos += 2;
        if (!ReadNumber(s, ref pos, out var c) || pos >= s.Length || s[pos] != 'R')
            return false;
        col = c;

        pos++;
        if (!ReadNumber(s, ref pos, out var r) || pos != s.Length)
            return false;
        row = r;
        return true;
    }

    /// <summary>
    /// Builds every cell's top-left, keyed "M&lt;monitor&gt;:C&lt;col&gt;R&lt;row&gt;" with 1-based
    /// monitors. Columns count leftward from the right edge of the work area and rows downward from
    /// the top.
    /// </summary>
    public Dictionary<string, (int, int)> BuildLattice(IReadOnlyList<GridScreen> screens)
    {
        var pitch = _orbPx + GutterPx;
        var cells = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        for (var m = 0; m < screens.Count; m++)
        {
            var s = screens[m];
            // Example: WorkWidth 1920, margin 24, gutter 24, orb 280 give pitch 304 and
            // (1920-48+24)/304 = 6 columns; at least one cell is made even on tiny screens.
            var cols = Math.Max(1, (s.WorkWidth - 2 * MarginPx + GutterPx) / pitch);
            var rows = Math.Max(1, (s.WorkHeight - 2 * MarginPx + GutterPx) / pitch);
            for (var c = 0; c < cols; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    // C0 sits MarginPx from the right edge: on that example, x = WorkX + 1616.
                    var x = s.WorkX + s.WorkWidth - MarginPx - _orbPx - c * pitch;
                    var y = s.WorkY + MarginPx + r * pitch;
                    cells[$"M{m + 1}:C{c}R{r}"] = (x, y);
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// Text before the first colon, or the whole key when there is none.
    /// </summary>
    private static string BaseOf(string key)
    {
        var colon = key.IndexOf(':');
        return colon >= 0 ? key.Substring(0, colon) : key;
    }

    /// <summary>
    /// Splits a context key into process, state and monitor tag, e.g. "code:left$M2" gives ("code",
    /// ":left", "$M2"). The "$" tag is cut off first so a colon inside it cannot be mistaken for a
    /// state.
    /// </summary>
    public static (string, string, string) SplitKey(string key)
    {
        var mon = "";
        var dollar = key.IndexOf('$');
        if (dollar >= 0)
        {
            mon = key.Substring(dollar);
            key = key.Substring(0, dollar);
        }
        var colon = key.IndexOf(':');
        return colon >= 0
            ? (key.Substring(0, colon), key.Substring(colon), mon)
            : (key, "", mon);
    }

    /// <summary>
    /// Tries keys from most to least specific. Example: "code:full$M2" tries "code:full$M2",
    /// "code:max$M2", "code$M2", "code:full", then "code". The third value is the source monitor of
    /// a travelled formation, or -1.
    /// </summary>
    public (GridFormation, string, int)? Resolve(string ctx, int screenCount, List<GridCommand>? cmds = null, IReadOnlyList<GridScreen>? screens = null)
    {
        var (proc, state, mon) = SplitKey(ctx);
        var candidates = new List<string>(5) { ctx };
        if (state == ":full" && mon.Length > 0)
            candidates.Add(proc + ":max" + mon);
        if (state.Length > 0 && mon.Length > 0)
        {
            candidates.Add(proc + mon);
            candidates.Add(proc + state);
        }
        if (!candidates.Contains(proc))
            candidates.Add(proc);

        for (var i = 0; i < candidates.Count; i++)
        {
            // The travel check runs once, right after the exact key misses and before any broader
            // key, so a formation learned on another monitor in the same state outranks a generic
            // one.
            if (i == 1 && mon.Length > 0)
            {
                var monIx = MonIndex(mon) - 1;
                if (monIx >= 0 && monIx < screenCount)
                {
                    var travelled = TravelCandidate(proc, state, mon, screenCount, screens);
                    if (travelled.HasValue) return travelled;
                }
            }

            var key = candidates[i];
            // Missing or blank entries fall through to the next candidate.
            if (!Rules.Apps.TryGetValue(key, out var formName) || string.IsNullOrWhiteSpace(formName))
                continue;

            var found = ResolveFormation(formName, "", screenCount);
            if (found.HasValue)
                return (found.Value.Item1, found.Value.Item2, -1);

            // An entry whose formation is missing ends the search with no rule rather than falling
            // back to broader keys; it is logged once per key.
            if (_danglersLogged.Add(key))
                cmds?.Add(new GridCommand.Log($"apps entry '{key}' -> {formName} dangles (no such formation) - treated as no rule"));
            return null;
        }
        return null;
    }

    /// <summary>
    /// Finds entries for the same process and state learned on a different, currently present
    /// monitor and returns the first whose formation resolves, along with that monitor's zero-based
    /// index.
    /// </summary>
    private (GridFormation, string, int)? TravelCandidate(string proc, string state, string mon, int screenCount, IReadOnlyList<GridScreen>? screens)
    {
        List<(int, string)>? options = null;
        foreach (var (appKey, formName) in Rules.Apps)
        {
            if (string.IsNullOrWhiteSpace(formName)) continue;
            var (p, st, m) = SplitKey(appKey);
            // Untagged entries and entries for this same monitor are handled by Resolve's normal
            // candidates.
            if (m.Length == 0 || m.Equals(mon, StringComparison.OrdinalIgnoreCase)) continue;
            if (!p.Equals(proc, StringComparison.OrdinalIgnoreCase) || !st.Equals(state, StringComparison.OrdinalIgnoreCase)) continue;

            var monIx = MonIndex(m);
            if (monIx > 0 && monIx <= screenCount)
                (options ??= new List<(int, string)>()).Add((monIx, formName));
        }
        if (options == null) return null;

        var here = MonIndex(mon) - 1;
        // With screen data, monitors most like this one in work-area size come first. Example:
        // against 1920x1040, a 2560x1400 monitor scores 640+360=1000 and another 1920x1040 scores
        // 0, so the latter is tried first; ties go to the lower index.
        if (screens != null && screens.Count >= screenCount && here >= 0 && here < screens.Count)
        {
            var all = screens;
            var target = all[here];
            int Mismatch(int monIx)
            {
                var s = all[monIx - 1];
                return Math.Abs(s.WorkWidth - target.WorkWidth) + Math.Abs(s.WorkHeight - target.WorkHeight);
            }
            options.Sort((a, b) =>
            {
                var c = Mismatch(a.Item1).CompareTo(Mismatch(b.Item1));
                return c != 0 ? c : a.Item1.CompareTo(b.Item1);
            });
        }
        else
        {
            // Without usable screen data, options are tried in monitor order.
            options.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        }

        foreach (var (optionMon, optionForm) in options)
        {
            var found = ResolveFormation(optionForm, "", screenCount);
            if (found.HasValue)
                return (found.Value.Item1, found.Value.Item2, optionMon - 1);
        }
        return null;
    }

    /// <summary>
    /// Parses "$M&lt;digits&gt;", case-insensitive on the M, e.g. "$M12" gives 12. Anything
    /// malformed gives 0, which callers turn into index -1.
    /// </summary>
    public static int MonIndex(string monTag)
    {
        if (monTag.Length < 3 || monTag[0] != '$' || (monTag[1] != 'M' && monTag[1] != 'm'))
            return 0;
        var n = 0;
        for (var i = 2; i < monTag.Length; i++)
        {
            if (!char.IsAsciiDigit(monTag[i])) return 0;
            n = n * 10 + (monTag[i] - '0');
        }
        return n;
    }

    private void ArmDodge(GridEnv env, string effective)
    {
        // The desktop never dodges; an empty context has nothing to dodge for.
        if (effective.Length == 0 || effective.Equals("desktop", StringComparison.OrdinalIgnoreCase)) return;
        var rect = env.Foreground.Rect;
        if (rect == null || rect.Length < 4) return;
        if (!AnyEligibleOverlap(env, rect)) return;
        // Starts the dwell now, bound to this window handle so a different window cannot inherit
        // it.
        _dodgePending = (effective, env.Foreground.Hwnd, env.UtcNow);
    }

    /// <summary>
    /// Strict comparisons mean an orb only touching the window's edge does not count as overlapped.
    /// </summary>
    private bool AnyEligibleOverlap(GridEnv env, int[] fgRect)
    {
        foreach (var orb in env.Orbs)
        {
            if (orb.Visible && !orb.Pinned
                && orb.X < fgRect[2] && fgRect[0] < orb.X + orb.SizePx
                && orb.Y < fgRect[3] && fgRect[1] < orb.Y + orb.SizePx)
                return true;
        }
        return false;
    }

    /// <summary>
    /// First advances a pending dodge: it is cancelled, fired after the dwell, or re-armed for an
    /// uncovered no-rule window. Then it closes episodes whose window is gone and sends their orbs
    /// home.
    /// </summary>
    private void DodgeLifecycle(GridEnv env, List<GridCommand> cmds, string effective)
    {
        var fg = env.Foreground;
        if (_dodgePending is { } pending)
        {
            // A zero handle never matches, so a dodge cannot fire without a real foreground
            // window.
            var same = fg.Hwnd != 0 && fg.Hwnd == pending.Hwnd && effective == pending.Key;
            var overlapping = same && fg.Rect is { Length: >= 4 } pendingRect && AnyEligibleOverlap(env, pendingRect);

            if (!same || !overlapping)
            {
                _dodgePending = null;
            }
            else if ((env.UtcNow - pending.Since).TotalMilliseconds >= DodgeDwellMs)
            {
                _dodgePending = null;
                // Orbs in a desktop formation try their desktop spots before lattice cells.
                var (moves, stuck) = PlanDodge(env.Screens, fg.Rect!, env.Orbs, BuildLattice(env.Screens), _orbPx, null,
                    AutoSizeMinPx, DesktopSpotFor(env), env.PreferredSizes);
                foreach (var (id, x, y, size, mon) in moves)
                {
                    cmds.Add(new GridCommand.Dodge(id, x, y, size, mon));
                    _expected[id] = (x, y);
                    _inFlight[id] = env.UtcNow.AddMilliseconds(FlightMs);
                    var orb = env.Orbs.FirstOrDefault(o => o.Id == id);
                    // The first home is kept, so an orb dodging twice in a row still returns to
                    // where it sat before the first dodge.
                    if (!_dodgeHome.ContainsKey(id))
                        _dodgeHome[id] = (orb.X, orb.Y, orb.SizePx, orb.Mon);
                    // Episodes are keyed by the window dodged for, so each window's closing
                    // releases its own orbs.
                    if (!_dodgeEpisodes.TryGetValue(fg.Hwnd, out var episode))
                    {
                        episode = (fg.Pid, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                        _dodgeEpisodes[fg.Hwnd] = episode;
                    }
                    episode.ids.Add(id);
                }
                if (moves.Count > 0)
                    cmds.Add(new GridCommand.Log($"step-aside: {moves.Count} orb(s) dodge {effective} (ruling 16, dwelled)"));
                if (stuck > 0)
                    cmds.Add(new GridCommand.Log($"step-aside: {stuck} orb(s) stay - no clear cell anywhere (ruling 16)"));
            }
        }
        else if (_noRuleFor.Length > 0 && effective == _noRuleFor && _appliedFor == effective && fg.Hwnd != 0
                 && fg.Rect is { Length: >= 4 } liveRect && AnyEligibleOverlap(env, liveRect))
        {
            _dodgePending = (effective, fg.Hwnd, env.UtcNow);
        }

        if (_dodgeEpisodes.Count == 0) return;

        // Copied to a list because episodes are removed and added while looping.
        foreach (var hwnd in _dodgeEpisodes.Keys.ToList())
        {
            var (pid, ids) = _dodgeEpisodes[hwnd];
            bool gone;
            // Without watch data from the host, every episode stays open.
            if (env.Watched == null)
                gone = false;
            else if (!env.Watched.TryGetValue(hwnd, out var seen))
                gone = true;
            else
                gone = !seen.Item1 || !seen.Item2 || (seen.Item3 != 0 && pid != 0 && seen.Item3 != pid);
            if (!gone) continue;

            // The episode is removed before its orbs are checked, so the check below sees only
            // other episodes.
            var owned = ids.ToList();
            _dodgeEpisodes.Remove(hwnd);
            var returned = 0;
            foreach (var id in owned)
            {
                // An orb still listed by another open episode keeps waiting on that window.
                if (_dodgeEpisodes.Values.Any(other => other.ids.Contains(id))) continue;
                if (!_dodgeHome.TryGetValue(id, out var home)) continue;

                // While a formation is arranging, it owns the orb's position, so the home is
                // forgotten.
                if (IsArranging(env.UtcNow))
                {
                    _dodgeHome.Remove(id);
                    continue;
                }

                var orb = env.Orbs.FirstOrDefault(o => o.Id == id);
                // An orb no longer reported, or now hidden, has nothing to return.
                if (orb.Id == null || !orb.Visible)
                {
                    _dodgeHome.Remove(id);
                    continue;
                }

                // Moved by someone else since the dodge: its current spot wins.
                if (!_expected.TryGetValue(id, out var expected)
                    || Math.Abs(orb.X - expected.X) > SnapTolPx
                    || Math.Abs(orb.Y - expected.Y) > SnapTolPx)
                {
                    _dodgeHome.Remove(id);
                    continue;
                }

                // If the current foreground covers the orb's home, the orb is handed to that
                // window's episode instead of returning; with a zero handle it joins no episode
                // and stays where it is.
                var fgRect = fg.Rect;
                if (fgRect != null && fgRect.Length >= 4
                    && home.x < fgRect[2] && fgRect[0] < home.x + home.size
                    && home.y < fgRect[3] && fgRect[1] < home.y + home.size)
                {
                    // Home is still covered by the current foreground: the orb now waits on that window.
                    _dodgeEpisodes.TryGetValue(fg.Hwnd, out var current);
                    if (fg.Hwnd != 0)
                    {
                        if (current.ids == null)
                        {
                            current = (fg.Pid, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                            _dodgeEpisodes[fg.Hwnd] = current;
                        }
                        current.ids.Add(id);
                    }
                }
                else
                {
                    // A host-preferred size wins over the size the orb had before dodging.
                    var size = env.PreferredSizes != null && env.PreferredSizes.TryGetValue(id, out var preferred)
                        ? preferred
                        : home.size;
                    cmds.Add(new GridCommand.Return(id, home.x, home.y, size, home.mon));
                    _expected[id] = (home.x, home.y);
                    _inFlight[id] = env.UtcNow.AddMilliseconds(FlightMs);
                    _dodgeHome.Remove(id);
                    returned++;
                }
            }
            if (returned > 0)
                cmds.Add(new GridCommand.Log($"step-home: {returned} orb(s) return (the window they dodged is gone)"));
        }
    }

    /// <summary>
    /// Reads explicit "x,y" places from the desktop formation; places that do not parse as two
    /// integers, such as cell ids, are skipped. Null when none are usable.
    /// </summary>
    private Dictionary<string, (int, int)>? DesktopSpotFor(GridEnv env)
    {
        var desktop = ResolveFormation("app:desktop", "", env.Screens.Count);
        if (!desktop.HasValue) return null;

        var spots = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, place) in desktop.Value.Item1.Place)
        {
            var comma = place.IndexOf(',');
            if (comma > 0
                && int.TryParse(place.AsSpan(0, comma).Trim(), out var x)
                && int.TryParse(place.AsSpan(comma + 1).Trim(), out var y))
                spots[id] = (x, y);
        }
        return spots.Count > 0 ? spots : null;
    }

    /// <summary>
    /// Moves visible, unpinned, unheld orbs overlapping fgRect to clear spots. Each move is (id, x,
    /// y, size, monitor), with size 0 meaning unchanged; the second value counts orbs for which no
    /// spot was found.
    /// </summary>
    public static (List<(string, int, int, int, int)>, int) PlanDodge(IReadOnlyList<GridScreen> screens, int[] fgRect,
        IReadOnlyList<GridOrb> orbs, Dictionary<string, (int, int)> lattice, int orbPx, IReadOnlySet<string>? held = null,
        int minSize = 100, Dictionary<string, (int, int)>? desktopSpots = null, IReadOnlyDictionary<string, int>? preferredSizes = null)
    {
        static bool Meets(int ax, int ay, int aw, int ah, int bx, int by, int bw, int bh) =>
            ax < bx + bw && bx < ax + aw && ay < by + bh && by < ay + ah;

        var fgX = fgRect[0];
        var fgY = fgRect[1];
        var fgW = fgRect[2] - fgRect[0];
        var fgH = fgRect[3] - fgRect[1];

        var moves = new List<(string, int, int, int, int)>();
        var movers = new List<GridOrb>();
        var blocked = new List<(int X, int Y, int Size)>();
        // Every visible orb that does not move becomes an obstacle, including pinned or held orbs
        // under the window.
        foreach (var orb in orbs)
        {
            if (!orb.Visible) continue;
            var movable = !orb.Pinned && !(held?.Contains(orb.Id) ?? false);
            if (movable && Meets(orb.X, orb.Y, orb.SizePx, orb.SizePx, fgX, fgY, fgW, fgH))
                movers.Add(orb);
            else
                blocked.Add((orb.X, orb.Y, orb.SizePx));
        }
        if (movers.Count == 0) return (moves, 0);

        var stuck = 0;
        var taken = new List<(int X, int Y, int Size)>();

        // A spot must lie wholly inside one screen's work area and avoid the window, the obstacles
        // and spots already taken this call. The long casts keep the edge sums from overflowing.
        bool Clear(int x, int y, int size)
        {
            if (!screens.Any(screen => x >= screen.WorkX && y >= screen.WorkY
                    && (long)x + size <= (long)screen.WorkX + screen.WorkWidth
                    && (long)y + size <= (long)screen.WorkY + screen.WorkHeight))
                return false;
            if (Meets(x, y, size, size, fgX, fgY, fgW, fgH)) return false;
            foreach (var b in blocked)
                if (Meets(x, y, size, size, b.X, b.Y, b.Size, b.Size)) return false;
            foreach (var t in taken)
                if (Meets(x, y, size, size, t.X, t.Y, t.Size, t.Size)) return false;
            return true;
        }

        // Movers claim spots in list order, so earlier orbs get the nearer cells.
        foreach (var orb in movers)
        {
            var preferred = 0;
            var hasPreferred = preferredSizes != null && preferredSizes.TryGetValue(orb.Id, out preferred);
            // Without a preferred size, the current size is tried first, then smaller steps.
            // Example: SizePx 280 and minSize 100 give 280, 240, 200, 160, 130, 100. A preferred
            // size is the only size tried.
            var sizes = new List<int> { hasPreferred ? preferred : orb.SizePx };
            if (!hasPreferred)
            {
                foreach (var step in new[] { 240, 200, 160, 130, minSize })
                {
                    if (step < orb.SizePx && step >= minSize && !sizes.Contains(step))
                        sizes.Add(step);
                }
            }

            (int X, int Y, int Size, int Mon)? spot = null;
            foreach (var size in sizes)
            {
                // For each size, the orb's desktop spot is tried before any lattice cell.
                if (desktopSpots != null && desktopSpots.TryGetValue(orb.Id, out var desk) && Clear(desk.Item1, desk.Item2, size))
                {
                    spot = (desk.Item1, desk.Item2, size, ScreenAt(desk.Item1 + size / 2, desk.Item2 + size / 2, screens));
                    break;
                }

                // Prefer the orb's own monitor, then the nearest cell, then column/row/monitor order.
                (long OtherMon, long Dist, int Col, int Row, int Mon, int X, int Y)? best = null;
                foreach (var (cellId, (cx, cy)) in lattice)
                {
                    if (!Clear(cx, cy, size) || !TryParseCellId(cellId, out var mon, out var col, out var row)) continue;
                    long otherMon = orb.Mon >= 0 && mon - 1 == orb.Mon ? 0 : 1;
                    long dx = cx - orb.X;
                    long dy = cy - orb.Y;
                    // Tuples compare field by field: same monitor first, then squared distance,
                    // then column, row and monitor as tie-breaks.
                    var candidate = (otherMon, dx * dx + dy * dy, col, row, mon, cx, cy);
                    if (best == null || candidate.CompareTo(best.Value) < 0)
                        best = candidate;
                }
                if (best is { } cell)
                {
                    spot = (cell.X, cell.Y, size, cell.Mon - 1);
                    break;
                }
            }

            if (spot is not { } found)
            {
                stuck++;
                continue;
            }
            // Size 0 tells the host to keep the orb's current size.
            moves.Add((orb.Id, found.X, found.Y, found.Size == orb.SizePx ? 0 : found.Size, found.Mon));
            taken.Add((found.X, found.Y, found.Size));
        }
        return (moves, stuck);
    }

    /// <summary>
    /// Picks the largest candidate square that fits at x,y inside the hosting screen's margins
    /// without meeting any obstacle. The host screen is the one whose full bounds contain the
    /// top-left; with none, or when nothing fits, currentPx is returned.
    /// </summary>
    public static int FitSize(int x, int y, int currentPx, IReadOnlyList<GridScreen> screens,
        IReadOnlyList<(int, int, int)> obstacles, int cfgPx, int minPx, int maxPx, int marginPx)
    {
        static bool Meets(int ax, int ay, int aw, int ah, int bx, int by, int bw, int bh) =>
            ax < bx + bw && bx < ax + aw && ay < by + bh && by < ay + ah;

        GridScreen? host = null;
        foreach (var s in screens)
        {
            if (x >= s.X && x < s.X + s.Width && y >= s.Y && y < s.Y + s.Height)
            {
                host = s;
                break;
            }
        }
        if (host is not { } screen) return currentPx;

        var sizes = new List<int>();
        // Candidates outside minPx..maxPx are dropped, then sorted descending. Example: maxPx 600,
        // cfgPx 280, minPx 100 give 600, 280, 240, 200, 140, 100.
        foreach (var size in new[] { maxPx, 280, 240, 200, cfgPx, 140, minPx })
        {
            if (size >= minPx && size <= maxPx && !sizes.Contains(size))
                sizes.Add(size);
        }
        sizes.Sort((a, b) => b.CompareTo(a));

        foreach (var size in sizes)
        {
            if (x < screen.WorkX + marginPx || y < screen.WorkY + marginPx
                || x + size > screen.WorkX + screen.WorkWidth - marginPx
                || y + size > screen.WorkY + screen.WorkHeight - marginPx)
                continue;

            var hit = false;
            foreach (var (ox, oy, osize) in obstacles)
            {
                // An obstacle at exactly the same top-left is taken to be the orb itself and
                // ignored.
                if (ox == x && oy == y) continue;
                if (Meets(x, y, size, size, ox, oy, osize, osize))
                {
                    hit = true;
                    break;
                }
            }
            if (!hit) return size;
        }
        return currentPx;
    }

    /// <summary>
    /// Resizes every slot to one common px and rescales the layout per monitor. Slots are grouped
    /// by monitor and the tightest monitor sets the scale. Each group keeps its relative position
    /// within its work area. Returns 0 with no placements when nothing can be fitted.
    /// </summary>
    public static (int, Dictionary<string, (int, int)>) FitFormationUniform(IReadOnlyList<(string, int, int, int)> slots,
        int basePx, IReadOnlyList<GridScreen> screens, int minPx, int maxPx, int marginPx)
    {
        var placed = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        if (slots.Count == 0 || basePx <= 0 || screens.Count == 0) return (0, placed);

        var byScreen = new Dictionary<int, List<(string, int, int)>>();
        foreach (var (id, x, y, mon) in slots)
        {
            // Slots naming a monitor that does not exist are dropped without placement.
            if (mon < 0 || mon >= screens.Count) continue;
            if (!byScreen.TryGetValue(mon, out var list))
                byScreen[mon] = list = new List<(string, int, int)>();
            list.Add((id, x, y));
        }
        if (byScreen.Count == 0) return (0, placed);

        var scale = double.MaxValue;
        foreach (var (mon, list) in byScreen)
        {
            var s = screens[mon];
            var bounds = SlotBounds(list, basePx);
            double availW = Math.Max(1, s.WorkWidth - 2 * marginPx);
            double availH = Math.Max(1, s.WorkHeight - 2 * marginPx);
            // Example: three 280px slots spanning 880x280 on a 1920x1040 work area with margin 24
            // allow 1872/880 ≈ 2.13 wide and 992/280 ≈ 3.54 tall, so the scale is about 2.13.
            scale = Math.Min(scale, Math.Min(availW / bounds.Item3, availH / bounds.Item4));
        }
        if (double.IsInfinity(scale) || scale == double.MaxValue || scale <= 0d) return (0, placed);

        // On that example, 280 × 2.13 rounds to 596px; the clamp to minPx..maxPx can depart from
        // the exact scale.
        var px = Math.Clamp((int)Math.Round(basePx * scale), minPx, maxPx);
        var factor = (double)px / basePx;

        foreach (var (mon, list) in byScreen)
        {
            var s = screens[mon];
            var (bx, by, bw, bh) = SlotBounds(list, basePx);
            var scaledW = (int)Math.Round(bw * factor);
            var scaledH = (int)Math.Round(bh * factor);
            double slackX = Math.Max(0, s.WorkWidth - bw);
            double slackY = Math.Max(0, s.WorkHeight - bh);
            // fx is the group's left edge as a fraction of the free width, so a group hugging the
            // right edge before is placed hugging it after.
            var fx = slackX > 0d ? Math.Clamp((bx - s.WorkX) / slackX, 0d, 1d) : 0d;
            var fy = slackY > 0d ? Math.Clamp((by - s.WorkY) / slackY, 0d, 1d) : 0d;

            var left = s.WorkX + (int)Math.Round(fx * Math.Max(0, s.WorkWidth - scaledW));
            var top = s.WorkY + (int)Math.Round(fy * Math.Max(0, s.WorkHeight - scaledH));
            // The final clamp keeps the scaled group inside the margins, and pins it to the left
            // or top margin when it is wider or taller than the space.
            left = Math.Clamp(left, s.WorkX + marginPx, Math.Max(s.WorkX + marginPx, s.WorkX + s.WorkWidth - marginPx - scaledW));
            top = Math.Clamp(top, s.WorkY + marginPx, Math.Max(s.WorkY + marginPx, s.WorkY + s.WorkHeight - marginPx - scaledH));

            foreach (var (id, x, y) in list)
                placed[id] = (left + (int)Math.Round((x - bx) * factor), top + (int)Math.Round((y - by) * factor));
        }
        return (px, placed);
    }

    /// <summary>
    /// Grows visible orbs into the largest free area around them on a content grid. Cells above
    /// threshold count as occupied, and each orb's own footprint is cleared. Orbs sharing a free
    /// region form one group laid out on an inferred lattice, and one px is chosen for all groups.
    /// The text explains the result or why nothing was placed.
    /// </summary>
    public static (int, Dictionary<string, (int, int)>, string) SpreadAndGrow(IReadOnlyList<GridOrb> orbs, ContentGrid grid,
        int minPx, int maxPx, int gutterPx, int marginPx, byte threshold = 24)
    {
        var placed = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        // Sorting by id makes region numbering and group order the same from run to run.
        var visible = orbs.Where(o => o.Visible).OrderBy(o => o.Id, StringComparer.Ordinal).ToList();
        if (visible.Count == 0 || grid.Cols <= 0 || grid.Rows <= 0)
            return (0, placed, "nothing to arrange");

        var cellCount = grid.Cols * grid.Rows;
        var occupied = new bool[cellCount];
        for (var i = 0; i < cellCount; i++)
            occupied[i] = grid.Cells[i] > threshold;

        // The orbs' own footprints are not content.
        foreach (var orb in visible)
        {
            var c0 = grid.CellCol(orb.X);
            var r0 = grid.CellRow(orb.Y);
            var c1 = grid.CellCol(orb.X + Math.Max(1, orb.SizePx) - 1);
            var r1 = grid.CellRow(orb.Y + Math.Max(1, orb.SizePx) - 1);
            for (var r = Math.Max(0, r0); r <= Math.Min(grid.Rows - 1, r1); r++)
                for (var c = Math.Max(0, c0); c <= Math.Min(grid.Cols - 1, c1); c++)
                    occupied[r * grid.Cols + c] = false;
        }

        var region = new int[cellCount];
        Array.Fill(region, -1);
        var groups = new List<List<GridOrb>>();
        var stack = new Stack<int>();
        // Each orb's centre cell seeds a 4-connected flood fill. Orbs whose centre is on content
        // are left out, and orbs landing in an already-filled region join that group.
        foreach (var orb in visible)
        {
            var col = Math.Clamp(grid.CellCol(orb.X + orb.SizePx / 2), 0, grid.Cols - 1);
            var start = Math.Clamp(grid.CellRow(orb.Y + orb.SizePx / 2), 0, grid.Rows - 1) * grid.Cols + col;
            if (occupied[start]) continue;
            if (region[start] >= 0)
            {
                groups[region[start]].Add(orb);
                continue;
            }

            var regionId = groups.Count;
            void Visit(int c, int r)
            {
                if (c < 0 || r < 0 || c >= grid.Cols || r >= grid.Rows) return;
                var ix = r * grid.Cols + c;
                if (occupied[ix] || region[ix] >= 0) return;
                region[ix] = regionId;
                stack.Push(ix);
            }

            groups.Add(new List<GridOrb> { orb });
            stack.Clear();
            stack.Push(start);
            region[start] = regionId;
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                var cx = current % grid.Cols;
                var cy = current / grid.Cols;
                Visit(cx - 1, cy);
                Visit(cx + 1, cy);
                Visit(cx, cy - 1);
                Visit(cx, cy + 1);
            }
        }
        if (groups.Count == 0)
            return (0, placed, "every orb sits on content - no trough to grow into");

        // Each group's trough is the largest free rectangle in its region, converted to px and
        // shrunk by the margin on every side; an empty one is kept as zeros to hold its index.
        var troughs = new List<(int X, int Y, int W, int H)>();
        for (var g = 0; g < groups.Count; g++)
        {
            var (rc, rr, rw, rh) = LargestRectInRegion(region, occupied, grid.Cols, grid.Rows, g);
            if (rw <= 0 || rh <= 0)
            {
                troughs.Add((0, 0, 0, 0));
                continue;
            }
            var tx = grid.PixelX(rc) + marginPx;
            var ty = grid.PixelY(rr) + marginPx;
            var tw = rw * grid.CellPx - 2 * marginPx;
            var th = rh * grid.CellPx - 2 * marginPx;
            troughs.Add((tx, ty, Math.Max(0, tw), Math.Max(0, th)));
        }

        var lattices = groups.Select(InferLattice).ToList();
        var px = maxPx;
        // px starts at maxPx and drops to the tightest trough. Example: a 1000x600 trough holding
        // a 3x1 group with gutter 24 allows (1000-48)/3 = 317 wide and 600 tall, so 317.
        for (var g = 0; g < groups.Count; g++)
        {
            var trough = troughs[g];
            var (cols, rows, _) = lattices[g];
            if (trough.W <= 0 || trough.H <= 0 || cols == 0 || rows == 0)
                return (0, placed, "a trough measured empty - refusing to guess");
            var fitW = (trough.W - (cols - 1) * gutterPx) / cols;
            var fitH = (trough.H - (rows - 1) * gutterPx) / rows;
            px = Math.Min(px, Math.Min(fitW, fitH));
        }
        if (px < minPx)
            return (0, placed, $"the trough only allows {px}px, under the {minPx}px floor - left alone");
        px = Math.Clamp(px, minPx, maxPx);

        for (var g = 0; g < groups.Count; g++)
        {
            var trough = troughs[g];
            var (cols, rows, cells) = lattices[g];
            var gridW = cols * px + (cols - 1) * gutterPx;
            var gridH = rows * px + (rows - 1) * gutterPx;
            // Each group's lattice is centred in its trough.
            var left = trough.X + (trough.W - gridW) / 2;
            var top = trough.Y + (trough.H - gridH) / 2;
            foreach (var orb in groups[g])
            {
                var (c, r) = cells[orb.Id];
                placed[orb.Id] = (left + c * (px + gutterPx), top + r * (px + gutterPx));
            }
        }

        var troughText = groups.Count == 1 ? "one trough" : $"{groups.Count} troughs";
        var shapes = string.Join(" + ", lattices.Select(l => $"{l.Item1}x{l.Item2}"));
        return (px, placed, $"{troughText} ({shapes}), {placed.Count} orb(s) squared up and grown to {px}px");
    }

    /// <summary>
    /// Assigns each orb in a group a (column, row) from its centre. Centres closer than tol fall in
    /// the same band. When two orbs share a cell or the lattice would have more than twice as many
    /// cells as orbs, the group becomes one line.
    /// </summary>
    private static (int, int, Dictionary<string, (int, int)>) InferLattice(List<GridOrb> group)
    {
        var cells = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        var n = group.Count;
        if (n == 0) return (0, 0, cells);
        if (n == 1)
        {
            cells[group[0].Id] = (0, 0);
            return (1, 1, cells);
        }

        var cx = group.Select(o => o.X + o.SizePx / 2).ToList();
        var cy = group.Select(o => o.Y + o.SizePx / 2).ToList();
        var sizes = group.Select(o => Math.Max(1, o.SizePx)).OrderBy(s => s).ToList();
        // tol is half the median size, at least 8px, so orbs need not be perfectly aligned to
        // share a band.
        var tol = Math.Max(8, sizes[sizes.Count / 2] / 2);

        int[] Bands(List<int> centres)
        {
            var order = Enumerable.Range(0, centres.Count).OrderBy(ix => centres[ix]).ToList();
            var bands = new int[centres.Count];
            var band = 0;
            bands[order[0]] = 0;
            for (var p = 1; p < order.Count; p++)
            {
                // Example with tol 140: x centres 140, 150, 460 have gaps 10 and 310, giving bands
                // 0, 0, 1.
                if (centres[order[p]] - centres[order[p - 1]] > tol) band++;
                bands[order[p]] = band;
            }
            return bands;
        }

        var colOf = Bands(cx);
        var rowOf = Bands(cy);
        var colCount = colOf.Max() + 1;
        var rowCount = rowOf.Max() + 1;

        var clash = false;
        var seen = new HashSet<(int, int)>();
        for (var i = 0; i < n; i++)
        {
            if (!seen.Add((colOf[i], rowOf[i])))
            {
                clash = true;
                break;
            }
        }

        if (clash || (long)colCount * rowCount > 2L * n)
        {
            // No clean grid: lay the group out as a single line along its longer spread.
            var horizontal = cx.Max() - cx.Min() >= cy.Max() - cy.Min();
            var line = group
                .Select((o, ix) => (o, horizontal ? cx[ix] : cy[ix]))
                .OrderBy(t => t.Item2)
                .ThenBy(t => t.Item1.Id, StringComparer.Ordinal)
                .Select(t => t.Item1)
                .ToList();
            for (var i = 0; i < line.Count; i++)
                cells[line[i].Id] = horizontal ? (i, 0) : (0, i);
            return horizontal ? (n, 1, cells) : (1, n, cells);
        }

        for (var i = 0; i < n; i++)
            cells[group[i].Id] = (colOf[i], rowOf[i]);
        return (colCount, rowCount, cells);
    }

    /// <summary>
    /// Largest rectangle made only of free cells of one region, found with the histogram-and-stack
    /// method row by row. Returns (col, row, width, height) in cells, or zeros when the region has
    /// no free cell.
    /// </summary>
    private static (int, int, int, int) LargestRectInRegion(int[] region, bool[] occupied, int cols, int rows, int regionId)
    {
        var heights = new int[cols];
        var stack = new Stack<int>();
        int bestArea = 0, bestCol = 0, bestRow = 0, bestW = 0, bestH = 0;
        for (var r = 0; r < rows; r++)
        {
            for (var c = 0; c < cols; c++)
            {
                var ix = r * cols + c;
                // Column heights count consecutive qualifying cells ending at this row; any other
                // cell resets the height to zero.
                heights[c] = !occupied[ix] && region[ix] == regionId ? heights[c] + 1 : 0;
            }

            stack.Clear();
            // The extra pass at c == cols uses height 0 to flush every remaining bar off the
            // stack.
            for (var c = 0; c <= cols; c++)
            {
                var h = c == cols ? 0 : heights[c];
                while (stack.Count > 0 && heights[stack.Peek()] >= h)
                {
                    var height = heights[stack.Pop()];
                    var left = stack.Count == 0 ? 0 : stack.Peek() + 1;
                    var width = c - left;
                    var area = height * width;
                    if (height > 0 && area > bestArea)
                    {
                        bestArea = area;
                        bestCol = left;
                        // The bar ends on row r, so its top row is r - height + 1.
                        bestRow = r - height + 1;
                        bestW = width;
                        bestH = height;
                    }
                }
                if (c < cols) stack.Push(c);
            }
        }
        return (bestCol, bestRow, bestW, bestH);
    }

    /// <summary>
    /// Builds the context key, for example "code:left$M2". The desktop stays "desktop". isOurs is
    /// true for chrome, for our own process, and for windows that look like QuateRen, so these
    /// can be ignored.
    /// </summary>
    private string DeriveAppKey(GridEnv env, List<GridCommand> cmds, out bool isOurs)
    {
        var fg = env.Foreground;
        var key = fg.ProcessName ?? "";
        var chrome = false;

        // Explorer windows split three ways: the desktop becomes "desktop", file windows keep
        // "explorer", and any other explorer class is chrome.
        if (key.Equals("explorer", StringComparison.OrdinalIgnoreCase))
        {
            var isDesktop = fg.IsShellDesktop || fg.WindowClass == "Progman" || fg.WindowClass == "WorkerW";
            if (isDesktop)
            {
                key = "desktop";
            }
            else if (fg.WindowClass != "CabinetWClass")
            {
                chrome = true;
                if (_chromeSeen.Add(fg.WindowClass))
                    cmds.Add(new GridCommand.Log("chrome corridor: explorer window class '" + fg.WindowClass + "' ignored (first sighting this run)"));
            }
        }
        else if (ChromeProcesses.Contains(key, StringComparer.OrdinalIgnoreCase))
        {
            chrome = true;
        }
        else if (ChromeClasses.Contains(fg.WindowClass, StringComparer.Ordinal)
                 || (fg.IsTransient && StateSuffix(fg.IsZoomed, fg.Rect, env.Screens, 20).Length == 0))
        {
            chrome = true;
            if (_chromeSeen.Add(key + "|" + fg.WindowClass))
                cmds.Add(new GridCommand.Log($"transient ignored: {key} (class {fg.WindowClass}) - a flyout borrows the screen, it does not occupy it"));
        }

        // Only real app keys get state and monitor suffixes, e.g. a maximized window on the second
        // screen gives "code:max$M2".
        if (key != "desktop" && key.Length > 0 && !chrome)
        {
            var state = StateSuffix(fg.IsZoomed, fg.Rect, env.Screens, 20);
            if (state.Length > 0) key += state;
            var monTag = MonitorTag(fg.Rect, env.Screens);
            if (monTag.Length > 0) key += monTag;
        }

        // Besides chrome, our own process and the listed key and title prefixes count as ours, so
        // focusing them keeps the previous context.
        isOurs = chrome
            || fg.Pid == env.OwnPid
            || key.StartsWith("QuateRen", StringComparison.OrdinalIgnoreCase)
            || (fg.Title?.StartsWith("Crystal", StringComparison.Ordinal) ?? false);
        return key;
    }

    /// <summary>
    /// Index of the screen containing the point, by full bounds. Where screens overlap, the one
    /// whose centre is nearest wins; -1 when none contains it.
    /// </summary>
    public static int ScreenAt(int x, int y, IReadOnlyList<GridScreen> screens)
    {
        var best = -1;
        var bestDist = long.MaxValue;
        for (var i = 0; i < screens.Count; i++)
        {
            var s = screens[i];
            if (x < s.X || x >= s.X + s.Width || y < s.Y || y >= s.Y + s.Height) continue;
            long dx = x - (s.X + s.Width / 2);
            long dy = y - (s.Y + s.Height / 2);
            var dist = dx * dx + dy * dy;
            if (dist < bestDist)
            {
                bestDist = dist;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Tags a rect by the screen holding its centre, e.g. rect 2000,100,2600,700 has centre
    /// 2300,400, which lies on a second screen starting at x 1920, giving "$M2". It returns "" when
    /// no screen holds the centre.
    /// </summary>
    public static string MonitorTag(int[]? rect, IReadOnlyList<GridScreen> screens)
    {
        if (rect == null || rect.Length < 4) return "";
        var cx = (rect[0] + rect[2]) / 2;
        var cy = (rect[1] + rect[3]) / 2;

        var hits = 0;
        var last = -1;
        for (var i = 0; i < screens.Count; i++)
        {
            var s = screens[i];
            if (cx >= s.X && cx < s.X + s.Width && cy >= s.Y && cy < s.Y + s.Height)
            {
                hits++;
                last = i;
            }
        }

        // With overlapping screens, the largest intersection with the rect wins and equal areas go
        // to the nearer centre.
        if (hits > 1)
        {
            // Overlapping screens: the largest covered area wins, ties go to the nearer centre.
            long bestArea = -1;
            var best = -1;
            for (var i = 0; i < screens.Count; i++)
            {
                var s = screens[i];
                if (cx < s.X || cx >= s.X + s.Width || cy < s.Y || cy >= s.Y + s.Height) continue;
                long overlapW = Math.Max(0, Math.Min(rect[2], s.X + s.Width) - Math.Max(rect[0], s.X));
                long overlapH = Math.Max(0, Math.Min(rect[3], s.Y + s.Height) - Math.Max(rect[1], s.Y));
                var area = overlapW * overlapH;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = i;
                }
                else if (area == bestArea && best >= 0)
                {
                    var prev = screens[best];
                    long dx = cx - (s.X + s.Width / 2);
                    long dy = cy - (s.Y + s.Height / 2);
                    long pdx = cx - (prev.X + prev.Width / 2);
                    long pdy = cy - (prev.Y + prev.Height / 2);
                    if (dx * dx + dy * dy < pdx * pdx + pdy * pdy)
                        best = i;
                }
            }
            if (best >= 0) return "$M" + (best + 1);
        }

        return last < 0 ? "" : "$M" + (last + 1);
    }

    /// <summary>
    /// Applies a formation in two passes. The first resolves each cast orb's target and issues hide
    /// and show commands. The second optionally fits non-explicit orbs uniformly, then moves
    /// whatever is out of place. Returns how many commands changed something; heldSkipped is always
    /// 0 here.
    /// </summary>
    private int ApplyFormation(GridFormation form, GridEnv env, List<GridCommand> cmds, out int heldSkipped,
        int? gatherMon = null, int? travelFrom = null)
    {
        var changed = 0;
        heldSkipped = 0;
        var cast = new HashSet<string>(form.Cast, StringComparer.OrdinalIgnoreCase);
        // Union of all screens, used to skip saved positions that now lie off every screen.
        var minX = env.Screens.Min(s => s.X);
        var minY = env.Screens.Min(s => s.Y);
        var maxX = env.Screens.Max(s => s.X + s.Width);
        var maxY = env.Screens.Max(s => s.Y + s.Height);

        var targets = new List<(GridOrb Orb, int X, int Y, int Mon, int Size, bool Explicit)>();
        foreach (var orb in env.Orbs)
        {
            if (orb.Pinned) continue;
            // Visible orbs outside the cast are hidden, and their expected spot is dropped so it
            // no longer counts as where the engine sent them.
            if (!cast.Contains(orb.Id))
            {
                if (orb.Visible)
                {
                    cmds.Add(new GridCommand.Hide(orb.Id));
                    _expected.Remove(orb.Id);
                    changed++;
                }
                continue;
            }

            if (!orb.Visible)
            {
                cmds.Add(new GridCommand.Show(orb.Id));
                changed++;
            }

            // Cast orbs without a place are shown if needed but not moved.
            if (!form.Place.TryGetValue(orb.Id, out var place) || string.IsNullOrWhiteSpace(place)) continue;

            // A place is either "x,y" with integers or a lattice cell id, tried in that order.
            var comma = place.IndexOf(',');
            (int, int)? at = comma > 0
                && int.TryParse(place.AsSpan(0, comma).Trim(), out var px)
                && int.TryParse(place.AsSpan(comma + 1).Trim(), out var py)
                    ? (px, py)
                    : ResolveCell(place.Trim(), env.Screens);
            if (at is not { } spot) continue;

            var (x, y) = spot;
            // A stored size counts only when it is at least 80 and differs from the default; it is
            // capped at 600.
            var explicitSize = form.Size.TryGetValue(orb.Id, out var formSize) && formSize >= 80 && formSize != _orbPx;
            var size = explicitSize ? Math.Min(600, formSize) : _orbPx;
            // A host-preferred size overrides both and marks the orb explicit, which keeps it out
            // of the auto-fit.
            if (env.PreferredSizes != null && env.PreferredSizes.TryGetValue(orb.Id, out var preferred))
            {
                size = preferred;
                explicitSize = true;
            }

            var mon = ScreenAt(x + size / 2, y + size / 2, env.Screens);
            // When gathering, orbs that land on another monitor are translated to the gather
            // monitor. Given travelFrom, only orbs on that source monitor move, so orbs already
            // placed elsewhere stay.
            if (gatherMon is { } gather && gather >= 0 && gather < env.Screens.Count && mon >= 0 && mon != gather
                && (!travelFrom.HasValue || mon == travelFrom.Value))
            {
                (x, y) = TranslateToMonitor(x, y, env.Screens[mon], env.Screens[gather], size);
                mon = gather;
            }

            // The off-desktop test uses the default size; such orbs are logged and left where they
            // are.
            if (x + _orbPx <= minX || x >= maxX || y + _orbPx <= minY || y >= maxY)
                cmds.Add(new GridCommand.Log($"  {orb.Id} saved at {x},{y} is off the current desktop - skipped rather than dumped somewhere random"));
            else
                targets.Add((orb, x, y, mon, size, explicitSize));
        }

        Dictionary<string, (int, int)>? fitted = null;
        var fittedPx = 0;
        // Only orbs without an explicit size take part in the uniform fit, and the fit may change
        // their positions as well as their size.
        if (env.GridAutoFit)
        {
            var free = targets.Where(t => !t.Explicit).ToList();
            if (free.Count > 0)
            {
                var (fitPx, spots) = FitFormationUniform(free.Select(t => (t.Orb.Id, t.X, t.Y, t.Mon)).ToList(),
                    _orbPx, env.Screens, AutoSizeMinPx, AutoSizeMaxPx, MarginPx);
                if (fitPx > 0)
                {
                    fittedPx = fitPx;
                    fitted = spots;
                }
            }
        }

        foreach (var target in targets)
        {
            var orb = target.Orb;
            var x = target.X;
            var y = target.Y;
            var mon = target.Mon;
            var size = 0;
            if (target.Explicit)
            {
                size = target.Size;
            }
            else if (fitted != null && fitted.TryGetValue(orb.Id, out var fit))
            {
                (x, y) = fit;
                size = fittedPx;
                mon = ScreenAt(x + fittedPx / 2, y + fittedPx / 2, env.Screens);
                _autoSized[orb.Id] = fittedPx;
            }
            else
            {
                _autoSized.Remove(orb.Id);
            }

            // An orb still flying towards a different target is moved again even if it happens to
            // sit on the new one.
            var redirected = _inFlight.ContainsKey(orb.Id)
                && _expected.TryGetValue(orb.Id, out var expected)
                && (Math.Abs(expected.X - x) > SnapTolPx || Math.Abs(expected.Y - y) > SnapTolPx);
            var inPlace = !redirected && orb.Visible
                && Math.Abs(orb.X - x) <= SnapTolPx && Math.Abs(orb.Y - y) <= SnapTolPx;
            // Size 0 means size is not managed for this orb; otherwise a 2px difference is
            // tolerated.
            var sizeOk = size == 0 || Math.Abs(orb.SizePx - size) <= 2;

            if (inPlace && sizeOk)
            {
                _expected[orb.Id] = (x, y);
            }
            else
            {
                // Move size 0 leaves the size alone when it already matches.
                cmds.Add(new GridCommand.Move(orb.Id, x, y, sizeOk ? 0 : size, mon));
                _expected[orb.Id] = (x, y);
                _inFlight[orb.Id] = env.UtcNow.AddMilliseconds(FlightMs);
                // An explicit move supersedes a dodge: the home and every episode membership are
                // dropped so the orb is not sent back later.
                _dodgeHome.Remove(orb.Id);
                foreach (var episode in _dodgeEpisodes.Values)
                    episode.ids.Remove(orb.Id);
                changed++;
            }
        }
        return changed;
    }

    /// <summary>
    /// Maps a top-left to the same relative spot on another work area. Example: on a 1920-wide home
    /// with 280px orbs, x = WorkX + 1640 is fraction 1.0, which on a 2560-wide target gives WorkX +
    /// 2280.
    /// </summary>
    public static (int, int) TranslateToMonitor(int x, int y, GridScreen home, GridScreen target, int orbPx)
    {
        double spanX = Math.Max(1, home.WorkWidth - orbPx);
        double spanY = Math.Max(1, home.WorkHeight - orbPx);
        var fx = Math.Clamp((x - home.WorkX) / spanX, 0d, 1d);
        var fy = Math.Clamp((y - home.WorkY) / spanY, 0d, 1d);
        return (target.WorkX + (int)Math.Round(fx * Math.Max(0, target.WorkWidth - orbPx)),
                target.WorkY + (int)Math.Round(fy * Math.Max(0, target.WorkHeight - orbPx)));
    }

    public void RebuildApps()
    {
        // Entries whose key starts with '_' survive the rebuild; every other entry is regenerated
        // from formation names.
        var kept = Rules.Apps.Where(kv => kv.Key.StartsWith('_')).ToList();
        Rules.Apps.Clear();
        foreach (var (key, value) in kept)
            Rules.Apps[key] = value;

        foreach (var formKey in Rules.Formations.Keys)
        {
            // Variant formations ("#") never get their own app entry.
            if (formKey.Contains('#')) continue;
            // Example: "app:code@2m" yields the entry "code" -> "app:code", with the prefix and
            // topology tag stripped.
            var app = formKey.StartsWith("app:", StringComparison.OrdinalIgnoreCase) ? formKey.Substring(4) : formKey;
            var topo = app.IndexOf('@');
            if (topo >= 0) app = app.Substring(0, topo);
            if (app.Length != 0)
                Rules.Apps[app] = "app:" + app;
        }
    }

    /// <summary>
    /// Most common size among orbs larger than 40px; on a tie, the size seen first wins. It keeps
    /// the current default when no orb qualifies.
    /// </summary>
    private int MeasureOrbSize(IReadOnlyList<GridOrb> orbs)
    {
        var sizes = orbs.Where(o => o.SizePx > 40).Select(o => o.SizePx).ToList();
        if (sizes.Count == 0) return _orbPx;
        return sizes.GroupBy(s => s).OrderByDescending(g => g.Count()).First().Key;
    }

    // System chrome that must never become the formatted app. Screenshot tools draw their own
    // UI over whatever app was foreground, so they count as chrome too.
    private static readonly string[] ChromeProcesses = {
        "StartMenuExperienceHost", "SearchHost", "SearchApp", "ShellExperienceHost",
        "LockApp", "ShellHost", "SnippingTool", "ScreenClippingHost",
        "ShareX", "Greenshot", "Lightshot" };

    /// <summary>
    /// Matched case-sensitively against the window class.
    /// </summary>
    private static readonly string[] ChromeClasses = { "ControlCenterWindow" };

    /// <summary>
    /// Bounding box of the px squares at the given top-lefts as (x, y, width, height). Example:
    /// slots at 0,0 and 304,0 with px 280 give (0, 0, 584, 280); width and height are at least 1.
    /// </summary>
    internal static (int, int, int, int) SlotBounds(List<(string, int, int)> list, int px)
    {
        int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        foreach (var (_, x, y) in list)
        {
            if (x < minX) minX = x;
            if (y < minY) minY = y;
            if (x + px > maxX) maxX = x + px;
            if (y + px > maxY) maxY = y + px;
        }
        return (minX, minY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY));
    }
}
