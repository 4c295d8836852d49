/*
 * The rest of FeedbackService: the app version sent with each submission and the JSON shapes of
 * the request, the reply and the result handed back to the caller.
 */
using System.Reflection;

namespace MeltaVik.Services;

public sealed partial class FeedbackService
{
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
        string? Message);
}

public sealed record FeedbackSubmissionResult(
    string? Id,
    string Message);
