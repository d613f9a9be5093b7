/*
 * Drives GridEngine with a series of environment snapshots on one 1920 by 1080 screen whose work
 * area ends at 1040, each stamped some milliseconds after a fixed start, and checks the commands
 * each reconcile returns. The engine keeps state between calls (the applied formation, watched
 * windows and learned rules), so the order and timing of calls matter: nothing is issued until
 * focus has stayed on a window for a while. The last test round-trips rules through GridRulesStore
 * on disk.
 */
using QuateRen.Core;

namespace QuateRen.Tests;

public class GridTests
{
    static readonly GridScreen[] Screens = [new(0, 0, 1920, 1080, 0, 0, 1920, 1040)];
    static readonly DateTime Start = new(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
    static readonly GridForeground Editor = new(4321, "code", "Chrome_WidgetWin_1", "notes.md", false, false, [0, 0, 960, 1040], Hwnd: 77);
    static readonly GridForeground Desktop = new(1, "explorer", "WorkerW", "", true, false, [], Hwnd: 1);

    /// <summary>
    /// Builds one snapshot in which window 77 of process 4321 carries both flags equal to
    /// editorOpen.
    /// </summary>
    static GridEnv Env(int ms, GridForeground fg, IReadOnlyList<GridOrb> orbs, bool editorOpen = true, string? save = null,
        string? forget = null, bool automation = true) => new()
    {
        Screens = Screens, Foreground = fg, Orbs = orbs, UtcNow = Start.AddMilliseconds(ms), OwnPid = 99, GridAutoFit = false,
        SaveFlag = save, ForgetFlag = forget, AutomationEnabled = automation,
        Watched = new Dictionary<long, (bool, bool, long)> { [77] = (editorOpen, editorOpen, 4321) },
    };

    static List<GridOrb> Orbs() => [new("CPU", 100, 100, 200, true, false), new("GPU", 400, 100, 200, true, false)];

    [Fact]
    public void ALearnedFormationIsAppliedOnceFocusSettles()
    {
        var rules = new GridRules();
        rules.Formations["app:code"] = new GridFormation { Cast = ["CPU"], Place = new() { ["CPU"] = "1500,700" } };
        rules.Apps["code"] = "app:code";
        var grid = new GridEngine(rules);
        // At 0 ms focus has just arrived and nothing happens; by 700 ms the formation hides GPU
        // and moves CPU to 1500,700, and at 1400 ms nothing repeats.
        Assert.Empty(grid.ReconcileGrid(Env(0, Editor, Orbs())));
        var commands = grid.ReconcileGrid(Env(700, Editor, Orbs()));
        Assert.Contains(new GridCommand.Hide("GPU"), commands);
        Assert.Contains(new GridCommand.Move("CPU", 1500, 700, 0, 0), commands);
        Assert.Equal("code:left$M1", grid.AppliedFor);
        Assert.True(grid.IsArranging(Start.AddMilliseconds(700)));
        Assert.Empty(grid.ReconcileGrid(Env(1400, Editor, Orbs())));
    }

    [Fact]
    public void AnUnknownAppIsMetOnceAndItsCoveredOrbsStepAsideUntilItCloses()
    {
        var grid = new GridEngine(new GridRules());
        var orbs = Orbs();
        grid.ReconcileGrid(Env(0, Editor, orbs));
        // An app with no rules is reported once at 700 ms; nothing happens at 2100 ms, and by 2300
        // ms both covered orbs dodge to x ≥ 960, right of the editor.
        Assert.Equal([new GridCommand.FirstSight("code", "code:left$M1")], grid.ReconcileGrid(Env(700, Editor, orbs)));
        Assert.Empty(grid.ReconcileGrid(Env(2100, Editor, orbs)));
        var dodges = grid.ReconcileGrid(Env(2300, Editor, orbs)).OfType<GridCommand.Dodge>().ToList();
        Assert.Equal(["CPU", "GPU"], dodges.Select(d => d.OrbId));
        Assert.All(dodges, d => Assert.True(d.X >= 960));
        var moved = orbs.Select(o => dodges.Single(d => d.OrbId == o.Id) is var d ? o with { X = d.X, Y = d.Y } : o).ToList();
        Assert.Equal([77L], grid.WatchedHwnds);
        // The orbs are fed in at their dodge positions; with the desktop in front and window 77
        // closed, each returns to its original place and the window stops being watched.
        var returns = grid.ReconcileGrid(Env(3000, Desktop, moved, editorOpen: false)).OfType<GridCommand.Return>().ToList();
        Assert.Equal([new GridCommand.Return("CPU", 100, 100, 200, 0), new GridCommand.Return("GPU", 400, 100, 200, 0)], returns);
        Assert.Empty(grid.WatchedHwnds);
        // The same app floating, then maximized, is met once under its process name.
        var floating = new GridForeground(555, "blender", "GHOST_WindowClass", "scene", false, false, [1200, 300, 1700, 800], Hwnd: 88);
        // Each window is seen twice, 700 ms apart, the last two times zoomed, yet only one
        // FirstSight results, keyed by the process name.
        var sights = new[] { (4000, floating), (4700, floating), (5000, floating with { IsZoomed = true }), (5700, floating with { IsZoomed = true }) }
            .SelectMany(t => grid.ReconcileGrid(Env(t.Item1, t.Item2, moved, editorOpen: false))).OfType<GridCommand.FirstSight>();
        Assert.Equal([new GridCommand.FirstSight("blender", "blender$M1")], sights);
    }

    [Fact]
    public void SaveLearnsTheLayoutForTheAppAndForgetDropsIt()
    {
        var grid = new GridEngine(new GridRules());
        grid.ReconcileGrid(Env(0, Editor, Orbs()));
        grid.ReconcileGrid(Env(700, Editor, Orbs()));
        // Saving maps code to app:code and stores CPU's current 100,100 under app:code@1m;
        // forgetting drops both, and each asks for the rules to be saved.
        var saved = grid.ReconcileGrid(Env(800, Editor, Orbs(), save: "now"));
        Assert.Contains(new GridCommand.SaveRules(), saved);
        Assert.Equal("app:code", grid.Rules.Apps["code"]);
        Assert.Equal("100,100", grid.Rules.Formations["app:code@1m"].Place["CPU"]);
        var forgotten = grid.ReconcileGrid(Env(900, Editor, Orbs(), forget: "now"));
        Assert.Contains(new GridCommand.SaveRules(), forgotten);
        Assert.False(grid.Rules.Apps.ContainsKey("code"));
        Assert.Empty(grid.Rules.Formations);
    }

    [Fact]
    public void AutomationOffIssuesNothing()
    {
        var grid = new GridEngine(new GridRules());
        Assert.Empty(grid.ReconcileGrid(Env(0, Editor, Orbs(), automation: false)));
        // With automation off, even a save flag yields no commands and learns nothing.
        Assert.Empty(grid.ReconcileGrid(Env(5000, Editor, Orbs(), save: "now", automation: false)));
        Assert.Empty(grid.Rules.Formations);
    }

    [Fact]
    public void RulesSurviveASaveAndARead()
    {
        var rules = new GridRules();
        rules.Formations["app:code@1m"] = new GridFormation { Cast = ["CPU", "GPU"], Place = new() { ["CPU"] = "M1C0R0" } };
        rules.Formations["app:code@1m"].Size["GPU"] = 320;
        rules.Apps["code"] = "app:code";
        rules.Met["code"] = "code:left$M1";
        // An entry under an unrecognized key is kept as raw JSON text and written back unchanged.
        rules.Extra["future"] = """{"kept":[1,2]}""";
        Assert.True(GridRulesStore.Save(rules));
        var read = GridRulesStore.Load();
        Assert.Equal(["CPU", "GPU"], read.Formations["app:code@1m"].Cast);
        Assert.Equal("M1C0R0", read.Formations["app:code@1m"].Place["CPU"]);
        Assert.Equal(320, read.Formations["app:code@1m"].Size["GPU"]);
        Assert.Equal(("app:code", "code:left$M1"), (read.Apps["code"], read.Met["code"]));
        Assert.Equal("""{"kept":[1,2]}""", read.Extra["future"]);
        Assert.False(read.Extra.ContainsKey("note") || read.Extra.ContainsKey("schema"));
        // A corrupted incumbent file makes Load return empty rules rather than throw.
        File.WriteAllText(GridRulesStore.IncumbentPath, "{ not json");
        Assert.Empty(GridRulesStore.Load().Formations);
    }
}
