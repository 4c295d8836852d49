/*
 * Manages the signed-in account. A loopback sign-in flow opens the browser, waits for one callback
 * on a local port, checks the callback's state value, and stores the returned token encrypted on
 * disk for the current user. The saved record is loaded once in the constructor, replaced by
 * sign-in, and cleared by sign-out or by a 401/403 from the entitlements endpoint. Plan status
 * lives in IsPro, which RefreshAsync sets from the server, and each account change or real plan
 * change raises Changed. All requests share one static HttpClient and a base URL that an
 * environment variable can redirect.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeltaVik.Diagnostics;

namespace MeltaVik.Services;

public sealed class AccountService
{
    internal const string ProductionBaseUrl = "https://quatefen.dev";

    /// <summary>
    /// Sign-in tries only these 20 ports, 53680 through 53699 inclusive, and the web page must call
    /// back on the one chosen.
    /// </summary>
    private const int MinLoopbackPort = 53680;
    private const int MaxLoopbackPort = 53699;
    /// <summary>
    /// SignInAsync gives up and returns false if no callback arrives within this window.
    /// </summary>
    private static readonly TimeSpan AuthTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One client is shared by every request, and the 15-second timeout applies to each send. In
    /// capture mode requests go through CaptureBlockedNetwork instead of a plain HttpClientHandler.
    /// </summary>
    private static readonly HttpClient Http = new(UiCaptureMode.Active
        ? new CaptureBlockedNetwork()
        : new HttpClientHandler())
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// Extra input to the per-user encryption in Save and TryLoad. Both must use the same bytes, so
    /// changing them makes existing auth files undecryptable, and TryLoad then deletes those files.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("Quatefen.ClipStudio.AuthTokenStore.v1");

    /// <summary>
    /// Persisted account record. The JSON names are the on-disk format and must stay stable for
    /// saved files to load.
    /// </summary>
    private sealed class StoredAuth
    {
        [JsonPropertyName("token")]
        public string Token { get; set; } = string.Empty;

        [JsonPropertyName("discord_id")]
        public string DiscordId { get; set; } = string.Empty;

        [JsonPropertyName("username")]
        public string Username { get; set; } = string.Empty;

        [JsonPropertyName("avatar")]
        public string? Avatar { get; set; }

        /// <summary>
        /// Round-trip ("o") UTC timestamp. It is set only at sign-in when the callback reports
        /// licensed=1, and is otherwise null.
        /// </summary>
        [JsonPropertyName("last_license_check_utc")]
        public string? LastLicenseCheckUtc { get; set; }
    }

    /// <summary>
    /// Null means signed out. Sign-in, capture and clearing replace the whole object rather than
    /// editing it.
    /// </summary>
    private StoredAuth? _stored;

    /// <summary>
    /// Raised after sign-in, sign-out, capture setup and a cleared account. SetPro raises it only
    /// when IsPro actually changes.
    /// </summary>
    public event Action? Changed;

    public AccountService()
    {
        _stored = TryLoad();
    }

    /// <summary>
    /// Throws unless capture mode is on. With pro set to true it installs an in-memory account that
    /// is never saved; with false it leaves the app signed out.
    /// </summary>
    internal void ApplyAccountForCapture(bool pro)
    {
        if (!UiCaptureMode.Active)
        {
            throw new InvalidOperationException(
                "Capture account requires capture mode.");
        }

        _stored = pro
            ? new StoredAuth { Token = "capture-only-in-memory", Username = "Capture" }
            : null;
        IsPro = pro;
        Changed?.Invoke();
    }

    public bool IsSignedIn => !string.IsNullOrEmpty(_stored?.Token);
    /// <summary>
    /// Not persisted. It is set from the callback at sign-in and from the server in RefreshAsync,
    /// so it starts false after a restart until RefreshAsync runs.
    /// </summary>
    public bool IsPro { get; private set; }
    public string Username => _stored?.Username ?? string.Empty;
    public string? AvatarUrl => _stored?.Avatar;
    internal string? Token => _stored?.Token;

    /// <summary>
    /// Signed-out users are set to non-pro without a request. A 401/403, surfaced as
    /// UnauthorizedAccessException, wipes the saved account. Any other failure, including timeout
    /// or cancellation, only drops IsPro to false and keeps the user signed in.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (!IsSignedIn)
        {
            SetPro(false);
            return;
        }

        try
        {
            var entitlements = await GetEntitlementsAsync(ct);
            SetPro(entitlements.IsPro);
        }
        catch (UnauthorizedAccessException)
        {
            ClearLocalAccount();
        }
        catch
        {
            SetPro(false);
        }
    }

    /// <summary>
    /// Throws UnauthorizedAccessException both when no token is held and when the server answers
    /// 401 or 403, and RefreshAsync treats either as a dead session. Other non-success codes and a
    /// JSON null body throw InvalidOperationException.
    /// </summary>
    public async Task<ClipEntitlements> GetEntitlementsAsync(
        CancellationToken ct = default)
    {
        var token = Token;
        if (string.IsNullOrEmpty(token))
        {
            throw new UnauthorizedAccessException("Sign in with Discord to upload clips.");
        }

        using var request = new HttpRequestMessage(
            HttpMethod.Get, BaseUrl + "/api/clip/entitlements");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request, ct);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new UnauthorizedAccessException("Your Quatefen session expired. Sign in again.");
        }
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException("Could not verify your Quatefen account. Try again shortly.");
        }

        return await response.Content.ReadFromJsonAsync<ClipEntitlements>(ct)
            ?? throw new InvalidOperationException("The Quatefen account service returned an empty response.");
    }

    internal void ApplyProForScenario() { }

    /// <summary>
    /// Returns false on timeout, cancellation or a rejected callback, and throws if every port in
    /// the range is busy. Only the first request to reach the listener is handled. After a
    /// successful callback, the server check in RefreshAsync can still override IsPro or clear the
    /// account.
    /// </summary>
    public async Task<bool> SignInAsync(CancellationToken ct = default)
    {
        int? port = FindFreeLoopbackPort();
        if (port is null)
        {
            throw new InvalidOperationException(
                $"Could not find a free sign-in port in {MinLoopbackPort}-{MaxLoopbackPort}.");
        }

        // 24 random bytes give a 32-character Base64 string with no padding, and swapping + and /
        // makes it URL-safe. HandleCallback accepts the callback only if it echoes this exact
        // value.
        var state = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        // Bind before opening a browser so the web app's immediate callback
        // cannot race past an unready desktop listener.
        listener.Start();

        try
        {
            using var browser = Process.Start(new ProcessStartInfo
            {
                FileName = $"{BaseUrl}/auth/discord/desktop?" +
                    $"port={port}&state={Uri.EscapeDataString(state)}",
                UseShellExecute = true,
            });

            using var timeout = new CancellationTokenSource(AuthTimeout);
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
                ct, timeout.Token);
            // The infinite delay ends only through cancellation, so the task that finishes first
            // tells a real callback apart from a timeout or caller cancellation.
            var acceptContext = listener.GetContextAsync();
            var completed = await Task.WhenAny(
                acceptContext,
                Task.Delay(Timeout.InfiniteTimeSpan, cancellation.Token));
            if (completed != acceptContext)
            {
                // Closing the listener makes the pending accept fail. Awaiting it observes that
                // exception so it is not left unobserved.
                listener.Close();
                try { await acceptContext; }
                catch (ObjectDisposedException) { }
                catch (HttpListenerException) { }
                return false;
            }

            var auth = HandleCallback(await acceptContext, state);
            if (auth is null) return false;

            // The account is stored and saved first so that RefreshAsync below sends the new
            // token.
            _stored = auth.Value.Auth;
            IsPro = auth.Value.IsPro;
            Save(_stored);
            Changed?.Invoke();
            await RefreshAsync(ct);
            return true;
        }
        finally
        {
            // Runs on every exit path, and errors from stopping are ignored.
            try { listener.Stop(); } catch { }
        }
    }

    /// <summary>
    /// Asks the server to revoke the token, ignoring its status code and any exception, including
    /// cancellation. It then always clears the local account and deletes the saved file.
    /// </summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        var token = Token;
        if (!string.IsNullOrEmpty(token))
        {
            try
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Post, BaseUrl + "/api/license/revoke");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await Http.SendAsync(request, ct);
            }
            catch
            {
                // Local sign-out must still work when offline.
            }
        }

        ClearLocalAccount();
    }

    private void SetPro(bool value)
    {
        if (IsPro == value) return;
        IsPro = value;
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlike SetPro, this always raises Changed, and the file deletion is best-effort.
    /// </summary>
    private void ClearLocalAccount()
    {
        _stored = null;
        IsPro = false;
        TryDelete();
        Changed?.Invoke();
    }

    /// <summary>
    /// Writes the browser reply before returning, so the tab shows success or failure either way.
    /// Success needs no error value, a matching state, and a non-empty token and id; a missing
    /// state becomes an empty string, which never matches. For example, licensed=1 yields IsPro
    /// true and a timestamp, while licensed=true or no licensed key yields false and null.
    /// </summary>
    private static (StoredAuth Auth, bool IsPro)? HandleCallback(
        HttpListenerContext context, string expectedState)
    {
        var query = ParseQuery(context.Request.Url?.Query);
        query.TryGetValue("token", out var token);
        query.TryGetValue("state", out var state);
        query.TryGetValue("id", out var id);
        query.TryGetValue("username", out var username);
        query.TryGetValue("avatar", out var avatar);
        query.TryGetValue("error", out var error);

        var stateValid = FixedTimeEquals(state ?? string.Empty, expectedState);
        var success = string.IsNullOrEmpty(error) && stateValid &&
            !string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(id);
        var title = success ? "You're signed in" : "Sign in failed";
        var message = success
            ? "You can close this tab and return to MeltaVik."
            : "Return to MeltaVik and try signing in again.";
        WriteResponse(context, title, message, success);
        if (!success) return null;

        var auth = new StoredAuth
        {
            Token = token!,
            DiscordId = id!,
            Username = string.IsNullOrWhiteSpace(username) ? $"Discord user {id}" : username,
            Avatar = string.IsNullOrWhiteSpace(avatar) ? null : avatar,
            LastLicenseCheckUtc = query.TryGetValue("licensed", out var licensed) &&
                licensed == "1"
                ? DateTime.UtcNow.ToString("o")
                : null,
        };
        var isPro = query.TryGetValue("licensed", out var licensedNow) && licensedNow == "1";
        return (auth, isPro);
    }

    private static void WriteResponse(
        HttpListenerContext context, string title, string message, bool success)
    {
        try
        {
            var accent = success ? "#4EC94E" : "#E05555";
            // With $$, single braces stay literal CSS and only double braces interpolate. Title
            // and message are HTML-encoded.
            var body = $$"""
            <!doctype html><html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
            <title>{{WebUtility.HtmlEncode(title)}} · MeltaVik</title>
            <style>html,body{height:100%;margin:0}body{background:#1A1A1A;color:#F0F0F0;font-family:system-ui;display:grid;place-items:center;padding:24px}main{max-width:440px;padding:32px 36px;background:#252525;border:1px solid #3A3A3A;border-radius:10px;text-align:center}h1{margin:0 0 12px;color:{{accent}};font-size:22px}p{margin:0;color:#A0A0A0;line-height:1.55}</style></head>
            <body><main><h1>{{WebUtility.HtmlEncode(title)}}</h1><p>{{WebUtility.HtmlEncode(message)}}</p></main></body></html>
            """;
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "text/html; charset=utf-8";
            // The length is set before writing, and Close sends the finished response to the
            // browser.
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
        catch
        {
            // Browser tab feedback is best-effort.
        }
    }

    /// <summary>
    /// Keys match case-insensitively, and a repeated key keeps its last value. A pair without '='
    /// maps to an empty string. For example, ?Token=a%20b&amp;x gives token "a b" and x "".
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string? query)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in (query ?? string.Empty).TrimStart('?').Split(
            '&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(equals < 0
                ? pair
                : pair[..equals]);
            var value = equals < 0
                ? string.Empty
                : Uri.UnescapeDataString(pair[(equals + 1)..]);
            values[key] = value;
        }
        return values;
    }

    /// <summary>
    /// Strings of different UTF-8 length are rejected first. Equal-length ones are compared in time
    /// that does not depend on where the bytes differ.
    /// </summary>
    private static bool FixedTimeEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        return leftBytes.Length == rightBytes.Length &&
            CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    /// <summary>
    /// Ports with an active TCP listener are skipped, and if listing them fails every port counts
    /// as free. For example, with 53680 and 53681 busy it returns 53682, and with all 20 busy the
    /// int? cast makes FirstOrDefault return null.
    /// </summary>
    private static int? FindFreeLoopbackPort()
    {
        var used = new HashSet<int>();
        try
        {
            foreach (var endpoint in IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners())
                used.Add(endpoint.Port);
        }
        catch { }
        return Enumerable.Range(MinLoopbackPort, MaxLoopbackPort - MinLoopbackPort + 1)
            .Cast<int?>().FirstOrDefault(port => !used.Contains(port!.Value));
    }

    private static string BaseUrl => ApiUrl(ProductionBaseUrl);

    /// <summary>
    /// The environment override is used only when it parses as an absolute http or https URI. Any
    /// path is dropped, keeping scheme, host and port, and the default URL's path follows it; any
    /// other value falls back to the default URL. Feedback, upload and update requests go through
    /// this too, so one setting points every service at another server.
    /// </summary>
    internal static string ApiUrl(string defaultUrl)
    {
        var overrideUrl = Environment.GetEnvironmentVariable("QUATEFEN_API_BASE")
            ?.TrimEnd('/');
        return Uri.TryCreate(overrideUrl, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp ||
                uri.Scheme == Uri.UriSchemeHttps)
            ? uri.GetLeftPart(UriPartial.Authority) + new Uri(defaultUrl).AbsolutePath.TrimEnd('/')
            : defaultUrl;
    }

    /// <summary>
    /// Lives under the local, non-roaming app folder, so it follows a data-root override.
    /// </summary>
    private static string AuthPath =>
        Path.Combine(AppPaths.LocalAppFolder, "auth.json");

    /// <summary>
    /// A file that fails to decrypt or parse is deleted and null is returned. This leaves the app
    /// signed out instead of failing the constructor.
    /// </summary>
    private static StoredAuth? TryLoad()
    {
        try
        {
            if (!File.Exists(AuthPath)) return null;

            var encrypted = File.ReadAllBytes(AuthPath);
            var plain = ProtectedData.Unprotect(
                encrypted, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<StoredAuth>(plain);
        }
        catch
        {
            TryDelete();
            return null;
        }
    }

    /// <summary>
    /// Unlike TryLoad, errors here propagate to SignInAsync. The folder is created first because it
    /// may not exist yet.
    /// </summary>
    private static void Save(StoredAuth auth)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(auth);
        var encrypted = ProtectedData.Protect(
            plain, Entropy, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(AuthPath)!);
        File.WriteAllBytes(AuthPath, encrypted);
    }

    private static void TryDelete()
    {
        try
        {
            if (File.Exists(AuthPath)) File.Delete(AuthPath);
        }
        catch
        {
        }
    }
}

/// <summary>
/// Body of the entitlements response. Nullable numbers stay null when the JSON omits them or sends
/// null, and the other fields default to false or 0.
/// </summary>
public sealed class ClipEntitlements
{
    [JsonPropertyName("is_pro")] public bool IsPro { get; set; }
    [JsonPropertyName("daily_upload_limit")] public int? DailyUploadLimit { get; set; }
    [JsonPropertyName("uploads_used_today")] public int UploadsUsedToday { get; set; }
    [JsonPropertyName("uploads_remaining")] public int? UploadsRemaining { get; set; }
    [JsonPropertyName("link_expiry_days")] public int? LinkExpiryDays { get; set; }
    [JsonPropertyName("max_export_height")] public int? MaxExportHeight { get; set; }
    [JsonPropertyName("effects_enabled")] public bool EffectsEnabled { get; set; }
}
