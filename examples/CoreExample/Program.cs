// A short tour of QuateRen.Core's pure helpers, on the input given on the command line:
//   dotnet run --project examples/CoreExample -- "Ctrl+Alt+C" 1.2.0 1.3.0
using QuateRen.Core;

// Each argument has a default, so the program runs with none given.
string chord = args.Length > 0 ? args[0] : "Ctrl+Alt+C";
string current = args.Length > 1 ? args[1] : "1.2.0";
string latest = args.Length > 2 ? args[2] : "1.3.0";

// On a chord that does not parse, the out values are not printed.
Console.WriteLine(HotkeyChord.TryParse(chord, out uint mods, out uint vk, out string canonical)
    ? $"hotkey {chord}: mods=0x{mods:X} vk=0x{vk:X} canonical={canonical}"
    : $"hotkey {chord}: not a valid chord");

var (status, detail, link) = UpdateDecision.Evaluate(current,
    new UpdateProbe(true, latest, "https://synoza.com/quateren/download"));
Console.WriteLine($"update {current} -> {latest}: {status} ({detail}) {link}");

// For each placement, the output gives the centre, the diameter and the total distance
// normalization moved it inside a 1920 by 1080 safe area.
var layout = ManualLayoutNormalizer.Normalize(
    [new ManualLayoutInput("CPU", 210, 200, 120), new ManualLayoutInput("GPU", 395, 214, 180)],
    new ManualLayoutSafeArea(0, 0, 1920, 1080));
foreach (var p in layout.Placements)
    Console.WriteLine($"layout {p.Geometry.Id}: ({p.Geometry.CenterX:0.#}, {p.Geometry.CenterY:0.#}) " +
        $"d={p.Geometry.DiameterDip:0.#} moved {p.TotalCorrectionDip:0.#} dip");

// The orb grid: a made-up monitor, two orbs and an editor window that covers them.
var grid = new GridEngine(new GridRules());
GridScreen[] screens = [new(0, 0, 1920, 1080, 0, 0, 1920, 1040)];
var orbs = new List<GridOrb> { new("CPU", 100, 100, 200, true, false), new("GPU", 400, 100, 200, true, false) };
var start = new DateTime(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
// The editor's Hwnd 77 and pid 4321 match the only Watched entry built in Tick, and its rect spans
// the left half, over both orbs at x 100 and 400.
GridForeground editor = new(4321, "code", "Chrome_WidgetWin_1", "notes.md", false, false, [0, 0, 960, 1040], Hwnd: 77);
GridForeground shell = new(1, "explorer", "WorkerW", "", true, false, [0, 0, 1920, 1080], Hwnd: 1);
// Every tick uses the same GridEngine and the same orbs list, with UtcNow set to start plus ms, so
// each tick sees the orbs as the earlier ticks left them.
void Tick(string label, int ms, GridForeground fg, bool editorOpen = true, string? save = null)
{
    var commands = grid.ReconcileGrid(new GridEnv
    {
        Screens = screens, Foreground = fg, Orbs = orbs, UtcNow = start.AddMilliseconds(ms), OwnPid = 99, SaveFlag = save, GridAutoFit = false,
        Watched = new Dictionary<long, (bool, bool, long)> { [77] = (editorOpen, editorOpen, 4321) },
    });
    Console.WriteLine($"grid {label} (+{ms} ms): " + (commands.Count == 0 ? "-" : string.Join("; ", commands)));
    // The host runs the moves; here the orbs simply land where they were sent.
    foreach (var command in commands)
    {
        // Any other command kind maps to an empty id, which matches no orb here, so it moves
        // nothing.
        var (id, x, y) = command switch
        {
            GridCommand.Dodge d => (d.OrbId, d.X, d.Y),
            GridCommand.Return r => (r.OrbId, r.X, r.Y),
            GridCommand.Move m => (m.OrbId, m.X, m.Y),
            _ => ("", 0, 0),
        };
        var i = orbs.FindIndex(o => o.Id == id);
        // The record is replaced with a copy, and the next tick passes this list as Orbs, so that
        // tick sees the new position.
        if (i >= 0) orbs[i] = orbs[i] with { X = x, Y = y };
    }
}
GridForeground nothing = shell with { Rect = [] };
Tick("editor focused", 0, editor);
Tick("editor settled", 700, editor);
Tick("editor dwelled", 2300, editor);
// Both watched flags of window 77 go false, along with an empty foreground rect.
Tick("editor closed", 3000, nothing, editorOpen: false);
Tick("desktop settled", 3700, nothing, editorOpen: false);
Tick("editor back", 5000, editor);
Tick("editor settled", 5700, editor);
Tick("save layout", 6000, editor, save: "now");
// The CPU orb is moved by hand, outside any grid command, before the desktop tick.
orbs[0] = orbs[0] with { X = 1500, Y = 700 };
Tick("desktop, orb moved", 7000, nothing);
Tick("desktop settled", 9600, nothing);
Tick("editor back", 10000, editor);
Tick("editor settled", 10700, editor);
