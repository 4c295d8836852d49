/*
 * The native shapes MainWindow's window hooks pass to and from user32 and comctl32: the callback
 * delegates for child enumeration, subclassing and the replaced window procedure, and the
 * sequential structs those messages carry.
 */
using System;
using Microsoft.UI.Xaml;

namespace MeltaVik
{
    public sealed partial class MainWindow : Window
    {
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        private delegate IntPtr SubclassProc(IntPtr hwnd, uint msg, UIntPtr wParam, IntPtr lParam, UIntPtr subclassId, UIntPtr refData);

        private delegate IntPtr WindowProc(IntPtr hwnd, uint msg, UIntPtr wParam, IntPtr lParam);

        private struct MonitorInfo
        {
            public int Size;
            public WindowRect Monitor;
            public WindowRect WorkArea;
            public uint Flags;
        }

        private struct NcCalcSizeParams
        {
            public WindowRect ClientRect;
            public WindowRect DestinationRect;
            public WindowRect SourceRect;
            public IntPtr WindowPos;
        }

        private struct WindowPos
        {
            public IntPtr Hwnd;
            public IntPtr HwndInsertAfter;
            public int X;
            public int Y;
            public int Cx;
            public int Cy;
            public uint Flags;
        }

        private struct WindowRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
