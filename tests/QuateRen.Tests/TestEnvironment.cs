using System.Runtime.CompilerServices;

// Several tests capture Console output and set process environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuateRen.Tests;

/// <summary>Points CrystalPaths at a throw-away root and runtime before any test touches them.</summary>
internal static class TestEnvironment
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "quateren-tests-" + Environment.ProcessId);

    /// <summary>Runs a self-test entry point and returns its exit code and what it printed.</summary>
    internal static (int Exit, string Output) Capture(Func<int> run)
    {
        var writer = new StringWriter();
        var original = Console.Out;
        Console.SetOut(writer);
        try { return (run(), writer.ToString()); }
        finally { Console.SetOut(original); }
    }

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path.Combine(Root, "runtime"));
        Environment.SetEnvironmentVariable("CCO_ROOT", Root);
        Environment.SetEnvironmentVariable("CCO_RUNTIME", Path.Combine(Root, "runtime"));
    }
}
