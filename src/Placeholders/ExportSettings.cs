// PLACEHOLDER: replaced by the real ExportSettings at merge.
namespace MeltaVik.Models;

public class ExportSettings
{
    public string VideoCodec { get; set; } = "";
    public string Container { get; set; } = "";
    public bool DiscordOptimized { get; set; }
    public bool SizeTarget { get; set; }
}
