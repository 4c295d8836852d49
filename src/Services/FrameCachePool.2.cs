using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace MeltaVik.Services;
/// <summary>
/// Owns one FrameCacheService per imported file path and splits the total
/// RAM budget evenly across them.
/// </summary>
public sealed class FrameCachePool
{
    private readonly FFmpegService _ffmpeg;
    /// <summary>
    /// Keys ignore case, so paths differing only in case share one cache. Retain uses the same
    /// comparer.
    /// </summary>
    private readonly Dictionary<string, FrameCacheService> _caches
        = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private int _budgetPercent = 50;
    private string _warmupMode;
    public FrameCachePool(FFmpegService ffmpeg)
    {
        _ffmpeg = ffmpeg;
    }
    /// <summary>
    /// Returns the cache for the given file path, creating it on demand.
    /// </summary>
    public FrameCacheService Get(string filePath)
    {
        // A null path is stored under the empty key. TryGet returns null for empty paths, so that
        // cache is reachable only through Get.
        filePath ??= string.Empty;
        lock (_gate)
        {
            if (!_caches.TryGetValue(filePath, out var cache))
            {
                cache = new FrameCacheService(_ffmpeg);
                cache.CacheChanged += OnChildCacheChanged;
                // New caches start with the last warmup mode set, so late arrivals match existing
                // ones.
                cache.ConfigureWarmupMode(_warmupMode);
                _caches[filePath] = cache;
                // Re‑allocate RAM budget across all caches when a new one appears
                RebalanceLocked();
            }
            return cache;
        }
    }
    /// <summary>Returns the cache for the file path, or null if none exists yet.</summary>
    public FrameCacheService? TryGet(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return null;
        lock (_gate)
        {
            return _caches.TryGetValue(filePath, out var c) ? c : null;
        }
    }
    public long MaxCacheBytes
    {
        get
        {
            int count;
            lock (_gate) count = _caches.Count;
            // Each share has a floor of 10 percent, matching RebalanceLocked. For example, 50
            // percent over 8 caches gives 6, raised to 10, so the summed shares can pass the
            // budget.
            int share = Math.Max(10, _budgetPercent / Math.Max(1, count));
            // Multiplying before dividing keeps the whole-number percent from being truncated
            // early.
            return FrameCacheService.TotalSystemRam * share / 100L;
        }
    }
    /// <summary>Updates the total RAM budget percent. All caches re‑allocate proportionally.</summary>
    public void UpdateBudget(int percent)
    {
        lock (_gate)
        {
            _budgetPercent = percent;
            RebalanceLocked();
        }
    }
    /// <summary>Applies warmup mode independently to every child cache.</summary>
    public void ConfigureWarmupMode(string mode)
    {
        lock (_gate)
        {
            _warmupMode = mode;
            foreach (var cache in _caches.Values) cache.ConfigureWarmupMode(mode);
        }
    }
    public IReadOnlyList<(TimeSpan Start, TimeSpan End)> GetCachedRanges(string filePath, TimeSpan start, TimeSpan end)
        => TryGet(filePath)?.GetCachedRanges(start, end) ?? Array.Empty<(TimeSpan, TimeSpan)>();
    /// <summary>Force‑stops every cache’s scrub decode loop without clearing frames.</summary>
    public void StopAllScrubStreams()
    {
        lock (_gate)
        {
            foreach (var cache in _caches.Values)
                cache.StopScrubStream();
        }
    }
    public void Clear()
    {
        List<FrameCacheService> removed;
        lock (_gate)
        {
            removed = _caches.Values.ToList();
            // Unsubscribing first means the pool does not forward events from caches it is
            // dropping.
            foreach (var c in removed) c.CacheChanged -= OnChildCacheChanged;
            _caches.Clear();
        }
        // Children are cleared outside the lock so their work does not run while holding _gate.
        foreach (var c in removed) c.Clear();
        // A single pool-level notification follows the whole clear.
        CacheChanged?.Invoke(this, EventArgs.Empty);
    }
    public Task ClearAsync() => Task.Run(Clear);
    /// <summary>Removes caches for file paths that are not in the given set.</summary>
    public void Retain(IEnumerable<string> filePaths)
    {
        var keep = new HashSet<string>(filePaths, StringComparer.OrdinalIgnoreCase);
        List<FrameCacheService>? removed = null;
        lock (_gate)
        {
            // ToList takes a snapshot, because removing entries while enumerating the dictionary
            // would throw.
            foreach (var kv in _caches.Where(kv => !keep.Contains(kv.Key)).ToList())
            {
                kv.Value.CacheChanged -= OnChildCacheChanged;
                (removed ??= new List<FrameCacheService>()).Add(kv.Value);
                _caches.Remove(kv.Key);
            }
            // The remaining caches get a larger share once others are gone.
            if (removed != null) RebalanceLocked();
        }
        // If nothing was removed, no event is raised.
        if (removed == null) return;
        foreach (var cache in removed) cache.Clear();
        CacheChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Re‑computes each child cache’s budget percent based on how many caches
    /// currently exist. Must be called while holding _gate.
    /// </summary>
    private void RebalanceLocked()
    {
        int count = Math.Max(1, _caches.Count);
        int perCache = Math.Max(10, _budgetPercent / count);
        foreach (var c in _caches.Values) c.UpdateBudget(perCache);
    }
    private void OnChildCacheChanged(object? sender, EventArgs e) => CacheChanged?.Invoke(this, e);
    /// <summary>Fires when any child cache raises CacheChanged.</summary>
    public event EventHandler? CacheChanged;
}
