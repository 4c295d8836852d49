/*
 * Exercises the ffmpeg-based media layer against clips that the ffmpeg command-line tool generates
 * on the fly. It covers probing, thumbnail and preview-frame extraction, audio peaks, preview
 * mixing, the frame cache and how a pool splits its memory budget. MakeClip writes a one-second
 * clip to a new temp folder and is reused by the main view model tests. MaxVolume measures
 * loudness with ffmpeg's volumedetect filter. Most frame cache tests configure 10 frames of 64 ×
 * 36 over one second, so each frame spans 0.1 s and takes 9,216 bytes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using MeltaVik.Helpers;
using MeltaVik.Models;
using MeltaVik.Services;
using Xunit;

namespace MeltaVik.Tests;

public class MediaTests
{
    /// <summary>A 1 s, 320x240, 25 fps clip with a 440 Hz audio stream, plus a silent one when asked.</summary>
    internal static string MakeClip(bool silentSecondStream = false)
    {
        // Each call gets its own temp folder, so clips never collide even though the file is
        // always named clip.mp4.
        string path = Path.Combine(Directory.CreateTempSubdirectory("meltavik-media-").FullName, "clip.mp4");
        // Input 0 is the test pattern, 1 a 440 Hz sine and 2 silent mono; the spread adds -map 2
        // only when a silent stream is asked for, and -t 1 cuts the unbounded sources to one
        // second.
        TestEnvironment.Run("ffmpeg", ["-v", "error", "-y", "-f", "lavfi", "-i", "testsrc=size=320x240:rate=25",
            "-f", "lavfi", "-i", "sine=frequency=440", "-f", "lavfi", "-i", "anullsrc=r=44100:cl=mono", "-map", "0", "-map", "1",
            .. silentSecondStream ? new[] { "-map", "2" } : [],
            "-t", "1", "-c:v", "libx264", "-preset", "ultrafast", "-c:a", "aac", path]);
        return path;
    }

    /// <summary>Loudest sample of the file's audio from start for length seconds, in dB (-91 is silence).</summary>
    internal static double MaxVolume(string path, double start = 0, double length = 3600)
    {
        // Only stderr is redirected, since volumedetect reports there; it is read to the end
        // before WaitForExit so a full pipe cannot stall ffmpeg.
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        // ArgumentList passes each argument as is, so paths need no quoting; numbers use the
        // invariant culture so no comma decimal reaches ffmpeg, and -f null - decodes without
        // writing a file.
        foreach (var arg in new[] { "-hide_banner", "-nostats", "-ss", start.ToString(CultureInfo.InvariantCulture), "-t",
                     length.ToString(CultureInfo.InvariantCulture), "-i", path, "-map", "0:a:0", "-af", "volumedetect", "-f", "null", "-" })
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        string log = process.StandardError.ReadToEnd();
        process.WaitForExit();
        // The whole log is the assert message, so a run without a max_volume line shows ffmpeg's
        // output.
        var match = Regex.Match(log, @"max_volume: (\S+) dB");
        Assert.True(match.Success, log);
        return double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
    }

    [Fact]
    public async Task Probe_ReadsDurationSizeRateAndAudioTracks()
    {
        var clip = await new FFmpegService().ProbeAsync(MakeClip(silentSecondStream: true), CancellationToken.None);

        Assert.Equal(1.0, clip.Duration.TotalSeconds, 1);
        // Two audio streams, the sine and the silence, give a track count of 2; the duration is
        // checked to one decimal.
        Assert.Equal((320, 240, 25.0, 2), (clip.Width, clip.Height, clip.FrameRate, clip.AudioTrackCount));
        Assert.Equal(2, clip.AudioTrackNames.Length);
    }

    [Fact]
    public async Task Probe_FailsForAFileThatIsNotMedia()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory("meltavik-media-").FullName, "notes.mp4");
        File.WriteAllText(path, "not a video");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new FFmpegService().ProbeAsync(path, CancellationToken.None));
        // The message prefix shows that the ffprobe step is the one that failed.
        Assert.StartsWith("ffprobe failed:", error.Message);
    }

    [Fact]
    public async Task Thumbnails_ComeInOrderAndTheSecondRequestIsServedFromDisk()
    {
        var ffmpeg = new FFmpegService();
        var clip = await ffmpeg.ProbeAsync(MakeClip(), CancellationToken.None);

        var first = await ffmpeg.ExtractThumbnailsAsync(clip, 4, 160, CancellationToken.None);

        Assert.Equal(new[] { 0, 1, 2, 3 }, first.Select(t => t.Index));
        // The ratios are the midpoints of four equal slices, (i + 0.5) / 4, giving 0.125, 0.375,
        // 0.625 and 0.875.
        Assert.Equal(new[] { 0.125, 0.375, 0.625, 0.875 }, first.Select(t => t.Ratio));
        // Each thumbnail is a BMP, recognised by its two-byte BM signature.
        Assert.All(first, t => Assert.Equal("BM"u8.ToArray(), t.Bytes[..2]));
        // A cancelled token stops any ffmpeg run, so only the disk cache can answer.
        var second = await ffmpeg.ExtractThumbnailsAsync(clip, 4, 160, new CancellationToken(canceled: true));
        Assert.Equal(first.Select(t => t.Bytes), second.Select(t => t.Bytes));
    }

    [Fact]
    public async Task PreviewFrame_IsRenderedThroughTheEffectsChain()
    {
        var ffmpeg = new FFmpegService();
        string path = MakeClip();
        var crop = new CropSettings();
        crop.SetRect(0, 0, 0.5, 1);
        // Reads width at offset 18 and height at 22 of the BMP header; the height is made positive
        // because a negative value marks a top-down bitmap.
        async Task<(int, int)> Size(string chain)
        {
            var bmp = await ffmpeg.ExtractFrameAsync(path, TimeSpan.FromSeconds(0.5), 160, CancellationToken.None, chain);
            return (BitConverter.ToInt32(bmp, 18), Math.Abs(BitConverter.ToInt32(bmp, 22)));
        }

        // Cropping to the left half leaves 160 × 240 and scaling to 160 keeps it; with no chain
        // the full 320 × 240 frame scales to 160 × 120.
        Assert.Equal((160, 240), await Size(new FilterService().BuildVfChain(new FilterPreset(), crop, [], 320, 240)));
        Assert.Equal((160, 120), await Size(""));
    }

    [Fact]
    public async Task AudioPeaks_OneArrayPerLaneAndSilentLaneIsFlat()
    {
        var ffmpeg = new FFmpegService();
        var clip = await ffmpeg.ProbeAsync(MakeClip(silentSecondStream: true), CancellationToken.None);

        var lanes = await ffmpeg.ComputeAudioPeaksAsync(clip, CancellationToken.None);

        Assert.Equal(2, lanes.Length);
        // One second of audio must give between 95 and 105 peaks, allowing for the encoded length
        // differing slightly from one second.
        Assert.InRange(lanes[0].Length, 95, 105);
        Assert.True(lanes[0].Max() > 0.05f);
        Assert.NotEmpty(lanes[1]);
        // The silent lane still gets peaks, all zero, so it draws flat instead of missing.
        Assert.All(lanes[1], peak => Assert.Equal(0f, peak));
    }

    [Fact]
    public async Task PreviewMix_MutedLaneIsSilentInTheMix()
    {
        string path = MakeClip(silentSecondStream: true), mix = Path.ChangeExtension(path, ".wav");
        var segment = new ClipSegment { SourceOut = TimeSpan.FromSeconds(1) };
        // Muting track 0 silences the sine, and track 1 is already silent, so the mix should hold
        // only silence.
        segment.GetAudioTrack(0).AudioMuted = true;

        await new FFmpegService().RenderPreviewMixAsync(path, segment, 2, mix);

        Assert.True(MaxVolume(path) > -40);
        // The source stays above -40 dB while the mix falls below -80 dB, near the -91 dB floor,
        // so the mute reached the mix.
        Assert.True(MaxVolume(mix) < -80);
    }

    [Fact]
    public async Task FrameCache_DecodedSpanIsReportedCopiedAndCleared()
    {
        string path = MakeClip();
        var cache = new FrameCacheService(new FFmpegService());
        // 64 MiB is far more than ten frames of 64 × 36 × 4 = 9,216 bytes need, so the whole clip
        // fits.
        cache.UpdateBudgetBytes(64L * 1024 * 1024);
        cache.ConfigureMedia(path, TimeSpan.FromSeconds(1), 10, 64, 36, padToFit: true);
        int inserted = 0;
        cache.FrameInserted += () => inserted++;

        await cache.DecodeAsync(TimeSpan.Zero, TimeSpan.FromSeconds(1), CancellationToken.None);

        Assert.Equal(10, inserted);
        Assert.True(cache.CanCacheWholeClip);
        // The decoded frames are reported as one merged span from 0 to 1 s.
        Assert.Equal(new[] { (TimeSpan.Zero, TimeSpan.FromSeconds(1)) }, cache.GetCachedRanges(TimeSpan.Zero, TimeSpan.FromSeconds(1)));
        // Copies take an epoch from the cache; the same epoch used after Clear gets null back.
        long epoch = cache.CaptureCacheEpoch();
        Assert.Equal(64 * 36 * 4, cache.CopyThumbnailFrame(5, epoch)!.Length);

        cache.Clear();

        Assert.Empty(cache.GetCachedRanges(TimeSpan.Zero, TimeSpan.FromSeconds(1)));
        Assert.Null(cache.CopyThumbnailFrame(5, epoch));
    }

    [Fact]
    public async Task FrameCache_WarmedUpCacheRefillsAtItsNewSize()
    {
        string path = MakeClip();
        var cache = new FrameCacheService(new FFmpegService());
        cache.UpdateBudgetBytes(64L * 1024 * 1024);
        cache.ConfigureMedia(path, TimeSpan.FromSeconds(1), 10, 64, 36, padToFit: false);
        await cache.WarmupAsync(CancellationToken.None);

        // Reconfiguring the same file at 32 × 18 is expected to refill the warmed-up cache without
        // any further call from the test.
        cache.ConfigureMedia(path, TimeSpan.FromSeconds(1), 10, 32, 18, padToFit: false);

        // Polls up to 100 times at 100 ms, about 10 s, for the last frame (index 9), taking a
        // fresh epoch on each try.
        for (int i = 0; i < 100 && cache.CopyThumbnailFrame(9, cache.CaptureCacheEpoch()) is null; i++) await Task.Delay(100);
        Assert.Equal(32 * 18 * 4, cache.CopyThumbnailFrame(9, cache.CaptureCacheEpoch())?.Length);
    }

    [Fact]
    public async Task CachedThumbnails_WarmupFramesBecomeOneBmpPerPosition()
    {
        var cache = new FrameCacheService(new FFmpegService());
        cache.UpdateBudgetBytes(64L * 1024 * 1024);
        cache.ConfigureMedia(MakeClip(), TimeSpan.FromSeconds(1), 10, 64, 36, padToFit: false);
        var published = new System.Collections.Concurrent.ConcurrentDictionary<int, byte[]>();

        // Three positions are requested in two groups, 0 and 1 together and 2 alone; the
        // concurrent dictionary gathers one BMP per position from callbacks that may come from
        // other threads.
        await CachedThumbnails.GenerateAsync(cache, cache.WarmupAsync(CancellationToken.None),
            new[] { (2L, new[] { 0, 1 }), (7L, new[] { 2 }) }, false, (pos, bmp) => published[pos] = bmp, CancellationToken.None);

        Assert.Equal(new[] { 0, 1, 2 }, published.Keys.Order());
        // Each image is a BMP (0x4D42 is BM read little-endian) of 640 × 360, larger than the 64 ×
        // 36 frames the cache holds.
        Assert.All(published.Values, bmp => Assert.Equal((0x4D42, 640, 360),
            (BitConverter.ToUInt16(bmp, 0), BitConverter.ToInt32(bmp, 18), BitConverter.ToInt32(bmp, 22))));
    }

    [Fact]
    public async Task FrameCache_OverBudgetKeepsTheNewestFramesWithinTheBudget()
    {
        var cache = new FrameCacheService(new FFmpegService());
        cache.ConfigureMedia(MakeClip(), TimeSpan.FromSeconds(1), 10, 64, 36, padToFit: false);
        // The budget fits exactly three frames, so decoding all ten keeps only the newest three,
        // 0.7 to 1 s, and whole-clip caching is reported as impossible.
        cache.UpdateBudgetBytes(3 * 64 * 36 * 4);

        await cache.DecodeAsync(TimeSpan.Zero, TimeSpan.FromSeconds(1), CancellationToken.None);

        Assert.False(cache.CanCacheWholeClip);
        Assert.Equal(new[] { (TimeSpan.FromSeconds(0.7), TimeSpan.FromSeconds(1)) },
            cache.GetCachedRanges(TimeSpan.Zero, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task FrameCache_ScrubStreamDecodesAroundThePositionAndRollingKeepsItsWindow()
    {
        var cache = new FrameCacheService(new FFmpegService());
        cache.ConfigureMedia(MakeClip(), TimeSpan.FromSeconds(1), 10, 64, 36, padToFit: false);
        cache.UpdateBudgetBytes(3 * 64 * 36 * 4);
        cache.ConfigureRollingCache(true);

        await cache.DecodeAroundAsync(TimeSpan.FromSeconds(0.25), CancellationToken.None);

        // Around 0.25 s the three-frame budget holds the frames at 0.1, 0.2 and 0.3, reported as
        // 0.1 to 0.4 s.
        Assert.Equal(new[] { (TimeSpan.FromSeconds(0.1), TimeSpan.FromSeconds(0.4)) },
            cache.GetCachedRanges(TimeSpan.Zero, TimeSpan.FromSeconds(1)));
        // A request at 0.3 s lies inside the cached window, so it completes at once.
        Assert.True(cache.DecodeAroundAsync(TimeSpan.FromSeconds(0.3), CancellationToken.None).IsCompleted);

        await cache.DecodeAsync(TimeSpan.Zero, TimeSpan.FromSeconds(1), CancellationToken.None);

        // After a full decode in rolling mode the window is 0.4 to 0.7 s, not the newest frames
        // that the non-rolling test keeps.
        Assert.Equal(new[] { (TimeSpan.FromSeconds(0.4), TimeSpan.FromSeconds(0.7)) },
            cache.GetCachedRanges(TimeSpan.Zero, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void Budget_AllocateBudgetsSplitsByDemand()
    {
        // The total splits in proportion to demand: 30 and 20 of 100 give 60 and 40, and 300 and
        // 100 give 75 and 25.
        Assert.Equal(new long[] { 60, 40 }, FrameCachePool.AllocateBudgets(100, new long[] { 30, 20 }));
        Assert.Equal(new long[] { 75, 25 }, FrameCachePool.AllocateBudgets(100, new long[] { 300, 100 }));
        // With 3 bytes for three caches, each still gets 1, even against a demand of 1000.
        Assert.Equal(new long[] { 1, 1, 1 }, FrameCachePool.AllocateBudgets(3, new long[] { 1000, 1, 1 }));
    }

    [Fact]
    public void Budget_PoolGivesEachCacheItsShareOfThePercent()
    {
        var pool = new FrameCachePool(new FFmpegService());
        // With a setting of 5 and two configured caches, the asserted total is 10 % of system RAM.
        pool.UpdateBudget(5);
        var small = pool.ConfigureMedia("a.mp4", TimeSpan.FromSeconds(10), 30, 64, 36);
        var large = pool.ConfigureMedia("b.mp4", TimeSpan.FromSeconds(30), 30, 64, 36);

        Assert.Equal(FrameCacheService.TotalSystemRam * 10 / 100, pool.TotalBudgetBytes);
        Assert.Equal(pool.TotalBudgetBytes, small.MaxCacheBytes + large.MaxCacheBytes);
        // The split is 1:3, matching the 10 s and 30 s durations at the same rate and frame size.
        Assert.Equal(3.0, large.MaxCacheBytes / (double)small.MaxCacheBytes, 2);
    }
}

/// <summary>
/// Tests in this collection never run alongside other tests, which matters because PATH is shared
/// by the whole process.
/// </summary>
[CollectionDefinition(nameof(PathChanging), DisableParallelization = true)]
public class PathChanging;

[Collection(nameof(PathChanging))]
public class MissingFfmpegTests
{
    [Fact]
    public async Task EnsureFfmpegAvailable_FailsWithItsMessageWhenNeitherFolderNorPathHasIt()
    {
        string? path = Environment.GetEnvironmentVariable("PATH");
        // PATH points at an empty folder so no ffmpeg can be found there; the message must also
        // name the app's own ffmpeg folder.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory("meltavik-empty-").FullName);
        try
        {
            var error = await Assert.ThrowsAsync<FileNotFoundException>(() => new FFmpegService().EnsureFfmpegAvailableAsync());
            Assert.Contains("ffmpeg and ffprobe were not found", error.Message);
            Assert.Contains(AppPaths.FfmpegFolder, error.Message);
        }
        finally
        {
            // Restored in finally so later tests find ffmpeg again.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
