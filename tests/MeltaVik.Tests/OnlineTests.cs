/*
 * Runs the account, feedback, upload and update services against a local server. Each test sets
 * that server's knobs (feedback rate, failing hosts, daily limit, latest version) and restores
 * them in finally. Where the real client cannot run here, reflection reaches into AccountService.
 * SignedIn writes a token into its private stored record, and the timeout test cancels the pending
 * requests of its private static HttpClient. Failures are provoked with a listener that accepts
 * but never answers and with a freed port that nothing listens on.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.StubServer;
using MeltaVik.ViewModels;
using Xunit;

namespace MeltaVik.Tests;

/// <summary>
/// Account, feedback, upload and update against the stand-in server on a loopback port. The tests
/// of this class run one at a time, so the API base they set in the environment holds for each.
/// </summary>
public class OnlineTests
{
    private static readonly StubServer.StubServer Server = StubServer.StubServer.Start();

    /// <summary>
    /// Set for each test instance, because some tests here repoint the variable at a closed or
    /// silent port.
    /// </summary>
    public OnlineTests() => Environment.SetEnvironmentVariable("QUATEFEN_API_BASE", Server.BaseUrl);

    [Fact]
    public void FeedbackForm_CreateNeedsSubjectAndBody_ResetRestores()
    {
        var vm = new FeedbackViewModel(new FeedbackService());
        Assert.False(vm.CreateCommand.CanExecute(null));
        vm.Subject = "Crash";
        vm.Body = "   ";
        // Create stays disabled until both subject and body hold more than whitespace.
        Assert.False(vm.CreateCommand.CanExecute(null));
        vm.Body = "It crashed on export.";
        Assert.True(vm.CreateCommand.CanExecute(null));
        Assert.Equal("", vm.RequiredFieldsHint);

        vm.SelectedCategory = vm.Categories[2];
        // Reset returns the category to the first entry and clears the fields and the submitted
        // flag.
        vm.Reset();
        Assert.Equal((vm.Categories[0], "", ""), (vm.SelectedCategory, vm.Subject, vm.Body));
        Assert.False(vm.CreateCommand.CanExecute(null));
        Assert.False(vm.WasSubmitted);
    }

    [Fact]
    public async Task SendFeedback_StoresItAndKeepsTheServersId_ThenResetsForTheNextOpen()
    {
        var closed = false;
        var vm = new FeedbackViewModel(new FeedbackService())
        {
            Subject = "Timeline",
            Body = "Snapping would help.",
            RequestClose = () => closed = true,
        };
        // On success the form closes through RequestClose and keeps the id the server assigned as
        // its reference.
        await vm.CreateCommand.ExecuteAsync();

        var stored = Server.Feedback.Last();
        Assert.True(vm.WasSubmitted && closed);
        Assert.Equal(stored.Id, vm.SubmissionReference);
        Assert.Equal(("Timeline", "Snapping would help."), (stored.Subject, stored.Body));

        // The window resets the form after telling the user, so the next open starts empty.
        vm.Reset();
        Assert.Equal(("", "", null), (vm.Subject, vm.Body, vm.SubmissionReference));
        Assert.False(vm.CreateCommand.CanExecute(null));
    }

    [Fact]
    public async Task SendFeedback_RateLimitedOrUnreachable_LeavesFormOpenWithMessage()
    {
        var vm = new FeedbackViewModel(new FeedbackService()) { Subject = "Idea", Body = "More presets." };
        // A limit of 0 per minute rejects this submission; it is restored to 5 in finally for the
        // other tests.
        Server.FeedbackPerMinute = 0;
        try { await vm.CreateCommand.ExecuteAsync(); }
        finally { Server.FeedbackPerMinute = 5; }
        Assert.False(vm.WasSubmitted);
        Assert.Contains("Too many submissions", vm.ValidationMessage);

        // A port nothing listens on makes the request fail to connect; the message must be the
        // generic one, not the earlier rate-limit text.
        Environment.SetEnvironmentVariable("QUATEFEN_API_BASE", $"http://127.0.0.1:{ClosedPort()}");
        await vm.CreateCommand.ExecuteAsync();
        Assert.False(vm.WasSubmitted);
        Assert.StartsWith("Could not create feedback:", vm.ValidationMessage);
        Assert.DoesNotContain("Too many", vm.ValidationMessage);
    }

    [Fact]
    public async Task Upload_WithToken_ReturnsLinkServingTheSameBytes()
    {
        var path = TempClip(300_000);
        var seen = new Recorder();
        var result = await new UploadService(new FFmpegService(), SignedIn(Server)).UploadAsync(path, UploadHost.Catbox, seen);

        using var http = new HttpClient();
        // Downloading the returned link must give back the exact file bytes.
        Assert.Equal(File.ReadAllBytes(path), await http.GetByteArrayAsync(result.Url));
        Assert.Equal((UploadHost.Catbox, false), (result.Host, result.UsedFallback));
        // Recorder keeps only the last report, which must be the uploading stage at 100 for the
        // chosen host.
        Assert.Equal(new UploadProgress(UploadStage.Uploading, UploadHost.Catbox, 100), seen.Last);
    }

    [Fact]
    public async Task Upload_FallsBackToTheOtherHost_NamesBothFailures_HonoursDailyLimit()
    {
        var uploads = new UploadService(new FFmpegService(), SignedIn(Server));
        var path = TempClip(1000);
        Server.FailingHosts.Add("catbox");
        try
        {
            // The requested host fails, so the upload moves to the other host and sets
            // UsedFallback.
            var result = await uploads.UploadAsync(path, UploadHost.Catbox);
            Assert.Equal((UploadHost.Quax, true), (result.Host, result.UsedFallback));

            Server.FailingHosts.Add("quax");
            var both = await Assert.ThrowsAsync<InvalidOperationException>(() => uploads.UploadAsync(path, UploadHost.Quax));
            // With both hosts failing, the message names each host's error, the requested host
            // first, joined by a semicolon.
            Assert.Equal("qu.ax: uploads are temporarily unavailable; Catbox: uploads are temporarily unavailable", both.Message);
        }
        finally { Server.FailingHosts.Clear(); }

        // With the limit at 2, the fallback upload above already counts, so one more succeeds and
        // the next is refused.
        Server.DailyUploadLimit = 2;
        try
        {
            await uploads.UploadAsync(path, UploadHost.Catbox);
            var limit = await Assert.ThrowsAsync<InvalidOperationException>(() => uploads.UploadAsync(path, UploadHost.Catbox));
            Assert.StartsWith("You have used all 2 uploads for today", limit.Message);
        }
        finally { Server.DailyUploadLimit = 10; }
    }

    [Fact]
    public async Task Upload_AccountServerTimeout_ShowsAFailureWithRetry_NotAClose()
    {
        // A port that takes the entitlements request and never answers; cancelling the account
        // client's pending request stands in for its 15 s timeout, a cancel that is not the user's.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var port = ((IPEndPoint)silent.LocalEndpoint).Port;
        Environment.SetEnvironmentVariable("QUATEFEN_API_BASE", $"http://127.0.0.1:{port}");
        var closed = false;
        // new() creates the FFmpegService that the UploadService constructor takes.
        var vm = new UploadProgressViewModel(new UploadService(new(), SignedIn(Server)), UploadHost.Catbox)
        {
            CloseRequested = () => closed = true,
        };
        var upload = vm.StartAsync(TempClip(10));
        // Reads the private static Http field of AccountService; cancelling its pending requests
        // ends the hung entitlements call.
        var http = typeof(AccountService).GetField("Http", BindingFlags.NonPublic | BindingFlags.Static)!;
        ((HttpClient)http.GetValue(null)!).CancelPendingRequests();
        await upload;
        silent.Stop();

        Assert.False(closed);
        // A cancel the user did not make must leave the dialog open with an error and a retry, not
        // close it.
        Assert.True(vm.IsError && vm.CanRetry);
        Assert.Equal("The account server timed out. Try again", vm.StatusMessage);
    }

    [Fact]
    public async Task CheckForUpdates_ReportsANewerVersionWithNotes_NotAnEqualOne()
    {
        var current = UpdateService.CurrentVersion;
        Server.LatestVersion = current.ToString();
        // An equal version returns null, so only a newer one counts as an update.
        Assert.Null(await new UpdateService().CheckForUpdateAsync());

        // One minor version higher, for example 1.2 becoming 1.3, is reported together with the
        // server's notes.
        Server.LatestVersion = new Version(current.Major, current.Minor + 1).ToString();
        Server.ReleaseNotes = "Faster export.";
        var update = await new UpdateService().CheckForUpdateAsync();
        Assert.Equal((new Version(current.Major, current.Minor + 1), "Faster export."), (update?.Version, update?.Notes));
    }

    [Fact]
    public async Task Entitlements_NeverMakeIsProTrue_UnknownTokenSignsOut()
    {
        var signedOut = new AccountService();
        await signedOut.RefreshAsync();
        Assert.False(signedOut.IsPro);

        var account = SignedIn(Server);
        await account.RefreshAsync();
        Assert.True(account.IsSignedIn);
        Assert.False(account.IsPro);

        var stale = SignedIn(Server, register: false);
        await stale.RefreshAsync();
        // A token the server was never given is dropped on refresh, which signs the account out.
        Assert.False(stale.IsSignedIn);
    }

    /// <summary>
    /// The token store uses ProtectedData and sign-in opens a browser, neither of which runs here,
    /// so the account gets a token the stand-in knows put straight into its record.
    /// </summary>
    internal static AccountService SignedIn(StubServer.StubServer server, bool register = true)
    {
        // A random token of 32 hex digits without hyphens, different on each call.
        var token = Guid.NewGuid().ToString("N");
        if (register) server.AddToken(token);
        var account = new AccountService();
        // StoredAuth is a private nested type: it is created through its parameterless
        // constructor, given the token and placed in the private _stored field.
        var storedType = typeof(AccountService).GetNestedType("StoredAuth", BindingFlags.NonPublic)!;
        var stored = Activator.CreateInstance(storedType)!;
        storedType.GetProperty("Token")!.SetValue(stored, token);
        typeof(AccountService).GetField("_stored", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(account, stored);
        return account;
    }

    private static string TempClip(int size)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("meltavik-upload-").FullName, "clip.mp4");
        // The content follows i × 31 truncated to a byte, so a download can be compared byte for
        // byte.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 31)).ToArray());
        return path;
    }

    private static int ClosedPort()
    {
        // Binding port 0 gets a free loopback port; stopping the listener right away leaves the
        // port closed, so connections to it are refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Keeps only the latest progress report the upload sends.
    /// </summary>
    private sealed class Recorder : IProgress<UploadProgress>
    {
        public UploadProgress Last { get; private set; }
        public void Report(UploadProgress value) => Last = value;
    }
}
