/*
 * A Canvas that can hide the system pointer while the view draws its own cursor over it. Hiding
 * sets HiddenCursor.Active, which the main window's cursor handling reads to keep the transparent
 * pointer applied; showing it again lets the window put the normal pointer back.
 */
using MeltaVik.Helpers;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Controls;

public sealed class CursorCanvas : Canvas
{
    public void SetNativeCursorHidden(bool hidden)
    {
        HiddenCursor.Active = hidden;
        if (hidden)
            HiddenCursor.Apply();
    }
}
