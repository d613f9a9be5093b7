/*
 * Dispatches on exact argument shapes: a self-test that prints each frame-session cleanup check
 * and exits 0 only when none failed, a three-argument migration that exits 1 when refused, and
 * otherwise a usage message with exit code 2.
 */
namespace QuateRen.SensorInstaller;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--frame-session-cleanup-self-test")
        {
            var passed = 0;
            var failed = 0;
            // The callback counts each reported check, so a run that reports no checks prints 0/0
            // and still exits 0.
            InstallerFrameSessionCleanupChecks.Run((name, ok) =>
            {
                Console.WriteLine((ok ? "PASS " : "FAIL ") + name);
                if (ok) passed++; else failed++;
            });
            Console.WriteLine($"RESULT {passed}/{passed + failed} frame-session cleanup checks");
            return failed == 0 ? 0 : 1;
        }
        // Migration of old protected hosts: pin them and their game-frame sessions, stop the
        // hosts, then stop exactly the pinned sessions. A refusal changes nothing further.
        if (args.Length == 3 && args[0] == "--frame-session-migration")
        {
            try
            {
                // The using declaration disposes the captured cleanup both after success and when
                // a refusal is caught.
                using var cleanup = InstallerFrameSessionCleanup.Capture(args[1], args[2]);
                cleanup.StopPinnedHosts();
                cleanup.Cleanup();
                return 0;
            }
            catch (InvalidOperationException exception)
            {
                // Only InvalidOperationException maps to exit code 1; any other exception type
                // propagates out of Main.
                Console.Error.WriteLine("frame-session migration refused: " + exception.Message);
                return 1;
            }
        }
        Console.Error.WriteLine("usage: --frame-session-cleanup-self-test | " +
            "--frame-session-migration <host exe> <output directory>; nothing was changed");
        // Exit code 2 separates malformed arguments from a failed self-test or a refused
        // migration, which both return 1.
        return 2;
    }
}
