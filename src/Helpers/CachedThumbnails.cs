/*
 * Turns BGRA frames held by the frame cache into small BMP thumbnails for filmstrip positions.
 * GenerateAsync checks the cache for each wanted frame index, scales ready frames on the thread
 * pool with ResizeBmp, and passes each bitmap to publish once per mapped position. It wakes on
 * FrameInserted or every 100 ms, and stops when every target is published, whole-clip caching
 * ends, or the cache epoch changes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeltaVik.Services;

namespace MeltaVik.Helpers;

public static class CachedThumbnails
{
    /// <summary>Encodes a small, aspect-preserving 24-bit BMP from BGRA bytes
    /// with area averaging. Crop mode keeps a centred window no wider than 5:4;
    /// the result is 400 pixels wide when cropping and 640 otherwise, with an
    /// even height.</summary>
    public static byte[] ResizeBmp(byte[] bgra, int width, int height, bool crop)
    {
        if (width <= 0 || height <= 0 || bgra.Length < checked(width * height * 4))
            throw new ArgumentException("Invalid BGRA frame geometry.");
        // For a 1920x1080 frame, 1080*5/4 is 1350, so srcW is 1350 and srcX is 285.
        int srcW = crop ? Math.Min(width, height * 5 / 4) : width;
        int srcX = (width - srcW) / 2;
        int dstW = crop ? 400 : 640;
        // The height keeps the source ratio, rounded to an even number: 1350x1080 scaled to width
        // 400 gives 320.
        int dstH = Math.Max(2, (int)Math.Round(height * (double)dstW / srcW / 2) * 2);
        // Addition binds tighter than &, so rows are padded to a multiple of 4 bytes; 400 pixels
        // need 1200 bytes.
        int rowSize = dstW * 3 + 3 & ~3;
        byte[] bmp = new byte[checked(54 + rowSize * dstH)];
        using (var header = new System.IO.BinaryWriter(new System.IO.MemoryStream(bmp)))
        { header.Write((ushort)0x4D42); header.Write(bmp.Length); header.Write(0); header.Write(54);
          header.Write(40); header.Write(dstW); header.Write(dstH); header.Write((ushort)1); header.Write((ushort)24);
          header.Write(0); header.Write(rowSize * dstH); header.Write(0); header.Write(0); header.Write(0); header.Write(0); }
        double scaleX = (double)srcW / dstW, scaleY = (double)height / dstH;
        for (int y = 0; y < dstH; y++)
        for (int x = 0; x < dstW; x++)
        {
            double left = srcX + x * scaleX, right = srcX + (x + 1) * scaleX;
            double top = y * scaleY, bottom = (y + 1) * scaleY;
            double b = 0, g = 0, r = 0;
            // Each output pixel sums the source pixels under its footprint, each weighted by its
            // overlapped area, then divides by scaleX*scaleY to get the mean.
            for (int sy = (int)top; sy < Math.Ceiling(bottom) && sy < height; sy++)
                for (int sx = (int)left; sx < Math.Ceiling(right) && sx < width; sx++)
                {
                    double weight = ((Math.Min(sx + 1, right) - Math.Max(sx, left)) *
                        (Math.Min(sy + 1, bottom) - Math.Max(sy, top)));
                    int s = (sy * width + sx) * 4;
                    b += bgra[s] * weight; g += bgra[s+1] * weight; r += bgra[s+2] * weight;
                }
            // BMP rows are stored bottom row first.
            int d = 54 + (dstH - 1 - y) * rowSize + x * 3;
            double area = scaleX * scaleY;
            bmp[d] = (byte)Math.Clamp((int)Math.Round(b / area), 0, 255);
            bmp[d+1] = (byte)Math.Clamp((int)Math.Round(g / area), 0, 255);
            bmp[d+2] = (byte)Math.Clamp((int)Math.Round(r / area), 0, 255);
        }
        return bmp;
    }

    /// <summary>Copy and scale frames as ffmpeg caches frames. targets maps a
    /// frame index to one or more filmstrip positions.</summary>
    public static async Task GenerateAsync(FrameCacheService cache, Task warmup,
        IReadOnlyList<(long Index, int[] Positions)> targets, bool crop,
        Action<int, byte[]> publish, CancellationToken ct)
    {
        long epoch = cache.CaptureCacheEpoch();
        int width = cache.FrameWidth, height = cache.FrameHeight;
        Dictionary<long, int[]> pending = targets.ToDictionary(t => t.Index, t => t.Positions);
        using var changed = new SemaphoreSlim(0, 1);
        // A full or disposed semaphore throws on Release; both cases are ignored, so a late or
        // repeated notice does nothing.
        void OnFrame() { try { changed.Release(); } catch (SemaphoreFullException) { } catch (ObjectDisposedException) { } }
        cache.FrameInserted += OnFrame;
        try
        {
            while (pending.Count > 0 && cache.CanCacheWholeClip && cache.CaptureCacheEpoch() == epoch)
            {
                ct.ThrowIfCancellationRequested();
                // Because this is read before the pass, frames inserted before warmup ends still
                // get one final pass.
                bool finished = warmup.IsCompleted;
                foreach (long index in pending.Keys.ToArray())
                {
                    byte[]? pixels = cache.CopyThumbnailFrame(index, epoch);
                    if (pixels is null) continue;
                    // A failure other than cancellation leaves the index pending, so it is tried
                    // again on the next pass.
                    try
                    {
                        byte[] bmp = await Task.Run(
                            () => ResizeBmp(pixels, width, height, crop), ct).ConfigureAwait(false);
                        ct.ThrowIfCancellationRequested();
                        // If the epoch moved while scaling, the bitmap is dropped and nothing more
                        // is published.
                        if (cache.CaptureCacheEpoch() != epoch) return;
                        foreach (int pos in pending[index]) publish(pos, bmp);
                        pending.Remove(index);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
                }
                if (finished) break;
                // A maximum count of 1 merges bursts of inserts into a single wake.
                await changed.WaitAsync(TimeSpan.FromMilliseconds(100), ct).ConfigureAwait(false);
            }
        }
        finally { cache.FrameInserted -= OnFrame; }
    }
}
