// PLACEHOLDER: replaced by the real UploadService at merge.
namespace MeltaVik.Services;

public sealed class UploadService
{
    public UploadService(FFmpegService ffmpeg, AccountService account) { }
}
