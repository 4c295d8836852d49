// PLACEHOLDER: replaced by the real FeedbackViewModel at merge.
using MeltaVik.Core;

namespace MeltaVik.ViewModels;

public sealed class FeedbackViewModel : ObservableObject
{
    public IReadOnlyList<string> Categories { get; } = [];
    public string SelectedCategory { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string RequiredFieldsHint => "";
    public string ValidationMessage => "";
    public AsyncRelayCommand CreateCommand { get; } = new(() => Task.CompletedTask);
    public RelayCommand CancelCommand { get; } = new(() => { });
    public Action? RequestClose { get; set; }
}
