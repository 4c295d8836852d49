/*
 * MeltaVik.StubServer: a small stand-in for the online services MeltaVik calls, for runs
 * and tests on a machine that cannot reach them. It listens on a loopback port with HttpListener
 * and keeps everything in memory:
 *   GET  /auth/discord/desktop?port&state  issues a token and redirects to the app's loopback callback
 *   GET  /api/clip/entitlements            the plan of a known bearer token (401 otherwise)
 *   POST /api/license/revoke               forgets the bearer token
 *   POST /api/feedback                     stores the feedback and returns its id (429 past the rate)
 *   POST /api/clip/upload?host&name        keeps the bytes and returns a link that serves them back
 *   GET  /f/{id}/{name}                    serves an uploaded file
 *   GET  /api/meltavik/latest              the version, notes and installer link it is configured with
 *   GET  /downloads/{name}                 serves the installer bytes
 * Licence rule: entitlements always answer not Pro and the sign-in callback never says licensed.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace MeltaVik.StubServer;

public sealed record StoredFeedback(string Id, string Category, string Subject, string Body);

public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Account> _accounts = new();
    private readonly ConcurrentDictionary<string, (string Name, byte[] Bytes)> _files = new();
    private readonly ConcurrentQueue<StoredFeedback> _feedback = new();
    private readonly ConcurrentQueue<DateTime> _feedbackTimes = new();
    private readonly object _gate = new();

    private StubServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public string BaseUrl { get; }
    public string LatestVersion { get; set; } = "1.0.0";
    public string ReleaseNotes { get; set; } = "";
    public byte[] InstallerBytes { get; set; } = Encoding.UTF8.GetBytes("MeltaVik stand-in installer");
    public int DailyUploadLimit { get; set; } = 10;
    public int FeedbackPerMinute { get; set; } = 5;
    /// <summary>Upload hosts ("catbox", "quax") that answer 503, as an unavailable host does.</summary>
    public HashSet<string> FailingHosts { get; } = new();
    public IReadOnlyCollection<StoredFeedback> Feedback => _feedback;

    /// <summary>Port 0 takes a free loopback port.</summary>
    public static StubServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new StubServer(port);
    }

    /// <summary>Registers a token as signed in, as the sign-in redirect does.</summary>
    public void AddToken(string token) => _accounts[token] = new Account($"{_accounts.Count + 1000}", "Stand-in user");

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Close ends the wait with an exception, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath;
            var query = request.QueryString;
            switch (request.HttpMethod, path)
            {
                case ("GET", "/auth/discord/desktop"):
                    var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
                    AddToken(token);
                    // No licensed key: the stand-in never reports a licence.
                    response.Redirect($"http://127.0.0.1:{query["port"]}/?token={token}" +
                        $"&state={Uri.EscapeDataString(query["state"] ?? "")}&id={_accounts[token].Id}" +
                        $"&username={Uri.EscapeDataString(_accounts[token].Username)}");
                    response.Close();
                    return;
                case ("GET", "/api/clip/entitlements"):
                    if (Authorize(request) is not { } account) { Reply(response, 401, new { message = "unknown token" }); return; }
                    var used = account.UsedToday();
                    Reply(response, 200, new
                    {
                        is_pro = false,
                        daily_upload_limit = DailyUploadLimit,
                        uploads_used_today = used,
                        uploads_remaining = Math.Max(0, DailyUploadLimit - used),
                        link_expiry_days = 3,
                        max_export_height = 720,
                        effects_enabled = false,
                    });
                    return;
                case ("POST", "/api/license/revoke"):
                    if (BearerToken(request) is { } revoked) _accounts.TryRemove(revoked, out _);
                    Reply(response, 204, null);
                    return;
                case ("POST", "/api/feedback"):
                    await PostFeedbackAsync(request, response);
                    return;
                case ("POST", "/api/clip/upload"):
                    await UploadAsync(request, response);
                    return;
                case ("GET", "/api/meltavik/latest"):
                    Reply(response, 200, new
                    {
                        version = LatestVersion,
                        notes = ReleaseNotes,
                        url = $"{BaseUrl}/downloads/MeltaVik-Setup-{LatestVersion}.exe",
                    });
                    return;
                case ("GET", _) when path.StartsWith("/downloads/"):
                    Send(response, 200, "application/octet-stream", InstallerBytes);
                    return;
                case ("GET", _) when path.StartsWith("/f/") && _files.TryGetValue(path.Split('/')[2], out var file):
                    Send(response, 200, "application/octet-stream", file.Bytes);
                    return;
                default:
                    Reply(response, 404, new { message = "not found" });
                    return;
            }
        }
        catch (Exception ex)
        {
            try { Reply(response, 500, new { message = ex.Message }); } catch { }
        }
    }

    private async Task PostFeedbackAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var json = await JsonDocument.ParseAsync(request.InputStream);
        string Field(string name) => json.RootElement.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        if (Field("subject").Length == 0 || Field("body").Length == 0)
        {
            Reply(response, 400, new { message = "subject and body are required" });
            return;
        }
        lock (_gate)
        {
            while (_feedbackTimes.TryPeek(out var time) && time < DateTime.UtcNow.AddMinutes(-1))
                _feedbackTimes.TryDequeue(out _);
            if (_feedbackTimes.Count >= FeedbackPerMinute)
            {
                Reply(response, 429, new { message = "too many submissions" });
                return;
            }
            _feedbackTimes.Enqueue(DateTime.UtcNow);
        }
        var id = $"FB-{_feedback.Count + 1:D4}";
        _feedback.Enqueue(new StoredFeedback(id, Field("category"), Field("subject"), Field("body")));
        Reply(response, 201, new { id, message = $"Thanks, your feedback was filed as {id}." });
    }

    private async Task UploadAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        // The body is read first so that a refusal reaches a client still sending it.
        using var body = new MemoryStream();
        await request.InputStream.CopyToAsync(body);
        if (Authorize(request) is not { } account) { Reply(response, 401, new { message = "sign in again" }); return; }
        var host = request.QueryString["host"];
        if (host is not ("catbox" or "quax")) { Reply(response, 400, new { message = "unknown host" }); return; }
        if (FailingHosts.Contains(host)) { Reply(response, 503, new { message = "uploads are temporarily unavailable" }); return; }
        if (!account.TryCountUpload(DailyUploadLimit)) { Reply(response, 429, new { message = "the daily upload limit is reached" }); return; }

        var name = Path.GetFileName(request.QueryString["name"] ?? "clip.mp4");
        var id = Convert.ToHexString(Guid.NewGuid().ToByteArray())[..10].ToLowerInvariant();
        _files[id] = (name, body.ToArray());
        Reply(response, 200, new { url = $"{BaseUrl}/f/{id}/{Uri.EscapeDataString(name)}" });
    }

    private Account? Authorize(HttpListenerRequest request) =>
        BearerToken(request) is { } token && _accounts.TryGetValue(token, out var account) ? account : null;

    private static string? BearerToken(HttpListenerRequest request) =>
        request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ") ? header[7..] : null;

    private static void Reply(HttpListenerResponse response, int status, object? body) =>
        Send(response, status, "application/json", body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body));

    private static void Send(HttpListenerResponse response, int status, string contentType, byte[] bytes)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    private sealed class Account(string id, string username)
    {
        private DateOnly _day;
        private int _uploads;

        public string Id { get; } = id;
        public string Username { get; } = username;

        public int UsedToday()
        {
            lock (this) return _day == DateOnly.FromDateTime(DateTime.UtcNow) ? _uploads : 0;
        }

        public bool TryCountUpload(int limit)
        {
            lock (this)
            {
                var today = DateOnly.FromDateTime(DateTime.UtcNow);
                if (_day != today) (_day, _uploads) = (today, 0);
                if (_uploads >= limit) return false;
                _uploads++;
                return true;
            }
        }
    }
}
