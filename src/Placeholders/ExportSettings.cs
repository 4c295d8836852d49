// PLACEHOLDER: replaced by the real ExportSettings at merge.
using MeltaVik.Core;

namespace MeltaVik.Models;

public enum BitrateMode { Crf, Cbr }

public class ExportSettings : ObservableObject
{
    public string Container { get; set; } = "mp4";
    public string VideoCodec { get; set; } = "libx264";
    public BitrateMode BitrateMode { get; set; }
    public int Crf { get; set; } = 23;
    public int Bitrate { get; set; } = 8000;
    public int? MaxHeight { get; set; }
    public bool IncludeAudio { get; set; } = true;
    public bool DiscordOptimized { get; set; }
    public bool SizeTarget { get; set; }
    public bool EmbedUpload { get; set; }
}
