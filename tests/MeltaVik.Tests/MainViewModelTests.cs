/*
 * Drives the main editor view model end to end, building it from real services, opening or
 * appending generated clips, then checking segments, the autosaved session and the close warning.
 * Session tests rely on state kept outside the view model. Loading a clip writes a session that
 * the static ReadSession returns and a later view model restores. A finished export or a discarded
 * restore removes it. Account and update tests reach a local test server through an API base set
 * in the constructor.
 */
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.ViewModels;
using Xunit;

namespace MeltaVik.Tests;

/// <summary>
/// Runs alone (the settings collection), as it saves settings and points the API base at its own
/// stand-in server for the startup update check.
/// </summary>
[Collection("Settings file")]
public class MainViewModelTests
{
    /// <summary>
    /// One server shared by every test of the class; as a static field it starts once, when the
    /// class is first used.
    /// </summary>
    private static readonly StubServer.StubServer Server = StubServer.StubServer.Start();

    /// <summary>
    /// xUnit creates a new instance for each test, so this sets the API base again before every
    /// test.
    /// </summary>
    public MainViewModelTests() => Environment.SetEnvironmentVariable("QUATEFEN_API_BASE", Server.BaseUrl);

    private static MainViewModel NewViewModel(AccountService? account = null)
    {
        var ffmpeg = new FFmpegService();
        account ??= new AccountService();
        // The test holds the only job slot, so the background jobs stay queued: their thumbnails
        // are WinUI bitmaps, which cannot be made off Windows.
        var jobs = new BackgroundJobService();
        // Waits synchronously so the slot is taken before MainViewModel can enqueue anything; it
        // is not released here.
        jobs.EnqueueAsync("held by the test", CancellationToken.None).Wait();
        return new MainViewModel(ffmpeg, new FilterService(), new UploadService(ffmpeg, account), account,
            new SettingsService(), new UpdateService(), new FeedbackService(), jobs, new FrameCachePool(ffmpeg));
    }

    /// <summary>
    /// Flattens each segment to track position, source in and out seconds, and source file path, so
    /// two timelines compare as arrays of value tuples.
    /// </summary>
    private static (double TrackPosition, double In, double Out, string Source)[] Layout(MainViewModel vm) =>
        vm.Timeline.Segments.Select(s => (s.TrackPosition, s.SourceIn.TotalSeconds, s.SourceOut.TotalSeconds,
            vm.Timeline.GetSource(s)!.FilePath)).ToArray();

    [Fact]
    public async Task OpenVideo_PutsOneSegmentOverTheWholeClip()
    {
        var vm = NewViewModel();
        string path = MediaTests.MakeClip();

        // Loading replaces the timeline with one segment from zero to the probed duration and sets
        // the track length to match.
        await vm.LoadFileAsync(path);

        Assert.True(vm.HasMedia);
        Assert.Equal(path, vm.Clip!.FilePath);
        var segment = Assert.Single(vm.Timeline.Segments);
        Assert.Equal((TimeSpan.Zero, vm.Clip.Duration), (segment.SourceIn, segment.SourceOut));
        Assert.Equal(vm.Clip.Duration.TotalSeconds, vm.Timeline.TrackDuration, 3);
        // Loaded media makes closing ask for confirmation.
        Assert.True(vm.ShouldConfirmClose);
    }

    [Fact]
    public async Task AddSecondClip_AppendsItEndToEnd()
    {
        var vm = NewViewModel();
        string first = MediaTests.MakeClip(), second = MediaTests.MakeClip();

        await vm.AddClipToTimelineAsync(first);
        await vm.AddClipToTimelineAsync(second);

        var layout = Layout(vm);
        Assert.Equal(2, layout.Length);
        Assert.Equal((first, second), (layout[0].Source, layout[1].Source));
        // The second segment starts at the first one's track end, to three decimals, so there is
        // neither gap nor overlap.
        Assert.Equal(vm.Timeline.Segments[0].TrackEnd, layout[1].TrackPosition, 3);
        // The current clip stays the first file after the second add.
        Assert.Equal(first, vm.Clip!.FilePath);
    }

