/*
 * The export dialog's choices: container, video codec ("Match Source (Remux)" copies the streams),
 * CRF or constant bitrate (kbps), an optional height limit, and the upload presets and host. One
 * instance lives across reopenings of the dialog; it raises PropertyChanged for the dialog's
 * bindings and round-trips through System.Text.Json. SizeTarget has no control: only the perf
 * scenarios set it (off).
 */
using MeltaVik.Core;

namespace MeltaVik.Models;

public enum BitrateMode
{
    Crf,
    Cbr,
}

public class ExportSettings : ObservableObject
{
    private string _container = "mp4";
    private string _videoCodec = "libx264";
    private BitrateMode _bitrateMode = BitrateMode.Crf;
    private int _crf = 23;
    private int _bitrate = 8000;
    private int? _maxHeight;
    private bool _discordOptimized;
    private bool _sizeTarget;
    private bool _embedUpload;
    private string _uploadHost = "Catbox";

    public string Container { get => _container; set => SetProperty(ref _container, value); }
    public string VideoCodec { get => _videoCodec; set => SetProperty(ref _videoCodec, value); }
    public BitrateMode BitrateMode { get => _bitrateMode; set => SetProperty(ref _bitrateMode, value); }

    /// <summary>0 (lossless) to 51 (smallest).</summary>
    public int Crf { get => _crf; set => SetProperty(ref _crf, value); }

    /// <summary>Video bitrate in kbps, used with BitrateMode.Cbr.</summary>
    public int Bitrate { get => _bitrate; set => SetProperty(ref _bitrate, value); }

    /// <summary>Output height limit in pixels; null keeps the source height.</summary>
    public int? MaxHeight { get => _maxHeight; set => SetProperty(ref _maxHeight, value); }

    public bool DiscordOptimized { get => _discordOptimized; set => SetProperty(ref _discordOptimized, value); }
    public bool SizeTarget { get => _sizeTarget; set => SetProperty(ref _sizeTarget, value); }
    public bool EmbedUpload { get => _embedUpload; set => SetProperty(ref _embedUpload, value); }

    /// <summary>The UploadHost name tried first; the other host is the fallback.</summary>
    public string UploadHost { get => _uploadHost; set => SetProperty(ref _uploadHost, value); }
}
