// PLACEHOLDER: replaced by the real FeedbackService at merge.
namespace MeltaVik.Services;

public sealed class FeedbackService { }
