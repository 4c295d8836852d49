// PLACEHOLDER: replaced by the real PerfScenarioRunner at merge.
using MeltaVik.ViewModels;

namespace MeltaVik.Services;

public static class PerfScenarioRunner
{
    public static bool Active => false;
    public static void TryStart(MainWindow window, MainViewModel vm) { }
}
