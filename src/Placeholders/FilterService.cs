// PLACEHOLDER: replaced by the real FilterService at merge.
namespace MeltaVik.Services;

public sealed class FilterService { }
