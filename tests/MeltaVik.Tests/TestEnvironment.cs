using System.Runtime.CompilerServices;

namespace MeltaVik.Tests;

/// <summary>Keeps every test off the real profile: AppPaths reads the data root once, at type init.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void SetDataRoot() => Environment.SetEnvironmentVariable(
        "QUATEFEN_DATA_ROOT", Directory.CreateTempSubdirectory("meltavik-tests-").FullName);
}
