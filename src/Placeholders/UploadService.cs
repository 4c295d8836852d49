// PLACEHOLDER: replaced by the real UploadService at merge.
namespace MeltaVik.Services;

public class UploadService
{
    public Task RemuxForUploadOnlyAsync(string sourcePath, string destinationPath, CancellationToken cancellationToken) => throw new NotImplementedException();
}
