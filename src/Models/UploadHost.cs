/*
 * The hosts an exported clip can be uploaded to, and the stages an upload goes through. The chosen
 * host is tried first and the other one is the fallback.
 */
namespace MeltaVik.Models;

public enum UploadHost
{
    Catbox,
    Quax,
}

public enum UploadStage
{
    /// <summary>Checking the account and its daily upload allowance.</summary>
    Preparing,
    /// <summary>Sending the file; the percent is meaningful only in this stage.</summary>
    Uploading,
}
