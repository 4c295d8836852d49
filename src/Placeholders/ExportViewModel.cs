// PLACEHOLDER: replaced by the real ExportViewModel at merge.
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;
using ExportContext = (System.TimeSpan Duration, System.TimeSpan Position, MeltaVik.Models.ClipProject? Project,
    string? InputPath, string Suggested, System.Collections.Generic.IReadOnlyList<MeltaVik.Models.ClipSegment> Segments,
    System.Func<MeltaVik.Models.ClipSegment, MeltaVik.Models.ClipProject?> SourceOf);

namespace MeltaVik.ViewModels;

public class ExportViewModel : ObservableObject
{
    public ExportViewModel(FFmpegService ffmpeg, FiltersViewModel filters, UploadService uploadService, AccountService account) { }
    public Func<ExportContext>? GetExportContext { get; set; }
    public ExportSettings Settings { get; } = null!;
    public bool IsExporting { get; }
    /// <summary>0..100.</summary>
    public double ExportProgress { get; }
    public Action<string>? SetOutputFileName { get; set; }
    /// <summary>Completes once the upload dialog is open (the upload runs on).</summary>
    public Func<UploadProgressViewModel, Task>? ShowUploadProgress { get; set; }
    /// <summary>Closes the export dialog, then completes once the progress dialog is open.</summary>
    public Func<Task>? ShowExportProgressAsync { get; set; }
    /// <summary>Completes once the progress dialog has closed.</summary>
    public Func<Task>? CloseExportProgressAsync { get; set; }
    public Action? ReopenExport { get; set; }
    public Action? SignIn { get; set; }
    public Task RunExportForScenarioAsync(string folder) => throw new NotImplementedException();
    public string OutputFileName { get; set; } = "";
    public string OutputDuration => "";
    public string PlanLimitText => "";
    public bool CanUpload => false;
    public bool ShowsDiscordPreset => false;
    public string DiscordPresetFormat => "";
    public string DiscordPresetQuality => "";
    public string ExportActionText => "";
    public RelayCommand SignInCommand { get; } = new(() => { });
    public RelayCommand ExportCommand { get; } = new(() => { });
    public RelayCommand CancelExportCommand { get; } = new(() => { });
    public string ExportStatus => "";
    public string EstimatedSize => "";
    public void UpdateEstimatedSize() { }
}
