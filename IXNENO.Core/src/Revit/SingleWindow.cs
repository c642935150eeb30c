/*
 * Each instance tracks at most one window of type TWindow. ShowOrActivate either reuses the
 * tracked window or builds, owns and shows a new one. The window's Closed event, or Close(),
 * clears the field, so the next call builds a fresh window. The field is read and written without
 * locking, so calls are expected on the WPF UI thread.
 */
using System;
using System.Windows;
using IXNENO.UI.Windows;

namespace IXNENO.Core.Revit;

/// <summary>
/// Opens a modeless WPF window at most once and gives later button clicks a handle to it.
///
/// Captures nothing from Revit. A window built as the closure field of a command's Execute pinned the
/// UIDocument - and through it every Revit Document the command had opened - for as long as the
/// window stayed open.
/// </summary>
public sealed class SingleWindow<TWindow> where TWindow : Window
{
    /// <summary>
    /// Null means no window is open. It is set only in ShowOrActivate and cleared on close.
    /// </summary>
    private TWindow? _window;

    /// <summary>True while the window is on screen. Cleared by the window's own Closed event.</summary>
    public bool IsOpen => _window != null;

    /// <summary>The current instance, or null. For the occasional message that has to reach back into it - use sparingly.</summary>
    public TWindow? Current => _window;

    /// <summary>
    /// Bring the window forward if it is already open; otherwise build one with <paramref name="factory"/>,
    /// own it to Revit so it stays above <paramref name="ownerHandle"/> without being modal, and show it.
    /// </summary>
    public void ShowOrActivate(Func<TWindow> factory, IntPtr ownerHandle)
    {
        if (_window != null)
        {
            // Activate alone does not restore a minimised window, so the state is reset first.
            if (_window.WindowState == WindowState.Minimized)
                _window.WindowState = WindowState.Normal;
            _window.Activate();
            return;
        }

        // The factory is called only when no window is tracked. If it throws, _window stays null
        // and the next click tries again.
        _window = factory();
        WindowOwner.Attach(_window, ownerHandle);
        // The handler captures this SingleWindow, not Revit objects, so the closed window can be
        // released once the field is cleared.
        _window.Closed += (_, _) =>
        {
            // Only ever reached on the UI thread - WPF raises Closed there - so no lock is needed.
            _window = null;
        };
        _window.Show();
    }

    /// <summary>Close the open window, if any, and forget it, so button handlers cannot drift out of step with the window's lifetime.</summary>
    public void Close()
    {
        _window?.Close();
        // Cleared here as well as in the Closed handler, so the field is null after Close()
        // returns.
        _window = null;
    }
}
