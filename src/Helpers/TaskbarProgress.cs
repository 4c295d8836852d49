/*
 * Shows a progress value on the window's taskbar button through the shell's ITaskbarList3. The
 * window handle is fixed at construction; where the shell object cannot be made, every call does
 * nothing.
 */
using System.Runtime.InteropServices;

namespace MeltaVik.Helpers;

internal sealed class TaskbarProgress
{
    private const int NoProgress = 0;
    private const int Normal = 2;

    private readonly IntPtr _hwnd;
    private readonly ITaskbarList3? _taskbar;

    public TaskbarProgress(IntPtr hwnd)
    {
        _hwnd = hwnd;
        try
        {
            var taskbar = (ITaskbarList3)new TaskbarList();
            taskbar.HrInit();
            _taskbar = taskbar;
        }
        catch (COMException) { }
        catch (InvalidCastException) { }
    }

    /// <summary>Percent 0..100.</summary>
    public void SetValue(double percent)
    {
        if (_taskbar is null) return;
        _taskbar.SetProgressState(_hwnd, Normal);
        _taskbar.SetProgressValue(_hwnd, (ulong)Math.Round(Math.Clamp(percent, 0, 100) * 10), 1000);
    }

    public void Clear() => _taskbar?.SetProgressState(_hwnd, NoProgress);

    // Only the methods up to SetProgressState are declared; the vtable order must match.
    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(IntPtr hwnd);
        void DeleteTab(IntPtr hwnd);
        void ActivateTab(IntPtr hwnd);
        void SetActiveAlt(IntPtr hwnd);
        void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
        void SetProgressState(IntPtr hwnd, int state);
    }

    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090"), ClassInterface(ClassInterfaceType.None)]
    private class TaskbarList { }
}
