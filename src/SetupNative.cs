using System;
using System.Runtime.InteropServices;

namespace MelvoTia;

internal static class SetupNative
{
    [DllImport("user32.dll")]
    internal static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
}
