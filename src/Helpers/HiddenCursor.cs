/*
 * Builds a fully transparent 32×32 monochrome Win32 cursor on the first read of Handle, caches it
 * in a static field, and sets it as the pointer each time Apply runs. Apply logs every change
 * through Trace, which appends to a temp-folder log file but skips a line identical to the last
 * one written.
 */
using System;
using System.Runtime.InteropServices;

namespace MeltaVik.Helpers;

/// <summary>
/// A fully transparent mouse pointer. The in-app cursor overlay draws the real
/// (clean) one instead, and we deliberately keep every ancestor's
/// Cursor="None" — because Cursor is inherited, setting it on any single element
/// also changes where WinUI 3 *sizes* the pointer: override only the layer we
/// draw and the system pointer slides down to the first ancestor that still
/// says "no override".
///
/// The WinUI surface leaves the sizing rect hanging under the bottom of the
/// window — the bigger the window, the further down it sits — which is why the
/// reticle kept drifting off the cursor as the app got larger. Rather than
/// predict where that rect is, the pointer is made invisible itself, so no
/// rect is visible at all: precise by construction, at any window size.
/// </summary>
internal static class HiddenCursor
{
    /// <summary>
    /// Rows of a mask are padded to whole 32-bit words, so a size of 32 gives (32+31)/32*4 = 4
    /// bytes per row and 128 bytes per mask.
    /// </summary>
    private const int Size = 32;

    /// <summary>
    /// Zero means the cursor isn't built yet or CreateCursor failed; either way the next read of
    /// Handle tries again.
    /// </summary>
    private static nint _handle;
    /// <summary>
    /// Volatile, so a write on one thread is seen by reads on other threads.
    /// </summary>
    public static volatile bool Active;

    [DllImport("user32.dll")] private static extern nint GetCursor();
    [DllImport("user32.dll")]
    private static extern nint CreateCursor(
        nint instance, int xHotSpot, int yHotSpot, int width, int height,
        byte[] andMask, byte[] xorMask);
    [DllImport("user32.dll")] private static extern nint SetCursor(nint cursor);

    private static string? _lastTrace;
    public static void Trace(string line)
    {
        // Only back-to-back repeats are dropped: lines A, B, A are all written.
        if (line == _lastTrace) return;
        // Recorded before the write, so a line whose write failed is still suppressed if it comes
        // again.
        _lastTrace = line;
        try
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "clip-cursor-trace.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
        catch { }
    }

    /// <summary>The cursor is created against this process's own module
    /// handle.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    public static nint Handle
    {
        get
        {
            if (_handle == 0)
            {
                // Mask semantics for a monochrome cursor: AND=0 & XOR=0 → black,
                // AND=0 & XOR=1 → white, AND=1 & XOR=0 → transparent,
                // AND=1 & XOR=1 → inverted screen — so the
                // XOR plane must be zero, never merely "don't care".
                var and = new byte[(((Size + 31) / 32) * 4) * Size];
                // Every AND bit set together with the all-zero XOR plane makes each pixel
                // transparent.
                Array.Fill<byte>(and, 0xFF);
                var xor = new byte[and.Length]; // zeros
                // Hotspot at (0,0), the top-left pixel.
                _handle = CreateCursor(GetModuleHandle(null), 0, 0, Size, Size, and, xor);
            }
            return _handle;
        }
    }

    /// <summary>Point the pointer at the transparent cursor right now. The
    /// WinUI surface re-applies its own cursor on pointer movement and window
    /// activation, so callers must keep nudging this.</summary>
    public static void Apply()
    {
        var h = Handle;
        // When creation returned 0, the current pointer is left untouched.
        if (h != 0)
        {
            SetCursor(h);
            // Reading GetCursor back shows in the log whether SetCursor took effect.
            Trace($"apply handle={h} current={GetCursor()}");
        }
    }
}