    [Fact]
    public async Task UndoAfterAddingAClip_RemovesTheClipAndKeepsTheEarlierTrim()
    {
        var vm = NewViewModel();
        await vm.LoadFileAsync(MediaTests.MakeClip());
        // Undo returning the trimmed single segment shows that adding a clip saved its own undo
        // state after the trim.
        vm.Timeline.SaveUndoState();
        vm.Timeline.Segments[0].SourceOut = TimeSpan.FromSeconds(0.5);
        await vm.AddClipToTimelineAsync(MediaTests.MakeClip());

        Assert.True(vm.Timeline.Undo());
        Assert.Equal(0.5, Assert.Single(vm.Timeline.Segments).SourceOut.TotalSeconds);
    }

    [Fact]
    public async Task OpenFileThatIsNotAVideo_Throws_AndLeavesNoMedia()
    {
        var vm = NewViewModel();
        string path = Path.Combine(Directory.CreateTempSubdirectory("meltavik-main-").FullName, "notes.mp4");
        File.WriteAllText(path, "not a video");

        // The probe failure propagates, and the view model must end with no media and no loading
        // overlay.
        await Assert.ThrowsAnyAsync<Exception>(() => vm.LoadFileAsync(path));

        Assert.False(vm.HasMedia);
        Assert.Null(vm.Clip);
        Assert.False(vm.ShowLoadingOverlay);
    }

    [Fact]
    public async Task SavedSession_IsRestoredOnTheNextStart_AndDiscardRemovesIt()
    {
        var editor = NewViewModel();
        await editor.LoadFileAsync(MediaTests.MakeClip());
        // The in-point and output name change before the second add, so the restore is checked for
        // edits as well as for segments.
        editor.Timeline.Segments[0].SourceIn = TimeSpan.FromSeconds(0.25);
        editor.Timeline.OutputFileName = "my edit";
        await editor.AddClipToTimelineAsync(MediaTests.MakeClip());

        // ReadSession is static and the session is kept outside the view model, so a second view
        // model can restore it.
        var session = MainViewModel.ReadSession();
        Assert.NotNull(session);
        var next = NewViewModel();
        await next.RestoreSessionAsync(session!);

        Assert.Equal(Layout(editor), Layout(next));
        Assert.Equal("my edit", next.Timeline.OutputFileName);

        // Off Windows the prompt cannot show, and DialogService answers as a discard.
        await NewViewModel().HandleStartupAsync();
        Assert.Null(MainViewModel.ReadSession());
    }

    [Fact]
    public async Task FinishedExport_RemovesTheSessionAndTheCloseWarning()
    {
        var vm = NewViewModel();
        await vm.LoadFileAsync(MediaTests.MakeClip());
        Assert.NotNull(MainViewModel.ReadSession());

        // Exports into a fresh temp folder; finishing clears both the close warning and the saved
        // session.
        await vm.Export.RunExportForScenarioAsync(Directory.CreateTempSubdirectory("meltavik-main-").FullName);

        Assert.False(vm.ShouldConfirmClose);
        Assert.Null(MainViewModel.ReadSession());
    }

    [Fact]
    public async Task StartupUpdateCheck_MalformedReply_StaysQuiet()
    {
        // An unparsable version must not throw out of HandleStartupAsync; the value is restored in
        // finally because the server is shared by the class.
        Server.LatestVersion = "not a version";
        try { await NewViewModel().HandleStartupAsync(); }
        finally { Server.LatestVersion = "1.0.0"; }
    }

    [Fact]
    public async Task SignOut_IsOfferedOnlyWhileSignedIn_AndSignsOut()
    {
        // OnlineTests.SignedIn supplies an account holding a token the server knows.
        var vm = NewViewModel(OnlineTests.SignedIn(Server));
        Assert.True(vm.IsSignedIn && vm.SignOutCommand.CanExecute(null));

        await vm.SignOutCommand.ExecuteAsync();

        Assert.False(vm.IsSignedIn || vm.SignOutCommand.CanExecute(null));
        Assert.True(vm.SignInCommand.CanExecute(null));
    }

    [Fact]
    public async Task SignedOut_EffectsStayLocked()
    {
        var vm = NewViewModel();
        // Without a token the account is not Pro, and CanUseEffects and Filters.IsEnabled follow
        // it.
        await vm.InitializeAsync();

        Assert.False(vm.IsPro);
        Assert.False(vm.CanUseEffects);
        Assert.False(vm.Filters.IsEnabled);
    }
}
