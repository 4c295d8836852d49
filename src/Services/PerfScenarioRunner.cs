/*
 * Drives one scripted performance scenario through the app's view models, using PerfTrace markers
 * to pace every step: each step waits for a named marker and fails with a TimeoutException if it
 * does not appear in time. TryStart launches RunAsync once. RunAsync waits for the constructor
 * marker, then picks a branch by scenario name to open media, export or remux. Whether it succeeds
 * or fails, it records scenario_done with the outcome, error text and duration, then closes the
 * window. Media scenarios take their input from the media environment variable and write output
 * under a per-scenario folder in the app temp folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeltaVik.Models;
using Microsoft.UI.Xaml;
using MeltaVik.Services;
using MeltaVik.ViewModels;
namespace MeltaVik.Services
{
    /// <summary>
    /// Runs one scripted perf scenario after the app is up, through the app's own view models.
    /// Media-dependent scenarios open the file named by QUATEFEN_PERF_MEDIA.
    /// </summary>
    public static class PerfScenarioRunner
    {
        private const string ScenarioVariable = "QUATEFEN_PERF_SCENARIO";
        private const string MediaVariable = "QUATEFEN_PERF_MEDIA";

        /// <summary>
        /// Used for most marker waits. The skim marker gets the longer SkimTimeout, and a few quick
        /// markers use 30 s or 60 s inline.
        /// </summary>
        private static readonly TimeSpan MarkerTimeout = TimeSpan.FromSeconds(300);
        private static readonly TimeSpan SkimTimeout = TimeSpan.FromSeconds(900);

        private static readonly string? Scenario = Normalize(Environment.GetEnvironmentVariable(ScenarioVariable));
        /// <summary>
        /// Read once when the type is initialized, so the variable must be set before the process
        /// starts. Normalize turns a blank value into null and strips whitespace and surrounding
        /// double quotes, so '  "C:\Clips\A.mp4" ' becomes c:\clips\a.mp4.
        /// </summary>
        private static readonly string? MediaOverride = Normalize(Environment.GetEnvironmentVariable(MediaVariable));

        /// <summary>
        /// Stays 0 until the first TryStart, then becomes 1. It is swapped atomically so concurrent
        /// callers cannot start two runs.
        /// </summary>
        private static int _started;

        public static bool Active => Scenario != null;
        public static string? ScenarioName => Scenario;

        /// <summary>
        /// Starts the scenario task once; a no-op when no scenario is active.
        /// </summary>
        public static void TryStart(MainWindow window, MainViewModel vm)
        {
            // Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
            // continues; later calls return at once.
            if (!Active || Interlocked.Exchange(ref _started, 1) != 0) return;
            // The task is discarded on purpose. RunAsync catches its own exceptions and reports
            // them as markers, so nothing escapes unobserved.
            _ = RunAsync(window, vm);
        }

        private static async Task RunAsync(MainWindow window, MainViewModel vm)
        {
            // TickCount64 milliseconds, used only for the durationMs reported in scenario_done.
            var scenarioStarted = Environment.TickCount64;
            string? error = null;
            try
            {
                // Yield makes the rest of the run continue asynchronously, so TryStart's caller
                // returns before any waiting starts.
                await Task.Yield();
                // WaitForAsync returns true at once for a marker already seen, so this blocks only
                // if the constructor has not marked yet; after 30 s the whole scenario fails.
                await WaitAsync("app_ctor", TimeSpan.FromSeconds(30));

                switch (Scenario)
                {
                    case "startup":
                        // Measures startup only: waits for the idle shell, then stays open 2 s
                        // longer before scenario_done is recorded.
                        await WaitAsync("shell_idle", MarkerTimeout);
                        await Task.Delay(2000);
                        break;

                    // These variants open nothing themselves. They expect media to be opened by
                    // the app's own startup path and only wait for media_open_requested and the
                    // readiness markers.
                    case "context-open":
                    case "context-open-cached":
                        await WaitAsync("media_open_requested", MarkerTimeout);
                        await WaitMediaReadyAsync(includeFirstFrame: true);
                        break;

                    case "import":
                        await OpenThroughNormalPathAsync(vm);
                        await WaitMediaReadyAsync(includeFirstFrame: true);
                        break;

                    case "export-default":
                    case "export-trim":
                    case "export-filtered":
                        // Let the background media work finish first so export timings are comparable.
                        await OpenThroughNormalPathAsync(vm);
                        await WaitAsync("thumbnails_done", MarkerTimeout);
                        await WaitAsync("waveform_done", MarkerTimeout);
                        await WaitAsync("framecache_done", MarkerTimeout);
                        await RunExportAsync(vm);
                        await WaitAsync("export_done", TimeSpan.FromSeconds(60));
                        break;

                    case "upload-prep":
                        // Only the remux stage runs here; no network calls are made.
                        await OpenThroughNormalPathAsync(vm);
                        // The remux starts only after metadata_done. The background-work markers
                        // are awaited afterwards, so scenario_done is not marked until they have
                        // all appeared.
                        await WaitAsync("metadata_done", MarkerTimeout);
                        await RunUploadRemuxAsync(vm);
                        await WaitAsync("upload_remux_done", TimeSpan.FromSeconds(60));
                        await WaitAsync("framecache_done", MarkerTimeout);
                        await WaitAsync("thumbnails_done", MarkerTimeout);
                        await WaitAsync("waveform_done", MarkerTimeout);
                        break;

                    default:
                        // An unknown name lands in the catch below, so it is reported as an error
                        // marker and a failed scenario_done instead of crashing the app.
                        throw new InvalidOperationException("Unknown QUATEFEN_PERF_SCENARIO value: " + Scenario);
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept. A non-null error is what makes ok false in the final
                // marker.
                error = ex.Message;
                PerfTrace.MarkError(ex.Message);
            }
            finally
            {
                // Recorded on success and failure alike. For example, a timeout on thumbnails_done
                // yields ok=false with the TimeoutException message as error.
                PerfTrace.Mark("scenario_done", new
                {
                    scenario = Scenario,
                    ok = error == null,
                    error,
                    durationMs = Environment.TickCount64 - scenarioStarted
                });

                // Brief pause so the final marker's queued line is written before the window closes.
                try { await Task.Delay(2000); } catch { }
                // If closing the window throws, the application is exited instead, so the process
                // still ends.
                try { window.CloseForScenario(); }
                catch { Application.Current.Exit(); }
            }
        }

        /// <summary>
        /// Opens the media the way a user would, through LoadFileAsync, and then requires
        /// media_open_requested within 30 s.
        /// </summary>
        private static async Task OpenThroughNormalPathAsync(MainViewModel vm)
        {
            await WaitAsync("shell_idle", MarkerTimeout);
            // Give the shell time to settle so the open is not racing startup work.
            await Task.Delay(1000);

            // Throws before any view-model change if the media variable does not name an existing
            // file.
            string path = ResolveMediaPath();
            vm.Account.ApplyProForScenario();
            await vm.LoadFileAsync(path);
            await WaitAsync("media_open_requested", TimeSpan.FromSeconds(30));
        }

        private static async Task WaitMediaReadyAsync(bool includeFirstFrame)
        {
            // The first-frame wait is optional; every caller shown passes true.
            if (includeFirstFrame)
                await WaitAsync("first_video_frame", MarkerTimeout);
            await WaitAsync("thumbnails_done", MarkerTimeout);
            await WaitAsync("waveform_done", MarkerTimeout);
            await WaitAsync("framecache_done", MarkerTimeout);
            // Skim gets the longest allowance, 900 s, and is always the last readiness marker
            // awaited.
            await WaitAsync("skim_done", SkimTimeout);
        }

        /// <summary>
        /// Runs an export without going through the export dialog.
        /// </summary>
        private static async Task RunExportAsync(MainViewModel vm)
        {
            vm.Account.ApplyProForScenario();

            // No progress UI during the scenario.
            vm.Export.ShowExportProgressAsync = null;
            vm.Export.CloseExportProgressAsync = null;
            vm.Export.ShowUploadProgress = null;

            // Besides the trim, this forces a source-matching remux into mp4 with DiscordOptimized
            // and SizeTarget off, whatever the saved export settings were.
            if (Scenario == "export-trim")
            {
                // Trim the first timeline segment to 10 s..40 s.
                if (vm.Timeline.Segments.Count == 0)
                    throw new InvalidOperationException("No timeline segment is available to trim.");

                var segment = vm.Timeline.Segments[0];
                // These are source-time bounds, so the export covers 30 s of source starting 10 s
                // in.
                segment.SourceIn = TimeSpan.FromSeconds(10);
                segment.SourceOut = TimeSpan.FromSeconds(40);

                vm.Export.Settings.VideoCodec = FFmpegService.RemuxCodec;
                vm.Export.Settings.Container = "mp4";
                vm.Export.Settings.DiscordOptimized = false;
                vm.Export.Settings.SizeTarget = false;
            }
            else if (Scenario == "export-filtered")
            {
                // Swaps only the remux codec for libx264; any other configured codec is kept.
                // Brightness is then set to 0.1; it applies only where the account's plan enables
                // the effects, as the scenario grants nothing.
                if (vm.Export.Settings.VideoCodec == FFmpegService.RemuxCodec)
                    vm.Export.Settings.VideoCodec = "libx264";

                vm.Filters.Preset.Brightness = 0.1;
            }

            // Write the output to a scenario-owned temp folder.
            var scenarioOutputFolder = Path.Combine(AppPaths.TempFolder, "perf", Scenario!, "export");
            // The result is TempFolder\perf\<scenario>\export, for example
            // ...\perf\export-trim\export. CreateDirectory does nothing if the folder already
            // exists.
            Directory.CreateDirectory(scenarioOutputFolder);
            await vm.Export.RunExportForScenarioAsync(scenarioOutputFolder);
        }

        /// <summary>
        /// Runs only the remux stage of upload preparation, without any network calls.
        /// </summary>
        private static async Task RunUploadRemuxAsync(MainViewModel vm)
        {
            var sourcePath = ResolveMediaPath();
            var scenarioOutputFolder = Path.Combine(AppPaths.TempFolder, "perf", "upload-prep");
            Directory.CreateDirectory(scenarioOutputFolder);
            var destination = Path.Combine(scenarioOutputFolder, "upload-remux.mp4");

            await vm.UploadService.RemuxForUploadOnlyAsync(sourcePath, destination, default);
        }

        private static async Task WaitAsync(string marker, TimeSpan timeout)
        {
            // False means either the timeout elapsed or tracing is disabled. Both surface as a
            // TimeoutException, such as "Timed out after 300 s waiting for marker
            // 'waveform_done'."
            if (!await PerfTrace.WaitForAsync(marker, timeout))
                throw new TimeoutException($"Timed out after {timeout.TotalSeconds:F0} s waiting for marker '{marker}'.");
        }

        /// <summary>
        /// Returns QUATEFEN_PERF_MEDIA when it names an existing file; otherwise throws.
        /// </summary>
        private static string ResolveMediaPath()
        {
            // File existence is checked on every call, not once at startup.
            if (!string.IsNullOrWhiteSpace(MediaOverride) && File.Exists(MediaOverride))
                return MediaOverride;
            throw new InvalidOperationException($"{MediaVariable} is not set to an existing file for scenario '{Scenario}'.");
        }

        private static string? Normalize(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return value.Trim().Trim('"').ToLowerInvariant();
        }
    }
}
