using System.Text.Json;
using MeltaVik.Assets;
using MeltaVik.Core;
using MeltaVik.Downloads;
using MeltaVik.Localization;
using MeltaVik.Media;
using MeltaVik.Models;
using MeltaVik.Persistence;
using MeltaVik.Security;
using MeltaVik.Services;
using MeltaVik.Ui;
using MeltaVik.Updating;
using StudioManifest = MeltaVik.Models.Manifest;

namespace MeltaVik.ViewModels;

public sealed class FeedbackViewModel : ObservableObject
{
    private readonly FeedbackService _feedbackService;
    private string _selectedCategory;
    private string _subject = "";
    private string _body = "";
    private string _validationMessage = "";
    private bool _wasSubmitted;
    private string? _submissionReference;

    public IReadOnlyList<string> Categories { get; } = new[]
    {
        "Bug / Issue",
        "Feature Request",
        "Usability / UX",
        "Performance",
        "Documentation",
        "Other"
    };

    public FeedbackViewModel(FeedbackService feedbackService)
    {
        _feedbackService = feedbackService;
        // The first category is the default, so Categories must not be empty.
        _selectedCategory = Categories[0];
        CreateCommand = new AsyncRelayCommand(CreateAsync, CanCreate);
        CancelCommand = new RelayCommand(() => RequestClose?.Invoke());
    }

    public string SelectedCategory
    {
        get => _selectedCategory;
        set { if (SetProperty(ref _selectedCategory, value)) ClearValidation(); }
    }

    public string Subject
    {
        get => _subject;
        set
        {
            if (!SetProperty(ref _subject, value)) return;
            ClearValidation();
            // Create's enabled state depends only on Subject and Body, so only their setters
            // re-query it, and the category setter does not.
            CreateCommand.RaiseCanExecuteChanged();
        }
    }

    public string Body
    {
        get => _body;
        set
        {
            if (!SetProperty(ref _body, value)) return;
            ClearValidation();
            CreateCommand.RaiseCanExecuteChanged();
        }
    }

    public string ValidationMessage
    {
        get => _validationMessage;
        private set => SetProperty(ref _validationMessage, value);
    }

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

    public AsyncRelayCommand CreateCommand { get; }
    public RelayCommand CancelCommand { get; }
    public Action? RequestClose { get; set; }

    /// <summary>
    /// This goes through the public setters so that clearing Subject and Body also disables create.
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

    /// <summary>
    /// Whitespace-only text counts as empty, so create stays disabled.
    /// </summary>
    private bool CanCreate() => !string.IsNullOrWhiteSpace(Subject) && !string.IsNullOrWhiteSpace(Body);

    private async Task CreateAsync()
    {
        ValidationMessage = "";

        try
        {
            var result = await _feedbackService.SubmitAsync(SelectedCategory, Subject, Body);
            // The reference and flag are set before RequestClose so whoever closes the form can
            // already read them.
            SubmissionReference = result.Id;
            WasSubmitted = true;
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            // Any exception leaves the form open with the error shown, and the flag and reference
            // keep their earlier values.
            ValidationMessage = "Could not create feedback: " + ex.Message;
        }
    }

    private void ClearValidation()
    {
        if (ValidationMessage.Length > 0)
            ValidationMessage = "";
    }
}
