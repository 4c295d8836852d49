/*
 * Holds decoded BGRA frames of one media file in RAM, keyed by frame index (time x frame rate),
 * within a byte budget that FrameCachePool assigns. Frames come from FFmpegService.DecodeFramesAsync
 * through one decode stream at a time (a new stream or StopScrubStream stops the running one); when
 * the budget is exceeded the oldest frames go first (in rolling mode those farthest from the latest
 * stream's window, so the window around the scrub position stays). Frame buffers are rented from
 * and returned to ExactFrameBufferPool. The epoch changes on every Clear or reconfiguration, so
 * readers holding an old epoch get nothing; a cache that was warmed up warms up again at its new
 * size. FrameInserted fires per frame; CacheChanged at most every 200 ms while decoding and once
 * when a stream ends or the cache changes otherwise.
 */
namespace MeltaVik.Services;

public sealed class FrameCacheService
{
    private const long ChangedIntervalMs = 200;

    private readonly FFmpegService _ffmpeg;
    private readonly object _gate = new();
    private readonly Dictionary<long, byte[]> _frames = new();
    private readonly Queue<long> _insertOrder = new();
    private string? _path;
    private TimeSpan _duration;
    private double _frameRate;
    private int _width;
    private int _height;
    private bool _padToFit;
    private long _budgetBytes;
    private long _usedBytes;
    private long _epoch;
    private string? _warmupMode;
    private CancellationToken? _warmup;
    private bool _rolling;
    private CancellationTokenSource? _stream;
    private long _streamFirst;
    private long _streamLast;
    private long _lastChangedTick;

    public FrameCacheService(FFmpegService ffmpeg)
    {
        _ffmpeg = ffmpeg;
    }

    public event EventHandler? CacheChanged;
    public event Action? FrameInserted;

    public static long TotalSystemRam => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    public int FrameWidth
    {
        get
        {
            lock (_gate)
            {
                return _width;
            }
        }
    }

    public int FrameHeight
    {
        get
        {
            lock (_gate)
            {
                return _height;
            }
        }
    }

    public long MaxCacheBytes
    {
        get
        {
            lock (_gate)
            {
                return _budgetBytes;
            }
        }
    }

    public long DesiredWholeClipBudgetBytes
    {
        get
        {
            lock (_gate)
            {
                return WholeClipBytesLocked();
            }
        }
    }

    /// <summary>True when the whole clip fits the budget and the cache is not in rolling mode.</summary>
    public bool CanCacheWholeClip
    {
        get
        {
            lock (_gate)
            {
                return !_rolling && _path is not null && WholeClipBytesLocked() is > 0 and var bytes
                    && bytes <= _budgetBytes;
            }
        }
    }

    private long WholeClipBytesLocked() =>
        (long)Math.Ceiling(_duration.TotalSeconds * _frameRate) * _width * _height * 4;

    /// <summary>"Off" turns the warm-up decode of WarmupAsync off; any other value leaves it on.</summary>
    public void ConfigureWarmupMode(string? mode)
    {
        lock (_gate)
        {
            _warmupMode = mode;
        }
    }

    public void ConfigureRollingCache(bool enabled)
    {
        lock (_gate)
        {
            // Rolling eviction keeps no insert order, so leaving it starts one from the frames held.
            if (_rolling && !enabled)
            {
                _insertOrder.Clear();
                foreach (var index in _frames.Keys.Order())
                    _insertOrder.Enqueue(index);
            }
            _rolling = enabled;
        }
    }

    public void ConfigureMedia(string path, TimeSpan duration, double frameRate, int width, int height,
        bool padToFit)
    {
        lock (_gate)
        {
            if (_path == path && _duration == duration && _frameRate == frameRate &&
                _width == width && _height == height && _padToFit == padToFit)
                return;
        }
        StopScrubStream();
        CancellationToken? warmup;
        lock (_gate)
        {
            (_path, _duration, _frameRate, _width, _height, _padToFit) =
                (path, duration, frameRate, width, height, padToFit);
            DropFramesLocked();
            warmup = _warmup;
        }
        CacheChanged?.Invoke(this, EventArgs.Empty);
        // The preview resized the cache after its warm-up: the dropped frames are decoded again.
        if (warmup is { IsCancellationRequested: false } token)
            _ = WarmupAsync(token);
    }

