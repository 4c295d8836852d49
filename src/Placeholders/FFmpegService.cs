// PLACEHOLDER: replaced by the real FFmpegService at merge.
using MeltaVik.Models;

namespace MeltaVik.Services;

public class FFmpegService
{
    /// <summary>
    /// Renders the preview mix MainWindow plays in place of the file's own audio: a WAV at
    /// outputPath as long as the source, time 0 = source time 0, summing the source's
    /// audioTrackCount audio streams (0:a:0..), lane i scaled by segment.GetAudioTrack(i)
    /// .EffectiveAudioGain (0 = silent: muted or removed) and moved by its AudioOffset seconds
    /// (positive later, negative earlier), mixed without normalising.
    /// </summary>
    public Task RenderPreviewMixAsync(string inputPath, ClipSegment segment, int audioTrackCount, string outputPath, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
