/*
 * Records named timing markers as one JSON object per line and lets callers await a marker by
 * name. Mark serializes a PerfLine, hands it to Enqueue and then completes any waiter for that
 * name. A single background thread, started on the first Enqueue, drains the Pending list under
 * the Gate lock and appends each line to the file. SeenMarkers remembers every marker recorded, so
 * WaitForAsync returns at once for past markers, while Waiters holds one completion source per
 * name still awaited. Initialize should run first, on the UI thread, because it starts the clock,
 * sets the process-start offset and fixes which thread is labelled ui.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeltaVik.Services
{
    /// <summary>
    /// Opt-in NDJSON startup/workflow trace. Inert unless QUATEFEN_PERF_OUT is set. All writes go
    /// through one append-only queue drained on its own background thread.
    /// </summary>
    public static class PerfTrace
    {
        private const string OutputVariable = "QUATEFEN_PERF_OUT";

        /// <summary>
        /// Resolved to a full path once. A blank or unresolvable value leaves it null, which makes
        /// every public method a no-op.
        /// </summary>
        private static readonly string? OutputPath = NormalizePath(Environment.GetEnvironmentVariable(OutputVariable));

        private static System.Threading.Thread? _writerThread;
        private static System.IO.StreamWriter? _writer;
        /// <summary>
        /// Guards Pending, _closed and _writerThread. It is also the Monitor object used to wake
        /// the writer thread.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Once true, Enqueue drops new lines, and the writer exits after draining what remains.
        /// </summary>
        private static bool _closed;

        /// <summary>
        /// Started only by Initialize, so marks made before Initialize read zero elapsed time.
        /// </summary>
        private static readonly Stopwatch ProcessClock = new();

        // Time between process start and Initialize, added to ProcessClock readings.
        private static double _processOffsetMs;

        /// <summary>
        /// Compared with the calling thread in Mark to label lines ui or bg. It stays 0 until
        /// Initialize runs.
        /// </summary>
        private static int _uiThreadId;

        private static int _started;

        /// <summary>
        /// Used as a set; the byte value is ignored. Ordinal comparison makes marker names
        /// case-sensitive.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> SeenMarkers = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds at most one completion source per name. Concurrent waiters on the same name share
        /// it through GetOrAdd.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<bool>> Waiters = new(StringComparer.Ordinal);

        /// <summary>
        /// Never ignoring properties means a null data field is still written as "data":null.
        /// </summary>
        private static JsonSerializerOptions JsonOptions { get; } = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };

        public static bool Enabled => OutputPath != null;

        /// <summary>Call as early as possible at startup; later calls are ignored.</summary>
        public static void Initialize()
        {
            // Sets _uiThreadId even when tracing is disabled, but starts the clock only when it is
            // enabled.
            if (Interlocked.Exchange(ref _started, 1) != 0) return;
            _uiThreadId = Environment.CurrentManagedThreadId;
            if (!Enabled) return;

            ProcessClock.Start();

            // The offset makes tProcessMs count from process start. If Initialize runs 350 ms
            // after start and the stopwatch reads 1200 ms, a marker gets 1550 ms. If the start
            // time cannot be read, the offset stays 0 and times count from Initialize.
            try { _processOffsetMs = (DateTime.UtcNow - Process.GetCurrentProcess().StartTime.ToUniversalTime()).TotalMilliseconds; }
            catch { _processOffsetMs = 0; }

            // Writes out any queued lines when the process exits normally.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => FlushAndClose();
        }

        public static void Mark(string name, object? data = null)
        {
            if (!Enabled) return;
            var tProc = _processOffsetMs + ProcessClock.Elapsed.TotalMilliseconds;
            var thread = Environment.CurrentManagedThreadId == _uiThreadId ? "ui" : "bg";
            var line = new PerfLine(name, Math.Round(tProc, 2), Math.Round(StartupProfiler.ElapsedMilliseconds, 2), thread, data);
            string json;
            // A data object that cannot be serialized drops the whole marker. It is neither
            // written nor recorded as seen, so anyone waiting for it keeps waiting.
            try { json = JsonSerializer.Serialize(line, JsonOptions); }
            catch { return; }
            Enqueue(json);
            // Marked as seen once queued, not once written, so a waiter may resume before the line
            // reaches the file.
            SeenMarkers.TryAdd(name, 0);
            // TryRemove hands the source to exactly one Mark call, so a repeat mark with the same
            // name finds no waiter. TrySetResult tolerates a source that WaitForAsync has already
            // completed.
            if (Waiters.TryRemove(name, out var tcs)) tcs.TrySetResult(true);
        }

        public static void MarkError(string message) => Mark("error", new { message });

        public static bool HasMarker(string name) => Enabled && SeenMarkers.ContainsKey(name);

        public static async Task<bool> WaitForAsync(string name, TimeSpan timeout)
        {
            if (!Enabled) return false;
            if (SeenMarkers.ContainsKey(name)) return true;

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // GetOrAdd returns the existing source if another caller is already waiting on this
            // name, so both get the same result.
            var registered = Waiters.GetOrAdd(name, tcs);
            // Check again after registering, so a marker recorded in between is not missed.
            if (SeenMarkers.ContainsKey(name))
            {
                registered.TrySetResult(true);
                Waiters.TryRemove(name, out _);
            }
            // The delay is not cancelled when the marker wins; it simply runs out later.
            // ConfigureAwait(true) resumes on the caller's captured context.
            var completed = await Task.WhenAny(registered.Task, Task.Delay(timeout)).ConfigureAwait(true);
            // On timeout the source stays in Waiters, so a later WaitForAsync for the same name
            // reuses it and a later Mark completes it.
            return completed == registered.Task && registered.Task.Result;
        }

        /// <summary>Flushes any queued lines and closes the file. Idempotent; also runs on ProcessExit.</summary>
        public static void FlushAndClose()
        {
            if (!Enabled) return;
            Thread? thread;
            lock (Gate)
            {
                if (_closed) return;
                _closed = true;
                // Wakes the writer so it drains the rest of Pending and exits.
                System.Threading.Monitor.PulseAll(Gate);
                thread = _writerThread;
            }
            // Join runs outside the lock because the writer needs Gate to make progress. It waits
            // at most 3 s, and lines still pending after that may not be written before the
            // process ends.
            try { thread?.Join(3000); } catch { }
        }

        /// <summary>
        /// FIFO queue of serialized lines, touched only while Gate is held.
        /// </summary>
        private static readonly System.Collections.Generic.List<string> Pending = new();

        private static void Enqueue(string line)
        {
            lock (Gate)
            {
                if (_closed) return;
                Pending.Add(line);
                // The writer thread is created on the first line, so a run with no markers never
                // opens the file.
                if (_writerThread == null)
                {
                    // A background thread, so it does not keep the process alive by itself.
                    _writerThread = new System.Threading.Thread(WriterLoop) { IsBackground = true, Name = "QuatefenPerfTrace" };
                    _writerThread.Start();
                }
                // Wakes the writer if it is waiting on an empty queue.
                System.Threading.Monitor.Pulse(Gate);
            }
        }

        /// <summary>
        /// Drains queued lines in FIFO order. Flushes after every line, so a mid-scenario
        /// crash still leaves a readable trace.
        /// </summary>
        private static void WriterLoop()
        {
            while (true)
            {
                string? line = null;
                lock (Gate)
                {
                    // Sleeps until a line arrives or the trace is closed, and checks again after
                    // every wake.
                    while (Pending.Count == 0 && !_closed)
                        System.Threading.Monitor.Wait(Gate);
                    // Pending lines are still drained after close. The loop ends only when the
                    // trace is closed and the queue is empty.
                    if (Pending.Count > 0)
                    {
                        line = Pending[0];
                        Pending.RemoveAt(0);
                    }
                    else
                    {
                        break;
                    }
                }
                if (line == null) continue;
                try
                {
                    // The file is opened on the first write. If opening fails, _writer stays null
                    // and the next line tries again, while a failed write loses only that line.
                    _writer ??= OpenWriter();
                    _writer.WriteLine(line);
                    _writer.Flush();
                }
                catch
                {
                    // Diagnostics must never break the app.
                }
            }
            // Runs on the writer thread after the loop ends, so the file is closed only after
            // every queued line has been handled.
            try { _writer?.Flush(); _writer?.Dispose(); } catch { }
        }

        private static System.IO.StreamWriter OpenWriter()
        {
            string path = OutputPath!;
            var directory = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
            // Append keeps lines from earlier runs in the same file. ReadWrite sharing lets other
            // processes read or write the trace while it is open.
            var stream = new System.IO.FileStream(path, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
            // No byte-order mark is written, so appending a new run never inserts one in the
            // middle of the file.
            return new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        private static string? NormalizePath(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Strips whitespace and surrounding quotes, then resolves against the current
            // directory. A path that GetFullPath rejects yields null, which disables tracing.
            try { return System.IO.Path.GetFullPath(value.Trim().Trim('"')); }
            catch { return null; }
        }

        /// <summary>
        /// The JSON names are fixed by the attributes, giving lines such as
        /// {"name":"shell_idle","tProcessMs":812.5,"tAppMs":640.12,"thread":"ui","data":null}.
        /// </summary>
        private sealed record PerfLine(
            [property: JsonPropertyName("name")] string Name,
            [property: JsonPropertyName("tProcessMs")] double TProcessMs,
            [property: JsonPropertyName("tAppMs")] double TAppMs,
            [property: JsonPropertyName("thread")] string Thread,
            [property: JsonPropertyName("data")] object? Data);
    }
}
