using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace MeltaVik.Services;

public sealed class FeedbackService
{
    private const string FeedbackEndpoint = "https://feedback.example/api/feedback";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;

    public FeedbackService()
    {
        var version = GetAppVersion();
        // The 15-second timeout covers every submission made through this client. When it expires,
        // the call throws instead of hanging.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"MeltaVik/{version}");
        _httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    public async Task<FeedbackSubmissionResult> SubmitAsync(
        string category,
        string subject,
        string body,
        CancellationToken cancellationToken = default)
    {
        var request = new FeedbackSubmissionRequest(
            category.Trim(),
            subject.Trim(),
            body.Trim(),
            GetAppVersion(),
            "desktop-app");

        using var response = await _httpClient.PostAsJsonAsync(
            FeedbackEndpoint,
            request,
            JsonOptions,
            cancellationToken);

        // A 429 gets its own message so the user knows to wait, rather than being shown the
        // generic status-code error.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            throw new InvalidOperationException("Too many submissions were sent recently. Please try again later.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"The feedback server returned an error ({(int)response.StatusCode}).");
        }

        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        // An empty or whitespace body still counts as success and falls back to a default message
        // with no Id.
        var result = string.IsNullOrWhiteSpace(json)
            ? null
            : JsonSerializer.Deserialize<FeedbackSubmissionResponse>(json, JsonOptions);

        return new FeedbackSubmissionResult(result?.Id, result?.Message ?? "Feedback received.");
    }

    private static string GetAppVersion()
    {
        return Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "unknown";
    }

    private sealed record FeedbackSubmissionRequest(
        string Category,
        string Subject,
        string Body,
        string AppVersion,
        string Source);

    private sealed record FeedbackSubmissionResponse(
        string? Id,
        string Message);
}

public sealed record FeedbackSubmissionResult(
    string? Id,
    string Message);
