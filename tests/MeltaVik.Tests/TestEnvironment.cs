/*
 * Points the app's data root (QUATEFEN_DATA_ROOT, read once by AppPaths) at a fresh temp folder
 * before any test touches AppPaths, so tests never write to the real user profile.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;

namespace MeltaVik.Tests;

internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void SetDataRoot() =>
        Environment.SetEnvironmentVariable("QUATEFEN_DATA_ROOT",
            Directory.CreateTempSubdirectory("meltavik-tests-").FullName);

    /// <summary>Runs a tool (ffmpeg, ffprobe) to its end, asserts success and returns its output.</summary>
    internal static string Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        var stdout = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, stderr.Result);
        return stdout.Trim();
    }
}
