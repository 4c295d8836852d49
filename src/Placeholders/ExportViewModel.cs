// PLACEHOLDER: replaced by the real ExportViewModel at merge.
using MeltaVik.Core;

namespace MeltaVik.ViewModels;

public sealed class ExportViewModel : ObservableObject
{
    // Bound by ExportDialog.xaml: Settings.(VideoCodec, Container, BitrateMode, Crf, Bitrate, MaxHeight,
    // EmbedUpload, DiscordOptimized), OutputFileName, OutputDuration, PlanLimitText, CanUpload,
    // ShowsDiscordPreset, DiscordPresetFormat, DiscordPresetQuality, ExportActionText, SignInCommand.
    public object Settings { get; } = new();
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
    public bool IsExporting => false;
    public double ExportProgress => 0;
    public string ExportStatus => "";
    public string EstimatedSize => "";
    public void UpdateEstimatedSize() { }
}
