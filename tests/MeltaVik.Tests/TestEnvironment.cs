using System.Runtime.CompilerServices;

namespace MeltaVik.Tests;

/// <summary>Points AppPaths at a fresh temp folder before any test touches it.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("QUATEFEN_DATA_ROOT",
            Directory.CreateTempSubdirectory("meltavik-tests-").FullName);
}
