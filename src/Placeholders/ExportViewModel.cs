// PLACEHOLDER: replaced by the real ExportViewModel at merge.
using System.Collections.ObjectModel;
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;

namespace MeltaVik.ViewModels;

public sealed class ExportViewModel : ObservableObject
{
    public ExportViewModel(FFmpegService ffmpeg, UploadService uploads, AccountService account, FiltersViewModel filters) { }
    public event Action? ExportCompleted;
    public Func<(TimeSpan Duration, TimeSpan Position, ClipProject? Project, string? InputPath, string Suggested, ObservableCollection<ClipSegment> Segments, IReadOnlyList<ClipProject> Sources)>? GetExportContext { get; set; }
}
