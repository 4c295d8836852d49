// PLACEHOLDER: replaced by the real FFmpegService at merge.
namespace MeltaVik.Services;

public sealed class FFmpegService { }
