/*
 * Startup timing for the app shell. The clock starts when the type is first touched (at launch);
 * Mark records a labelled moment, Measure the duration of a using block, and FlushSoon a
 * checkpoint after which the trace should be complete. Everything is written through PerfTrace,
 * so it is inert unless PerfTrace is enabled; PerfTrace stamps each line with ElapsedMilliseconds.
 */
using System.Diagnostics;

namespace MeltaVik.Services;

public static class StartupProfiler
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static double ElapsedMilliseconds => Clock.Elapsed.TotalMilliseconds;

    public static void Mark(string label) => PerfTrace.Mark("startup_mark", new { label });

    public static IDisposable Measure(string label) => new Measurement(label, ElapsedMilliseconds);

    public static void FlushSoon(string reason) => PerfTrace.Mark("startup_flush", new { reason });

    private sealed class Measurement(string label, double startMs) : IDisposable
    {
        public void Dispose() =>
            PerfTrace.Mark("startup_measure", new { label, durationMs = Math.Round(ElapsedMilliseconds - startMs, 2) });
    }
}
