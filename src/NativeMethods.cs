/*
 * Thin user32 wrappers for reading the cursor position and for switching a WPF window between
 * click-through and normal hit-testing by editing its extended style bits.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CatCompanion.Desktop;

internal static class NativeMethods
{
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TRANSPARENT = 0x20;
    public const int WS_EX_TOOLWINDOW = 0x80;
    public const int WS_EX_LAYERED = 0x80000;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

    public static void SetClickThrough(Window window, bool enabled)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // A zero handle means the native window does not exist yet, so nothing is changed.
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        var current = GetWindowLong(hwnd, GWL_EXSTYLE);
        // The layered and tool-window bits are always added, whether click-through is being turned
        // on or off; only the transparent bit changes between the two cases.
        current |= WS_EX_LAYERED | WS_EX_TOOLWINDOW;

        if (enabled)
        {
            current |= WS_EX_TRANSPARENT;
        }
        else
        {
            current &= ~WS_EX_TRANSPARENT;
        }

        SetWindowLong(hwnd, GWL_EXSTYLE, current);
    }
}
