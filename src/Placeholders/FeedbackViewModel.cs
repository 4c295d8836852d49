// PLACEHOLDER: replaced by the real FeedbackViewModel at merge.
namespace MeltaVik.ViewModels;

public class FeedbackViewModel
{
}
