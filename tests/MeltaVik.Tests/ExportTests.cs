/*
 * End-to-end tests of exporting and uploading. They generate short clips with ffmpeg in a
 * temporary folder, run ExportViewModel or FFmpegService on them, and check the result with
 * ffprobe: duration, codec, frame size, frame rate, brightness and audio level. Create builds a
 * view model whose GetExportContext hands out a fixed project, the input, the output name "out"
 * and the segments, and Outputs finds what the export wrote. The upload test points
 * QUATEFEN_API_BASE at a local StubServer. Because that variable is process-wide, the collection
 * runs without parallel tests.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.ViewModels;
using Xunit;

namespace MeltaVik.Tests;

/// <summary>The upload test points the API base (an environment variable) at its own stand-in server.</summary>
[CollectionDefinition(nameof(ExportTests), DisableParallelization = true)]
public class ExportCollection;

[Collection(nameof(ExportTests))]
public class ExportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("meltavik-export-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>An MPEG-4 Part 2 clip with AAC audio, so a re-encode (H.264) is told apart from a copy.</summary>
    private string MakeClip(int seconds, string video = "testsrc=size=640x480:rate=25", string name = "clip.mkv")
    {
        var clip = Path.Combine(_dir, name);
        // The video and the 440 Hz sine have the same length. Files share one folder, so a second
        // clip in a test needs another name.
        TestEnvironment.Run("ffmpeg", "-v", "error", "-f", "lavfi", "-i", $"{video}:duration={seconds}",
            "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds}", "-c:v", "mpeg4", "-c:a", "aac", clip);
        return clip;
    }

    /// <summary>
    /// csv=p=0 prints bare values joined by commas, for example "h264,320,240".
    /// </summary>
    private static string Probe(string file, string stream, string entries) =>
        TestEnvironment.Run("ffprobe", "-v", "error", "-select_streams", stream, "-show_entries", entries, "-of", "csv=p=0", file);

    /// <summary>
    /// The invariant culture matches ffprobe's dot decimal on machines that use a comma.
    /// </summary>
    private static double Seconds(string file) =>
        double.Parse(TestEnvironment.Run("ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", file), CultureInfo.InvariantCulture);

    private static ClipSegment Segment(double start, double end) =>
        new() { SourceIn = TimeSpan.FromSeconds(start), SourceOut = TimeSpan.FromSeconds(end) };

    /// <summary>
    /// A new AccountService is used here; the upload test passes its own account through the other
    /// overload.
    /// </summary>
    private static (ExportViewModel Vm, FiltersViewModel Filters) Create(string input, int seconds, params ClipSegment[] segments) =>
        Create(new AccountService(), input, seconds, segments);

    private static (ExportViewModel Vm, FiltersViewModel Filters) Create(AccountService account, string input, int seconds, params ClipSegment[] segments)
    {
        var ffmpeg = new FFmpegService();
        var filters = new FiltersViewModel(new FilterService());
        // The source size matches the 640x480 clips that MakeClip produces.
        filters.SetSourceSize(640, 480);
        var project = new ClipProject { FilePath = input, Duration = TimeSpan.FromSeconds(seconds), Width = 640, Height = 480, FrameRate = 25 };
        var vm = new ExportViewModel(ffmpeg, filters, new UploadService(ffmpeg, account), account)
        {
            GetExportContext = () => (project.Duration, TimeSpan.Zero, project, input, "out", segments, _ => null),
        };
        return (vm, filters);
    }

    /// <summary>
    /// Any file whose name starts with "out" counts, so a partial file left by a failed or
    /// cancelled export would show up here.
    /// </summary>
    private string[] Outputs() => Directory.GetFiles(_dir, "out*");

    /// <summary>The brightest pixel of the frame at the time, as 8-bit grey.</summary>
    private int MaxGrey(string file, double at)
    {
        var frame = Path.Combine(_dir, "frame.gray");
        // -y overwrites frame.gray, so MaxGrey can be called more than once in a test. The raw
        // grey frame is one byte per pixel, and its largest byte is the result.
        TestEnvironment.Run("ffmpeg", "-v", "error", "-y", "-ss", at.ToString(CultureInfo.InvariantCulture), "-i", file,
            "-frames:v", "1", "-pix_fmt", "gray", "-f", "rawvideo", frame);
        return File.ReadAllBytes(frame).Max();
    }

    [Fact]
    public async Task TwoTrimmedSegments_WithCrf_JoinToTheirSpans_UnderMaxHeight_MutedAudioSilent()
    {
        var muted = Segment(3, 5);
        muted.GetAudioTrack(0).AudioMuted = true;
        // The segments last 1.5 s (1 to 2.5) and 2 s (3 to 5), 3.5 s in all, and the muted part
        // begins 1.5 s into the output.
        var (vm, _) = Create(MakeClip(6), 6, Segment(1, 2.5), muted);
        vm.Settings.BitrateMode = BitrateMode.Crf;
        vm.Settings.Crf = 30;
        vm.Settings.MaxHeight = 240;
        var shown = 0;
        // Both callbacks count, and they check the order: IsExporting is true when progress opens
        // and false by the time it closes.
        vm.ShowExportProgressAsync = () => { shown++; Assert.True(vm.IsExporting); return Task.CompletedTask; };
        vm.CloseExportProgressAsync = () => { shown++; Assert.False(vm.IsExporting); return Task.CompletedTask; };

        await vm.ExportCommand.ExecuteAsync();

        var output = Assert.Single(Outputs());
        Assert.Equal(".mp4", Path.GetExtension(output));
        Assert.Equal(3.5, Seconds(output), 1);
        // A MaxHeight of 240 scales 640x480 to 320x240, and the CRF mode re-encodes as H.264.
        Assert.Equal("h264,320,240", Probe(output, "v:0", "stream=width,height,codec_name"));
        Assert.Equal(2, shown);
        Assert.Equal(100, vm.ExportProgress);
        // The first 1.2 s come from the unmuted segment. From 1.8 s on, inside the muted segment,
        // the audio must be below -80 dB.
        Assert.True(MediaTests.MaxVolume(output, 0, 1.2) > -40);
        Assert.True(MediaTests.MaxVolume(output, 1.8) < -80);
    }

    [Fact]
    public async Task SourcesOfTwoFrameRates_Finish_AtTheProjectClipsRate()
    {
        var second = Segment(0, 2);
        var (vm, _) = Create(MakeClip(2), 2, Segment(0, 2), second);
        // The second segment reads a 640x360, 30 fps clip, while the project clip runs at 25 fps.
        var wide = new ClipProject { FilePath = MakeClip(2, "testsrc=size=640x360:rate=30", "wide.mkv") };
        var context = vm.GetExportContext!();
        vm.GetExportContext = () => context with { SourceOf = s => s == second ? wide : null };

        var run = vm.ExportCommand.ExecuteAsync();
        // If the export runs past 60 s, it is cancelled, so the test fails on the asserts below
        // instead of hanging.
        if (await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(60))) != run) vm.CancelExportCommand.Execute(null);
        await run;

        var output = Assert.Single(Outputs());
        Assert.Equal("25/1", Probe(output, "v:0", "stream=r_frame_rate"));
        // Two 2 s segments give 4 s, all at 25/1 even though part of the source runs at 30 fps.
        Assert.Equal(4, Seconds(output), 1);
    }

    [Fact]
    public async Task EffectsChain_CropsAndShowsTimedTextAtTrackTime_AsInThePreview()
    {
        // Effects stay locked without a Pro account, so the chain comes from FilterService. The clip
        // starts at 1 s on the track, so the caption's 1-2 s is the export's first second.
        var segment = Segment(0, 2);
        segment.TrackPosition = 1;
        var clip = MakeClip(2, "color=black:size=640x480:rate=25");
        var crop = new CropSettings();
        // The middle half of 640x480, from 0.25 to 0.75, crops to 320x240.
        crop.SetRect(0.25, 0.25, 0.5, 0.5);
        var chain = new FilterService().BuildVfChain(new FilterPreset(), crop, [new TextOverlay { Start = 1, End = 2 }], 640, 480);
        var project = new ClipProject { FilePath = clip, Duration = TimeSpan.FromSeconds(2), Width = 640, Height = 480, FrameRate = 25 };
        var output = Path.Combine(_dir, "out.mp4");

        // FFmpegService is called directly with the chain, with no progress reporter and no
        // cancellation.
        await new FFmpegService().ExportAsync([(clip, segment)], project, chain, new ExportSettings(), output, null, CancellationToken.None);

        Assert.Equal("320,240", Probe(output, "v:0", "stream=width,height"));
        // The clip is black, so only the caption can make the brightest pixel exceed 200 at 0.5 s.
        // By 1.5 s the caption has ended.
        Assert.True(MaxGrey(output, 0.5) > 200);
        Assert.True(MaxGrey(output, 1.5) < 60);
    }

    [Fact]
    public async Task Remux_CopiesTheStreams()
    {
        var (vm, _) = Create(MakeClip(4), 4, Segment(0, 4));
        // This codec choice copies the streams, so MPEG-4 and AAC come out unchanged, unlike the
        // H.264 of the re-encoding tests.
        vm.Settings.VideoCodec = "Match Source (Remux)";

        await vm.ExportCommand.ExecuteAsync();

        var output = Assert.Single(Outputs());
        Assert.Equal("mpeg4", Probe(output, "v:0", "stream=codec_name"));
        Assert.Equal("aac", Probe(output, "a:0", "stream=codec_name"));
    }

    [Fact]
    public async Task Cancel_MidExport_StopsAndLeavesNoFile()
    {
        // A 20 s clip at CRF 10 takes long enough that the cancel lands while ffmpeg is still
        // running.
        var (vm, _) = Create(MakeClip(20), 20, Segment(0, 20));
        vm.Settings.Crf = 10;
        vm.PropertyChanged += (_, e) =>
        {
            // The cancel fires on the first progress above zero, in the middle of the export.
            if (e.PropertyName == nameof(vm.ExportProgress) && vm.ExportProgress > 0) vm.CancelExportCommand.Execute(null);
        };

        await vm.ExportCommand.ExecuteAsync();

        Assert.False(vm.IsExporting);
        Assert.Empty(Outputs());
        Assert.Equal("Export cancelled", vm.ExportStatus);
    }

    [Fact]
    public async Task UnreadableInput_EndsWithTheFailureText()
    {
        var bad = Path.Combine(_dir, "bad.mp4");
        // A text file named .mp4 makes ffmpeg fail on reading the input.
        File.WriteAllText(bad, "not a video");
        var (vm, _) = Create(bad, 5, Segment(0, 1));

        await vm.ExportCommand.ExecuteAsync();

        Assert.False(vm.IsExporting);
        Assert.StartsWith("The video could not be", vm.ExportStatus);
        Assert.Empty(Outputs());
    }

    [Fact]
    public void EstimatedSize_IsBitrateTimesOutputDuration_ForCbr()
    {
        var (vm, _) = Create("clip.mp4", 30, Segment(0, 4), Segment(10, 16));
        vm.Settings.BitrateMode = BitrateMode.Cbr;
        vm.Settings.Bitrate = 4000;

        // The segments last 4 s (0 to 4) and 6 s (10 to 16), 10 s in all.
        Assert.Equal("0:10", vm.OutputDuration);
        // 4192 kbps × 10 s = 41,920 kbit = 5,240 kB, which is about 5.2 MB.
        Assert.Equal("~5.2 MB", vm.EstimatedSize); // 4000 kbps of video and 192 kbps of AAC × 10 s
    }

    [Fact]
    public void DiscordPreset_AppliesOnlyWhileUploading_AndMatchesItsTexts()
    {
        var (vm, _) = Create("clip.mp4", 60, Segment(0, 60));
        // This snapshot of the manual settings is compared at the end, so the preset must never
        // overwrite what the user chose.
        var manual = JsonSerializer.Serialize(vm.Settings);
        // The private method is found by its name; after a rename, GetMethod gives null and the
        // test throws.
        ExportSettings Preset() => (ExportSettings)typeof(ExportViewModel)
            .GetMethod("CreateDiscordOptimizedSettings", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(vm, null)!;

        // DiscordOptimized alone shows no preset; it applies only together with EmbedUpload.
        vm.Settings.DiscordOptimized = true;
        Assert.False(vm.ShowsDiscordPreset);
        Assert.Equal("Export", vm.ExportActionText);

        vm.Settings.EmbedUpload = true;
        Assert.True(vm.ShowsDiscordPreset);
        Assert.Equal("Export and upload", vm.ExportActionText);
        var preset = Preset();
        Assert.Contains(preset.Container.ToUpperInvariant(), vm.DiscordPresetFormat);
        Assert.Contains("7.5 Mbps CBR", vm.DiscordPresetQuality);
        Assert.Contains($"{preset.MaxHeight}p", vm.DiscordPresetQuality);
        // The quality text must fit in eight words.
        Assert.True(vm.DiscordPresetQuality.Split(' ').Length <= 8);

        vm.Settings.EmbedUpload = false;
        vm.Settings.DiscordOptimized = false;
        Assert.Equal(manual, JsonSerializer.Serialize(vm.Settings));
    }

    [Fact]
    public async Task ExportAndUpload_EndsWithTheLink_OrTheSignInMessageWhenSignedOut()
    {
        // Start takes a free loopback port. The old variable value is restored in the finally
        // block, and a null value there removes the variable again.
        using var server = StubServer.StubServer.Start();
        var previous = Environment.GetEnvironmentVariable("QUATEFEN_API_BASE");
        Environment.SetEnvironmentVariable("QUATEFEN_API_BASE", server.BaseUrl);
        try
        {
            var clip = MakeClip(2);
            async Task<(ExportViewModel, UploadProgressViewModel)> ExportAndUpload(AccountService account)
            {
                var (vm, _) = Create(account, clip, 2, Segment(0, 2));
                vm.Settings.EmbedUpload = true;
                vm.Settings.UploadHost = vm.UploadHosts.Single(h => h.Display == "qu.ax").Value;
                UploadProgressViewModel? shown = null;
                // The upload view model is captured instead of being shown. The asserts right
                // after ExecuteAsync expect the upload to have finished by then.
                vm.ShowUploadProgress = upload => { shown = upload; return Task.CompletedTask; };
                await vm.ExportCommand.ExecuteAsync();
                return (vm, shown!);
            }

            // Catbox is down: the chosen qu.ax takes the file without a fallback.
            server.FailingHosts.Add("catbox");
            var (signedIn, done) = await ExportAndUpload(OnlineTests.SignedIn(server));
            Assert.True(done.IsDone && !done.IsError && done.FallbackNotice == "");
            using var http = new HttpClient();
            // The bytes served at the link must equal the exported local file.
            Assert.Equal(File.ReadAllBytes(done.LocalFilePath), await http.GetByteArrayAsync(done.EmbedUrl));
            Assert.True(signedIn.CanUpload);
            // This polls up to 100 × 50 ms = 5 s, because the plan text can change after
            // ExecuteAsync has returned.
            for (var i = 0; i < 100 && signedIn.PlanLimitText != "9 of 10 uploads left today"; i++) await Task.Delay(50);
            Assert.Equal("9 of 10 uploads left today", signedIn.PlanLimitText);

            var (signedOut, failed) = await ExportAndUpload(new AccountService());
            Assert.False(signedOut.CanUpload);
            Assert.True(failed.IsError && !failed.IsDone);
            // The sign-in message is a single line with no '\n', so ShowHostSwitchHint stays
            // false. CanRetry is true because the exported file still exists.
            Assert.Equal("Sign in with Discord to upload clips", failed.StatusMessage);
            Assert.False(failed.ShowHostSwitchHint);
            Assert.True(failed.CanRetry);
        }
        finally { Environment.SetEnvironmentVariable("QUATEFEN_API_BASE", previous); }
    }
}
