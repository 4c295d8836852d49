using System.Runtime.CompilerServices;

namespace MeltaVik.Tests;

/// <summary>Points AppPaths at a fresh temp folder before any test touches it.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "meltavik-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("QUATEFEN_DATA_ROOT", root);
    }
}
