/*
 * Connects WPF windows to native top-level windows such as Revit's main window: Attach makes a
 * native handle the owner of a WPF window, and BringToFront raises a native window again after a
 * WPF window has been hidden or closed. Both do nothing for IntPtr.Zero, and BringToFront
 * swallows every failure (including a missing user32 off Windows).
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace IXNENO.UI.Windows;

/// <summary>Ownership and activation helpers for native window handles.</summary>
public static class WindowOwner
{
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    /// <summary>Makes <paramref name="owner"/> the owner of <paramref name="window"/>; IntPtr.Zero leaves it unowned.</summary>
    public static void Attach(Window window, IntPtr owner)
    {
        if (window == null || owner == IntPtr.Zero) return;
        new WindowInteropHelper(window).Owner = owner;
    }

    /// <summary>
    /// Restores <paramref name="handle"/> if it is minimised and brings it to the foreground. Does
    /// nothing for IntPtr.Zero and never throws.
    /// </summary>
    public static void BringToFront(IntPtr handle)
    {
        if (handle == IntPtr.Zero) return;
        try
        {
            // SW_RESTORE would also un-maximise a maximised window, so it is used only when minimised.
            if (IsIconic(handle)) ShowWindow(handle, SW_RESTORE);
            SetForegroundWindow(handle);
        }
        catch (Exception)
        {
            // Best effort: no user32 (not Windows) or a stale handle.
        }
    }
}
