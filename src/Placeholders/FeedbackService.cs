// PLACEHOLDER: replaced by the real FeedbackService at merge.
namespace MeltaVik.Services;

public sealed record FeedbackSubmissionResult(string? Id, string Message);

public sealed class FeedbackService
{
    public Task<FeedbackSubmissionResult> SubmitAsync(string category, string subject, string body) => throw new NotImplementedException();
}
