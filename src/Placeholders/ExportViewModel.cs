// PLACEHOLDER: replaced by the real ExportViewModel at merge.
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;
using ExportContext = (System.TimeSpan Duration, System.TimeSpan Position, MeltaVik.Models.ClipProject? Project,
    string? InputPath, string Suggested, System.Collections.Generic.IReadOnlyList<MeltaVik.Models.ClipSegment> Segments,
    System.Func<MeltaVik.Models.ClipSegment, MeltaVik.Models.ClipProject?> SourceOf);

namespace MeltaVik.ViewModels;

public sealed class ExportViewModel : ObservableObject
{
    public ExportViewModel(FFmpegService ffmpeg, FiltersViewModel filters, UploadService uploadService, AccountService account) { }
    public Func<ExportContext>? GetExportContext { get; set; }
    public bool IsExporting => false;
    public double ExportProgress => 0;
}
