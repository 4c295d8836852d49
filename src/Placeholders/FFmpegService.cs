// PLACEHOLDER: replaced by the real FFmpegService at merge.
using MeltaVik.Models;

namespace MeltaVik.Services;

public sealed class FFmpegService
{
    public Task ExportAsync(IReadOnlyList<(string Path, TimeSpan SourceIn, TimeSpan SourceOut)> parts,
        string? videoFilter, ExportSettings settings, string outputPath, IProgress<double>? progress, CancellationToken ct) => throw new NotImplementedException();
}
