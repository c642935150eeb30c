/*
 * Gives every add-in window the same title-bar icon. The icon is drawn once by IconFactory and
 * reused; any failure leaves the window with its default icon, because a missing icon must never
 * stop a window from opening.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace IXNENO.UI.Icons;

/// <summary>Applies the shared IXNENO icon to a window.</summary>
public static class WindowIcon
{
    // Frozen, so one instance can serve every window.
    private static ImageSource _icon;

    /// <summary>Sets <paramref name="window"/>'s Icon to the IXNENO icon. Never throws.</summary>
    public static void Apply(Window window)
    {
        if (window == null) return;
        try
        {
            _icon ??= IconFactory.Create("IX", IconFactory.Accent, 32);
            window.Icon = _icon;
        }
        catch (Exception)
        {
            // Cosmetic only: keep the default icon.
        }
    }
}
