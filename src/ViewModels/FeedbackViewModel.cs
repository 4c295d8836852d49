/*
 * Collects a category, a subject and a description, and lets the create command run only when both
 * text fields hold something other than whitespace. A successful submit stores the id the feedback
 * service returns, sets WasSubmitted and then asks the view to close through RequestClose. A
 * thrown exception instead becomes an inline message and the dialog stays open. Editing any input
 * clears a stale error, and Reset restores the initial state so the same instance can be shown
 * again.
 */
using MeltaVik.Core;
using MeltaVik.Services;
namespace MeltaVik.ViewModels;
/// <summary>
/// Drives the "Create feedback" dialog: a category picker and the subject and
/// description entries.
/// </summary>
public sealed class FeedbackViewModel : ObservableObject
{
    private readonly FeedbackService _feedbackService;
    private string _selectedCategory;
    private bool _wasSubmitted;
    private string? _submissionReference;

    public FeedbackViewModel(FeedbackService feedbackService)
    {
        _feedbackService = feedbackService;
        // Property initializers run before the constructor body, so Categories is already filled
        // here and its first entry becomes the default.
        _selectedCategory = Categories[0];
        // CanCreate reads Subject and Body, so their setters must raise CanExecuteChanged or the
        // create button would not re-enable after typing.
        CreateCommand = new AsyncRelayCommand(CreateAsync, CanCreate);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
    }

    /// <summary>Feedback categories shown in the picker.</summary>
    public IReadOnlyList<string> Categories { get; } =
        ["Bug / Issue", "Feature Request", "Usability / UX", "Performance", "Documentation", "Other"];

    /// <summary>Whether the entered feedback was accepted; controls the success state.</summary>
    public bool WasSubmitted
    {
        get => _wasSubmitted;
        private set => SetProperty(ref _wasSubmitted, value);
    }

    public string? SubmissionReference
    {
        get => _submissionReference;
        private set => SetProperty(ref _submissionReference, value);
    }

    public string SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Only a real change clears the error, so reselecting the same category leaves a
            // failure message visible.
            if (SetProperty(ref _selectedCategory, value)) ClearValidation();
        }
    }

    private string _subject = "";
    /// <summary>One-line summary of the issue or idea (required).</summary>
    public string Subject
    {
        get => _subject;
        set
        {
            // SetProperty returns false for an unchanged value, which skips every notification
            // below.
            if (!SetProperty(ref _subject, value)) return;
            ClearValidation();
            CreateCommand.RaiseCanExecuteChanged();
            // RequiredFieldsHint is computed with no backing field, so it has to be re-announced
            // whenever Subject or Body changes.
            OnPropertyChanged(nameof(RequiredFieldsHint));
        }
    }

    private string _body = "";
    /// <summary>What happened, or what the idea is (required).</summary>
    public string Body
    {
        get => _body;
        set
        {
            if (!SetProperty(ref _body, value)) return;
            ClearValidation();
            CreateCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(RequiredFieldsHint));
        }
    }

    /// <summary>
    /// Subject "Crash" with Body "   " still shows the hint, because CanCreate treats a
    /// whitespace-only value as empty.
    /// </summary>
    public string RequiredFieldsHint =>
        CanCreate() ? "" : "Add a subject and description";

    private string _validationMessage = "";
    /// <summary>Inline error shown when submitting fails.</summary>
    public string ValidationMessage
    {
        get => _validationMessage;
        private set => SetProperty(ref _validationMessage, value);
    }

    /// <summary>Submits the feedback and closes the dialog on success.</summary>
    public AsyncRelayCommand CreateCommand { get; }
    public RelayCommand CancelCommand { get; }

    /// <summary>Set by the view; closes the dialog.</summary>
    public Action? RequestClose { get; set; }

    /// <summary>
    /// Goes through the public setters so each change fires its own notifications and command
    /// refresh. ValidationMessage is cleared explicitly because the Subject and Body setters clear
    /// it only when their value actually changes.
    /// </summary>
    public void Reset()
    {
        SelectedCategory = Categories[0];
        Subject = "";
        Body = "";
        ValidationMessage = "";
        WasSubmitted = false;
        SubmissionReference = null;
    }

    private bool CanCreate() =>
        !string.IsNullOrWhiteSpace(Subject) && !string.IsNullOrWhiteSpace(Body);

    private async Task CreateAsync()
    {
        // A message from an earlier failed attempt is removed before retrying.
        ValidationMessage = "";
        try
        {
            var result = await _feedbackService.SubmitAsync(
                SelectedCategory, Subject, Body);
            // The reference and flag are set before closing, so they already hold the result when
            // RequestClose runs.
            SubmissionReference = result.Id;
            WasSubmitted = true;
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            // Any exception from the service is caught here and its message shown, so a failure
            // never closes the dialog, and the flag and reference keep their earlier values.
            ValidationMessage = $"Could not create feedback: {ex.Message}";
        }
    }

    private void ClearValidation()
    {
        if (ValidationMessage.Length > 0)
            ValidationMessage = "";
    }
}
