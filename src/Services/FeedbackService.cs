/*
 * Posts user feedback as JSON to a fixed endpoint (moved to the account API base when the
 * environment sets one, see AccountService.ApiUrl) and returns the server's reply as a
 * FeedbackSubmissionResult, or throws an exception with a readable message. The constructor builds
 * one HttpClient per instance with a 15-second timeout, a version-tagged User-Agent and a JSON
 * Accept header, and SubmitAsync reuses that client for every post.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace MeltaVik.Services;

public sealed partial class FeedbackService
{
    private const string FeedbackEndpoint = "https://feedback.example/api/feedback";

    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, for both the
    /// request and the reply.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public FeedbackService()
    {
        var version = GetAppVersion();

        // While UiCaptureMode.Active is set, requests go through CaptureBlockedNetwork instead of
        // a standard handler. The 15-second timeout covers every submission made through this
        // client. When it expires, the call throws instead of hanging.
        _httpClient = new HttpClient(Diagnostics.UiCaptureMode.Active
            ? new Diagnostics.CaptureBlockedNetwork()
            : new HttpClientHandler())
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"MeltaVik/{version}");
        _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    public async Task<FeedbackSubmissionResult> SubmitAsync(
        string category,
        string subject,
        string body,
        CancellationToken cancellationToken = default)
    {
        var payload = new FeedbackSubmissionRequest(
            category.Trim(),
            subject.Trim(),
            body.Trim(),
            GetAppVersion(),
            "desktop-app");

        using var response = await _httpClient.PostAsJsonAsync(
            AccountService.ApiUrl(FeedbackEndpoint), payload, JsonOptions, cancellationToken);

        // Checked before the general status test so that a 429 gets its own message instead of the
        // generic one, so the user knows to wait.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new InvalidOperationException("Too many submissions were sent recently. Please try again later.");

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"The feedback server returned an error ({(int)response.StatusCode}).");

        var content = await response.Content.ReadAsStringAsync(cancellationToken);
        // An empty or whitespace body gives no parsed object, so the result has a null Id and the
        // message "Feedback received."
        var parsed = string.IsNullOrWhiteSpace(content)
            ? null
            : JsonSerializer.Deserialize<FeedbackSubmissionResponse>(content, JsonOptions);

        return new FeedbackSubmissionResult(parsed?.Id, parsed?.Message ?? "Feedback received.");
    }
}
