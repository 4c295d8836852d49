// PLACEHOLDER: replaced by the real UpdateService at merge.
namespace MeltaVik.Services;

public sealed class UpdateService { }
