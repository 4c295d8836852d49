// PLACEHOLDER: replaced at merge by LibVLCSharp's own VideoView: the test build must reference
// libvlcsharp/3.8.5/lib/net6.0-windows10.0.17763/LibVLCSharp.dll (the WinUI 3 build, which holds
// LibVLCSharp.Platforms.Windows) instead of lib/net6.0; the Windows app build already gets it.
using LibVLCSharp.Shared;
using Microsoft.UI.Xaml.Controls;

namespace LibVLCSharp.Platforms.Windows;

public class InitializedEventArgs : EventArgs
{
    public string[] SwapChainOptions { get; } = [];
}

public class VideoView : Control
{
    public MediaPlayer? MediaPlayer { get; set; }
    public event EventHandler<InitializedEventArgs>? Initialized;
}
