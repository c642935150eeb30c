/*
 * Thin wrappers over the WPF MessageBox so every part of the add-in shows its messages the same
 * way: one call per kind (information, warning, error, yes/no question) with "IXNENO" as the
 * default title. A null owner shows the box unowned instead of throwing.
 */
using System.Windows;

namespace IXNENO.UI;

/// <summary>Standard message boxes for the add-in's windows.</summary>
public static class Dialogs
{
    private const string DefaultTitle = "IXNENO";

    /// <summary>Shows an information message with an OK button.</summary>
    public static void Info(Window owner, string message, string title = DefaultTitle)
        => Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>Shows a warning with an OK button.</summary>
    public static void Warn(Window owner, string message, string title = DefaultTitle)
        => Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>Shows an error with an OK button.</summary>
    public static void Error(Window owner, string message, string title = DefaultTitle)
        => Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>Asks a Yes/No question; returns true only for Yes.</summary>
    public static bool Confirm(Window owner, string message, string title = DefaultTitle)
        => Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private static MessageBoxResult Show(Window owner, string message, string title,
                                         MessageBoxButton buttons, MessageBoxImage image)
    {
        title ??= DefaultTitle;
        return owner == null
            ? MessageBox.Show(message, title, buttons, image)
            : MessageBox.Show(owner, message, title, buttons, image);
    }
}
