using System.Runtime.CompilerServices;

namespace MeltaVik.Tests;

/// <summary>Points AppPaths at a fresh temp data root before any test touches it.</summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize() =>
        Environment.SetEnvironmentVariable("QUATEFEN_DATA_ROOT",
            Directory.CreateTempSubdirectory("meltavik-tests-").FullName);
}
