// PLACEHOLDER: replaced by the real PerfScenarioRunner at merge.
namespace MeltaVik.Services;

public static class PerfScenarioRunner { public static bool Active => false; }
