// PLACEHOLDER: replaced by the real BackgroundJobService at merge.
namespace MeltaVik.Services;

public sealed class BackgroundJobService { }