    public void UpdateBudgetBytes(long bytes)
    {
        bool evicted;
        lock (_gate)
        {
            _budgetBytes = bytes;
            evicted = EvictLocked();
        }
        if (evicted)
            CacheChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Decodes the whole clip into the cache unless the warm-up mode is "Off".</summary>
    public Task WarmupAsync(CancellationToken ct)
    {
        TimeSpan duration;
        lock (_gate)
        {
            if (string.Equals(_warmupMode, "Off", StringComparison.OrdinalIgnoreCase))
                return Task.CompletedTask;
            _warmup = ct;
            duration = _duration;
        }
        return DecodeAsync(TimeSpan.Zero, duration, ct);
    }

    /// <summary>
    /// Decodes start..end into the cache, replacing any running decode stream. Ends quietly when
    /// StopScrubStream, Clear or a newer stream stops it; cancelling ct throws as usual.
    /// </summary>
    public async Task DecodeAsync(TimeSpan start, TimeSpan end, CancellationToken ct)
    {
        CancellationTokenSource stream;
        string path;
        double frameRate;
        int width, height;
        bool padToFit;
        long epoch, next;
        lock (_gate)
        {
            if (_path is null || _width <= 0 || _height <= 0 || _frameRate <= 0)
                return;
            _stream?.Cancel();
            stream = _stream = CancellationTokenSource.CreateLinkedTokenSource(ct);
            (path, frameRate, width, height, padToFit, epoch) =
                (_path, _frameRate, _width, _height, _padToFit, _epoch);
            next = _streamFirst = (long)Math.Floor(start.TotalSeconds * frameRate);
            _streamLast = (long)Math.Ceiling(end.TotalSeconds * frameRate);
        }
        try
        {
            await _ffmpeg.DecodeFramesAsync(path, TimeSpan.FromSeconds(next / frameRate), end, frameRate, width, height,
                padToFit, frame => Insert(next++, frame, epoch), stream.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }
        finally
        {
            lock (_gate)
            {
                if (_stream == stream)
                    _stream = null;
            }
            stream.Dispose();
            CacheChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The scrub stream: unless the frame at position is cached, the warm-up decodes the whole clip
    /// or the running stream's window holds position, decodes a budget's worth of frames centred on
    /// it.
    /// </summary>
    public Task DecodeAroundAsync(TimeSpan position, CancellationToken ct)
    {
        TimeSpan start, end;
        lock (_gate)
        {
            if (_path is null || _width <= 0 || _height <= 0 || _frameRate <= 0)
                return Task.CompletedTask;
            long index = (long)Math.Floor(position.TotalSeconds * _frameRate);
            if (_frames.ContainsKey(index)
                || (CanCacheWholeClip && !string.Equals(_warmupMode, "Off", StringComparison.OrdinalIgnoreCase))
                || (_stream is { IsCancellationRequested: false } && index >= _streamFirst && index < _streamLast))
                return Task.CompletedTask;
            long half = _budgetBytes / (_width * _height * 4L) / 2;
            start = TimeSpan.FromSeconds(Math.Max(0, index - half) / _frameRate);
            end = TimeSpan.FromSeconds((index + half + 1) / _frameRate);
        }
        return DecodeAsync(start, end, ct);
    }

    private void Insert(long index, byte[] frame, long epoch)
    {
        bool raiseChanged;
        lock (_gate)
        {
            if (epoch != _epoch || frame.Length != _width * _height * 4 || _frames.ContainsKey(index))
            {
                ExactFrameBufferPool.Return(frame);
                return;
            }
            _frames[index] = frame;
            if (!_rolling)
                _insertOrder.Enqueue(index);
            _usedBytes += frame.Length;
            EvictLocked();
            long now = Environment.TickCount64;
            raiseChanged = now - _lastChangedTick >= ChangedIntervalMs;
            if (raiseChanged)
                _lastChangedTick = now;
        }
        FrameInserted?.Invoke();
        if (raiseChanged)
            CacheChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Cached spans within start..end, merged over consecutive frames, in order.</summary>
    public IReadOnlyList<(TimeSpan Start, TimeSpan End)> GetCachedRanges(TimeSpan start, TimeSpan end)
    {
        long[] indices;
        double frameRate;
        lock (_gate)
        {
            if (_frameRate <= 0 || _frames.Count == 0)
                return Array.Empty<(TimeSpan, TimeSpan)>();
            frameRate = _frameRate;
            long first = (long)Math.Floor(start.TotalSeconds * frameRate),
                last = (long)Math.Ceiling(end.TotalSeconds * frameRate);
            indices = _frames.Keys.Where(i => i >= first && i < last).Order().ToArray();
        }
        var ranges = new List<(TimeSpan Start, TimeSpan End)>();
        for (int i = 0; i < indices.Length;)
        {
            int j = i;
            while (j + 1 < indices.Length && indices[j + 1] == indices[j] + 1)
                j++;
            var from = TimeSpan.FromSeconds(indices[i] / frameRate);
            var to = TimeSpan.FromSeconds((indices[j] + 1) / frameRate);
            ranges.Add((from < start ? start : from, to > end ? end : to));
            i = j + 1;
        }
        return ranges;
    }

    public long CaptureCacheEpoch()
    {
        lock (_gate)
        {
            return _epoch;
        }
    }

    /// <summary>A copy of the frame at index, or null when it is not cached or the epoch moved on.</summary>
    public byte[]? CopyThumbnailFrame(long index, long epoch)
    {
        lock (_gate)
        {
            return epoch == _epoch && _frames.TryGetValue(index, out var frame) ? (byte[])frame.Clone() : null;
        }
    }

    /// <summary>
    /// Copies the cached frame showing position into buffer (reallocated when its size differs)
    /// and returns it, or returns null when that frame is not cached.
    /// </summary>
    public byte[]? CopyFrame(TimeSpan position, ref byte[]? buffer)
    {
        lock (_gate)
        {
            if (!_frames.TryGetValue((long)Math.Floor(position.TotalSeconds * _frameRate), out var frame))
                return null;
            if (buffer?.Length != frame.Length)
                buffer = new byte[frame.Length];
            Buffer.BlockCopy(frame, 0, buffer, 0, frame.Length);
            return buffer;
        }
    }

    public void StopScrubStream()
    {
        lock (_gate)
        {
            _stream?.Cancel();
        }
    }

    public void Clear()
    {
        StopScrubStream();
        lock (_gate)
        {
            DropFramesLocked();
        }
        CacheChanged?.Invoke(this, EventArgs.Empty);
    }

    private void DropFramesLocked()
    {
        foreach (var frame in _frames.Values)
            ExactFrameBufferPool.Return(frame);
        _frames.Clear();
        _insertOrder.Clear();
        _usedBytes = 0;
        _epoch++;
    }

    private bool EvictLocked()
    {
        bool evicted = false;
        long centre = (_streamFirst + _streamLast) / 2;
        bool Next(out long index)
        {
            if (!_rolling)
                return _insertOrder.TryDequeue(out index);
            index = _frames.Count > 0 ? _frames.Keys.MaxBy(i => Math.Abs(i - centre)) : 0;
            return _frames.Count > 0;
        }
        while (_usedBytes > _budgetBytes && Next(out var index))
        {
            if (!_frames.Remove(index, out var frame))
                continue;
            _usedBytes -= frame.Length;
            ExactFrameBufferPool.Return(frame);
            evicted = true;
        }
        return evicted;
    }
}
