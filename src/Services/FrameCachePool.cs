/*
 * Keeps one FrameCacheService per source path, matched case-insensitively, and splits a RAM budget
 * among them in proportion to each cache's demand. Whenever caches are added, removed or
 * reconfigured, or the percentage changes, RebalanceLocked runs under _gate and pushes the new
 * shares to each cache through UpdateBudgetBytes. Warm-up and rolling settings are stored here so
 * that caches created later start with the same values. Each child's CacheChanged is forwarded as
 * the pool's own event until that cache is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MeltaVik.Services;

public sealed class FrameCachePool
{
    private readonly FFmpegService _ffmpeg;
    private readonly object _gate = new();
    private readonly Dictionary<string, FrameCacheService> _caches = new(StringComparer.OrdinalIgnoreCase);
    private int _budgetPercent = 50;
    private string? _warmupMode;
    private bool _useRollingCache;

    public FrameCachePool(FFmpegService ffmpeg)
    {
        _ffmpeg = ffmpeg;
    }

    public event EventHandler? CacheChanged;

    public FrameCacheService Get(string filePath)
    {
        // A null path becomes the empty key, so all such calls share one cache; TryGet never
        // returns that cache because it rejects empty paths.
        filePath = filePath ?? string.Empty;
        lock (_gate)
        {
            if (!_caches.TryGetValue(filePath, out var cache))
            {
                cache = new FrameCacheService(_ffmpeg);
                cache.CacheChanged += OnChildCacheChanged;
                cache.ConfigureWarmupMode(_warmupMode);
                cache.ConfigureRollingCache(_useRollingCache);
                _caches[filePath] = cache;
                // Rebalancing here gives the new cache a share at once, alongside the existing
                // ones.
                RebalanceLocked();
            }

            return cache;
        }
    }

    public FrameCacheService ConfigureMedia(string filePath, TimeSpan duration, double frameRate, int width, int height, bool padToFit = false)
    {
        var cache = Get(filePath);
        cache.ConfigureMedia(filePath, duration, frameRate, width, height, padToFit);
        // Media is configured outside _gate, then the pool rebalances again so the cache's desired
        // bytes, as they stand after configuration, are weighed.
        lock (_gate)
        {
            RebalanceLocked();
        }

        return cache;
    }

    public FrameCacheService? TryGet(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return null;
        }

        lock (_gate)
        {
            return _caches.TryGetValue(filePath, out var cache) ? cache : null;
        }
    }

    public long MaxCacheBytes
    {
        get
        {
            int count;
            lock (_gate)
            {
                count = _caches.Count;
            }

            // This is an even split of the total, not the proportional shares from
            // AllocateBudgets; with no caches it returns the whole total.
            return GetTotalBudgetBytes() / Math.Max(1, count);
        }
    }

    public long TotalBudgetBytes => GetTotalBudgetBytes();

    public bool UsesRollingCache
    {
        get
        {
            lock (_gate)
            {
                return _useRollingCache;
            }
        }
    }

    /// <summary>
    /// Goes through Get, so an unknown path creates and registers a cache and triggers a rebalance.
    /// </summary>
    public long GetSourceBudgetBytes(string filePath) => Get(filePath).MaxCacheBytes;

    public void UpdateBudget(int percent)
    {
        lock (_gate)
        {
            _budgetPercent = percent;
            RebalanceLocked();
        }
    }

    public void ConfigureWarmupMode(string mode)
    {
        lock (_gate)
        {
            _warmupMode = mode;
            foreach (var cache in _caches.Values)
            {
                cache.ConfigureWarmupMode(mode);
            }
        }
    }

    public void ConfigureRollingCache(bool enabled)
    {
        lock (_gate)
        {
            _useRollingCache = enabled;
            foreach (var cache in _caches.Values)
            {
                cache.ConfigureRollingCache(enabled);
            }
        }
    }

    public IReadOnlyList<(TimeSpan Start, TimeSpan End)> GetCachedRanges(string filePath, TimeSpan start, TimeSpan end)
    {
        return TryGet(filePath)?.GetCachedRanges(start, end) ?? Array.Empty<(TimeSpan Start, TimeSpan End)>();
    }

    public void StopAllScrubStreams()
    {
        lock (_gate)
        {
            foreach (var cache in _caches.Values)
            {
                cache.StopScrubStream();
            }
        }
    }

    public void Clear()
    {
        List<FrameCacheService> caches;
        lock (_gate)
        {
            // Caches are unhooked and removed under the lock, but their Clear runs after the lock
            // is released so other pool calls are not blocked; one pool event is raised at the
            // end.
            caches = _caches.Values.ToList();
            foreach (var cache in caches)
            {
                cache.CacheChanged -= OnChildCacheChanged;
            }
            _caches.Clear();
        }

        foreach (var cache in caches)
        {
            cache.Clear();
        }

        CacheChanged?.Invoke(this, EventArgs.Empty);
    }

    public Task ClearAsync() => Task.Run(Clear);

    public void Retain(IEnumerable<string> filePaths)
    {
        var keep = new HashSet<string>(filePaths, StringComparer.OrdinalIgnoreCase);
        List<FrameCacheService>? dropped = null;
        lock (_gate)
        {
            foreach (var item in _caches.Where(kv => !keep.Contains(kv.Key)).ToList())
            {
                item.Value.CacheChanged -= OnChildCacheChanged;
                (dropped ??= new()).Add(item.Value);
                _caches.Remove(item.Key);
            }
            if (dropped != null)
            {
                // Survivors are rebalanced so they take over the budget freed by the dropped
                // caches.
                RebalanceLocked();
            }
        }

        if (dropped == null)
        {
            return;
        }
        // Dropped caches are cleared on the thread pool without awaiting, so CacheChanged fires
        // before their clearing finishes.
        _ = Task.Run(() =>
        {
            foreach (var cache in dropped)
            {
                cache.Clear();
            }
        });
        CacheChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RebalanceLocked()
    {
        if (_caches.Count == 0)
        {
            return;
        }

        var total = GetTotalBudgetBytes();
        var caches = _caches.Values.ToArray();
        // Non-positive desired bytes count as demand 1, the smallest weight.
        var demands = caches.Select(cache => cache.DesiredWholeClipBudgetBytes > 0
            ? cache.DesiredWholeClipBudgetBytes
            : 1L).ToArray();
        var budgets = AllocateBudgets(total, demands);
        for (var i = 0; i < caches.Length; i++)
        {
            caches[i].UpdateBudgetBytes(budgets[i]);
        }
    }

    private void OnChildCacheChanged(object? sender, EventArgs e)
    {
        CacheChanged?.Invoke(this, e);
    }

    private long GetTotalBudgetBytes()
    {
        // Example: with TotalSystemRam at 16 GiB and a percent of 50, the total is 8 GiB; a
        // percent of 5 is read as 10.
        var clamped = Math.Clamp(_budgetPercent, 10, 90);
        return FrameCacheService.TotalSystemRam * clamped / 100;
    }

    internal static long[] AllocateBudgets(long totalBudgetBytes, IReadOnlyList<long> demands)
    {
        if (demands.Count == 0) return Array.Empty<long>();
        // Raising the total to at least the cache count lets every budget be at least 1 byte.
        totalBudgetBytes = Math.Max(demands.Count, totalBudgetBytes);
        var combinedDemand = SaturatingSum(demands);
        var budgets = new long[demands.Count];
        // When demand fits, each cache gets its demand and the spare is split by demand share,
        // with the last cache taking the remainder. Example: total 100, demands 30 and 20 start at
        // 30 and 20; the spare 50 adds 30 and then 20, ending at 60 and 40.
        if (combinedDemand <= totalBudgetBytes)
        {
            var remaining = totalBudgetBytes;
            for (var i = 0; i < demands.Count; i++)
            {
                budgets[i] = Math.Max(1, demands[i]);
                remaining -= budgets[i];
            }
            var extra = remaining;
            for (var i = 0; i < budgets.Length && remaining > 0; i++)
            {
                var share = i == budgets.Length - 1 ? remaining : (long)Math.Floor(extra * (double)Math.Max(1, demands[i]) / Math.Max(1, combinedDemand));
                budgets[i] += share;
                remaining -= share;
            }
            return budgets;
        }

        // When demand exceeds the total, each cache gets floor(total × demand / combined) and the
        // last takes what is left. Example: total 100, demands 300 and 100 give 75 and 25.
        var assigned = 0L;
        for (var i = 0; i < demands.Count; i++)
        {
            var value = i == demands.Count - 1
                ? totalBudgetBytes - assigned
                : (long)Math.Floor(totalBudgetBytes * (double)Math.Max(1, demands[i]) / Math.Max(1, combinedDemand));
            budgets[i] = Math.Max(1, value);
            assigned += budgets[i];
        }
        // Raising shares to 1 can overshoot the total, so the excess is taken back from the end,
        // never below 1. Example: total 3, demands 1000, 1, 1 give 2, 1, 1 (assigned 4); the last
        // two cannot shrink, so the first drops to 1.
        for (var i = budgets.Length - 1; assigned > totalBudgetBytes && i >= 0; i--)
        {
            var excess = Math.Min(budgets[i] - 1, assigned - totalBudgetBytes);
            budgets[i] -= excess;
            assigned -= excess;
        }
        return budgets;
    }

    /// <summary>
    /// Sums the values with each raised to at least 1, as AllocateBudgets does per demand, and
    /// returns long.MaxValue instead of overflowing.
    /// </summary>
    private static long SaturatingSum(IEnumerable<long> values)
    {
        var sum = 0L;
        foreach (var value in values)
        {
            var clamped = Math.Max(1, value);
            if (sum > long.MaxValue - clamped) return long.MaxValue;
            sum += clamped;
        }
        return sum;
    }
}
