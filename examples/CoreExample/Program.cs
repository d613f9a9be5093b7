// A short tour of QuateRen.Core's pure helpers, on the input given on the command line:
//   dotnet run --project examples/CoreExample -- "Ctrl+Alt+C" 1.2.0 1.3.0
using QuateRen.Core;

string chord = args.Length > 0 ? args[0] : "Ctrl+Alt+C";
string current = args.Length > 1 ? args[1] : "1.2.0";
string latest = args.Length > 2 ? args[2] : "1.3.0";

Console.WriteLine(HotkeyChord.TryParse(chord, out uint mods, out uint vk, out string canonical)
    ? $"hotkey {chord}: mods=0x{mods:X} vk=0x{vk:X} canonical={canonical}"
    : $"hotkey {chord}: not a valid chord");

var (status, detail, link) = UpdateDecision.Evaluate(current,
    new UpdateProbe(true, latest, "https://synoza.com/quateren/download"));
Console.WriteLine($"update {current} -> {latest}: {status} ({detail}) {link}");

var layout = ManualLayoutNormalizer.Normalize(
    [new ManualLayoutInput("CPU", 210, 200, 120), new ManualLayoutInput("GPU", 395, 214, 180)],
    new ManualLayoutSafeArea(0, 0, 1920, 1080));
foreach (var p in layout.Placements)
    Console.WriteLine($"layout {p.Geometry.Id}: ({p.Geometry.CenterX:0.#}, {p.Geometry.CenterY:0.#}) " +
        $"d={p.Geometry.DiameterDip:0.#} moved {p.TotalCorrectionDip:0.#} dip");
