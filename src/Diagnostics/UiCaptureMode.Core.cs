/*
 * The part of UiCaptureMode that the rest of the app reads: whether the process was started with
 * --ui-capture, the fixed settings that mode runs with, and Configure, which prepares the capture
 * output folder and points the data root into it. The capture harness itself lives in the other
 * UiCaptureMode pieces, which stay out of the build (see the README).
 */
using System.Runtime.InteropServices;
using MeltaVik.Models;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    /// <summary>
    /// Foreground window handle recorded by Configure when capture mode is active.
    /// </summary>
    private static nint _foreground;
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    /// <summary>
    /// Every JSON path is built with Path.Combine on this field, so until it is set, files are
    /// written relative to the working directory.
    /// </summary>
    private static string _output = "";
    /// <summary>
    /// Read once from the process command line; the argument must match "--ui-capture" exactly.
    /// </summary>
    public static bool Active { get; } = Environment.GetCommandLineArgs().Contains("--ui-capture");
    /// <summary>
    /// The getter always returns this one instance, with update checks and hardware acceleration
    /// turned off.
    /// </summary>
    public static AppSettings Settings { get; } = new() { AutoCheckUpdates = false, HardwareAcceleration = false };

    public static void Configure()
    {
        if (!Active) return;
        _foreground = GetForegroundWindow();
        // The output directory is the argument after --ui-capture; without it, ArgumentException
        // is thrown.
        _output = Path.GetFullPath(Option("--ui-capture") ?? throw new ArgumentException("Missing capture output directory."));
        Directory.CreateDirectory(_output);
        // Points QUATEFEN_DATA_ROOT at a data subfolder of the output directory.
        Environment.SetEnvironmentVariable("QUATEFEN_DATA_ROOT", Path.Combine(_output, "data"));
    }

    private static string? Option(string name)
    {
        var args = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(args, name);
        // Returns the token after name. For example, app --ui-capture out gives out, while app
        // --ui-capture gives null, as does an absent flag.
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }
}
