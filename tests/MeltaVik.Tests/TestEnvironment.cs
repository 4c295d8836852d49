/*
 * Points the app's data root (QUATEFEN_DATA_ROOT, read once by AppPaths) at a fresh temp folder
 * before any test touches AppPaths, so tests never write to the real user profile.
 */
using System.Runtime.CompilerServices;

namespace MeltaVik.Tests;

internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void SetDataRoot() =>
        Environment.SetEnvironmentVariable("QUATEFEN_DATA_ROOT",
            Directory.CreateTempSubdirectory("meltavik-tests-").FullName);
}
