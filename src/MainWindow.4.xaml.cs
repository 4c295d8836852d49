using System;
using Microsoft.UI.Xaml;

namespace MeltaVik
{
    public sealed partial class MainWindow : Window
    {
        private partial class MainWindow_obj1_Bindings : global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainWindow_Bindings
        {
            private void Update_(global::MeltaVik.MainWindow obj, int phase)
            {
                if (obj != null && (phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    Update_DropZoneButton(obj.DropZoneButton, phase);
                }
            }
            private void Update_DropZoneButton(global::Microsoft.UI.Xaml.Controls.Button obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    XamlBindingSetters.Set_Microsoft_UI_Xaml_Input_KeyboardAccelerator_ScopeOwner(obj12, obj, null);
                }
            }
        }

        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        private delegate IntPtr SubclassProc(IntPtr hwnd, uint msg, UIntPtr wParam, IntPtr lParam, UIntPtr subclassId, UIntPtr refData);

        private delegate IntPtr WindowProc(IntPtr hwnd, uint msg, UIntPtr wParam, IntPtr lParam);

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        private interface IMainWindow_Bindings
        {
            void Initialize();
            void Update();
            void StopTracking();
            void DisconnectUnloadedObject(int connectionId);
        }

        private interface IMainWindow_BindingsScopeConnector
        {
            System.WeakReference Parent { get; set; }
            bool ContainsElement(int connectionId);
            void RegisterForElementConnection(int connectionId, global::Microsoft.UI.Xaml.Markup.IComponentConnector connector);
        }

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
