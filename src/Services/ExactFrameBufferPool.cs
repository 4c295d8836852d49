/*
 * Rent serves a buffer of exactly the requested length from that length's queue when one is
 * waiting, and otherwise allocates a fresh uninitialized array outside the lock. Return queues a
 * buffer unless that would push the retained total past the cap, and Trim discards queued buffers.
 * _retainedBytes tracks the total length of queued buffers and changes only under Gate, together
 * with Retained.
 */
using System;
using System.Collections.Generic;

namespace MeltaVik.Services;

/// <summary>
/// Global reusable byte-buffer pool shared by every frame cache, keyed by
/// buffer length. Buffers handed back are reused by any later rent of the
/// same size instead of being freed; the retained total is hard-capped and
/// can be trimmed further on request.
/// </summary>
internal static class ExactFrameBufferPool
{
    // Hard ceiling on buffers kept for reuse across all caches at once.
    // It's only a reuse cache, not cache data.
    private const long RetainedBudgetBytes = 64L * 1024 * 1024;

    private static readonly object Gate = new();
    private static readonly Dictionary<int, Queue<byte[]>> Retained = new();
    private static long _retainedBytes;

    public static long DefaultRetainedBytes => RetainedBudgetBytes;

    public static byte[] Rent(int length)
    {
        if (length <= 0)
        {
            return System.Array.Empty<byte>();
        }

        lock (Gate)
        {
            if (Retained.TryGetValue(length, out var queue) && queue.Count > 0)
            {
                _retainedBytes -= length;
                return queue.Dequeue();
            }
        }

        // Fresh arrays are not zeroed and reused ones keep their old bytes, so callers must
        // overwrite every byte they read.
        return GC.AllocateUninitializedArray<byte>(length);
    }

    public static void Return(byte[] buffer)
    {
        if (buffer == null || buffer.Length == 0)
        {
            return;
        }

        lock (Gate)
        {
            // Example: with 60 MiB retained, an 8 MiB buffer is dropped (68 > 64), while a 4 MiB
            // one is kept and reaches exactly the cap.
            if (_retainedBytes + buffer.Length > RetainedBudgetBytes)
            {
                return; // Drop — GC reclaims it. Reuse cache is already full.
            }
            if (!Retained.TryGetValue(buffer.Length, out var queue))
            {
                queue = new Queue<byte[]>();
                Retained[buffer.Length] = queue;
            }

            queue.Enqueue(buffer);
            _retainedBytes += buffer.Length;
        }
    }

    /// <summary>
    /// Drop retained buffers (not live cache data) until at most
    /// <paramref name="maxRetainedBytes"/> remain.
    /// </summary>
    public static void Trim(long maxRetainedBytes)
    {
        maxRetainedBytes = Math.Max(0, maxRetainedBytes);
        lock (Gate)
        {
            // Each pass removes one buffer from the first non-empty queue in dictionary order; a
            // negative limit is treated as 0, so Trim(0) empties every queue while leaving the
            // empty queues in place.
            while (_retainedBytes > maxRetainedBytes)
            {
                var dropped = false;
                foreach (var kv in Retained)
                {
                    if (kv.Value.Count == 0)
                    {
                        continue;
                    }
                    kv.Value.Dequeue();
                    _retainedBytes -= kv.Key;
                    dropped = true;
                    break;
                }
                if (!dropped)
                {
                    return;
                }
            }
        }
    }
}
