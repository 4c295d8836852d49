// PLACEHOLDER: replaced by the real UploadHost at merge.
namespace MeltaVik.Models;

public enum UploadHost { Catbox, Quax }

public enum UploadStage { Preparing, Uploading }
