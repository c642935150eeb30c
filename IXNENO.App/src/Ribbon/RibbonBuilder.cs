/*
 * Builds the add-in's ribbon tab. It first creates the Account panel with the Licence and About
 * buttons. It then adds one button for each registered tool, in a panel named by that tool, and
 * queues a tint for each panel the first time it is created. Finally it hands the queued tints to
 * PanelTint. A failure while adding one tool is logged and skipped, so the other tools still get
 * buttons.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using IXNENO.Core.Logging;
using IXNENO.Core.Modules;
using IXNENO.UI.Icons;

namespace IXNENO.App.Ribbon;

internal static class RibbonBuilder
{
    public const string TabName = "IXNENO";
    private const string AccountPanel = "Account";
    private const int LargeIcon = 32;

    // One help URL covers the whole tab.
    private const string HelpUrl = "https://envelope-tools.example/tutorials/";

    public static void Build(UIControlledApplication app)
    {
        // Revit throws ArgumentException when the tab already exists; swallowing it lets a
        // repeated load reuse the existing tab.
        try { app.CreateRibbonTab(TabName); }
        catch (Autodesk.Revit.Exceptions.ArgumentException) { /* Tab already exists from a previous load. */ }

        // Used only for the Account buttons, whose commands live in this assembly; tool buttons
        // use their own command type's assembly location.
        var assemblyLocation = Assembly.GetExecutingAssembly().Location;
        var accountColor = System.Windows.Media.Color.FromRgb(0xDC, 0xE0, 0xE5);
        var toolColor = System.Windows.Media.Color.FromRgb(0xCF, 0xE6, 0xF7);

        // --- Account & settings actions (always shown) -------------------------
        var account = GetOrCreatePanel(app, AccountPanel);
        PanelTint.Add(TabName, account, accountColor);
        account.AddItem(WithHelp(new PushButtonData("ixneno.licence", "Licence", assemblyLocation,
            typeof(Commands.LicenceCommand).FullName!)
        {
            ToolTip = "Activate, view or release your IXNENO licence.",
            LargeImage = IconFactory.Create("L", IconFactory.Slate, LargeIcon),
            Image = IconFactory.Create("L", IconFactory.Slate, 16),
            AvailabilityClassName = typeof(Commands.AccountAvailability).FullName!
        }));
        account.AddItem(WithHelp(new PushButtonData("ixneno.about", "About", assemblyLocation,
            typeof(Commands.AboutCommand).FullName!)
        {
            ToolTip = "Version, support and log location.",
            LargeImage = IconFactory.Create("i", IconFactory.Slate, LargeIcon),
            Image = IconFactory.Create("i", IconFactory.Slate, 16),
            AvailabilityClassName = typeof(Commands.AccountAvailability).FullName!
        }));

        // --- Tools, each in its own panel, drawn from the registered catalog ---
        // A tool's panel gets a highlight the first time it is created (i.e. for
        // each NEW tool type). Additional tools in an existing panel share it.
        var newPanel = false;
        foreach (var tool in ToolRegistry.All)
        {
            try
            {
                // Evaluated before GetOrCreatePanel so the check sees whether the panel existed.
                // If two tools share a PanelName, the first gets true and the second false, so the
                // panel is queued for tinting once.
                newPanel = !app.GetRibbonPanels(TabName).Any(p => p.Name == tool.PanelName);
                var panel = GetOrCreatePanel(app, tool.PanelName);
                if (newPanel) PanelTint.Add(TabName, panel, toolColor);

                // Explicit Large/Small (loaded by name from the assembly) when the module
                // ships them; otherwise the drawn IconFactory fallback.
                var button = new PushButtonData(
                    tool.Id, tool.ButtonText, tool.CommandType.Assembly.Location, tool.CommandType.FullName!)
                {
                    ToolTip = tool.ToolTip,
                    LongDescription = tool.LongDescription,
                    LargeImage = LoadIcon(tool, LargeIcon.ToString())
                                 ?? IconFactory.Create(tool.IconLabel, IconFactory.Accent, LargeIcon),
                    Image = LoadIcon(tool, "16")
                            ?? IconFactory.Create(tool.IconLabel, IconFactory.Accent, 16),
                };
                // Without an availability type, Revit's default availability applies to the
                // button.
                if (tool.AvailabilityType != null)
                    button.AvailabilityClassName = tool.AvailabilityType.FullName!;
                // WithHelp changes the button data in place, so its return value can be ignored
                // here.
                WithHelp(button);
                panel.AddItem(button);
            }
            catch (Exception ex)
            {
                Log.Error($"Ribbon: failed to add tool {tool.Id}.", ex);
            }
        }

        // Called after every panel has been queued, so one pass and one Idling subscription cover
        // them all.
        PanelTint.Apply(app);
    }

    /// <summary>Per-button help: F1 opens the tutorials page.</summary>
    private static PushButtonData WithHelp(PushButtonData data)
    {
        data.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, HelpUrl));
        return data;
    }

    /// <summary>Loads an explicitly designed ribbon icon from the module's assembly.
    /// Soft by design: any miss returns null and the caller keeps the drawn
    /// IconFactory fallback.</summary>
    private static ImageSource? LoadIcon(IIxnenoTool tool, string size)
    {
        // A tool with a null or empty resource base skips the lookup and gets the drawn icon.
        if (string.IsNullOrEmpty(tool.IconResourceBase)) return null;
        try
        {
            // For a resource base "M.Icons.Height" and size "32", this gives
            // "M.Icons.Height_32.png", searched in the assembly of the tool's command type.
            var name = tool.IconResourceBase + "_" + size + ".png";
            using var stream = tool.CommandType.Assembly.GetManifestResourceStream(name);
            if (stream == null) { Log.Warn($"Ribbon: icon resource '{name}' not found for {tool.Id}."); return null; }
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole image during EndInit, so the stream can be disposed when the
            // method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex)
        {
            Log.Warn($"Ribbon: could not load icon for {tool.Id}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Finds an existing panel by name or creates it, so repeated names share one panel.
    /// </summary>
    private static RibbonPanel GetOrCreatePanel(UIControlledApplication app, string name) =>
        app.GetRibbonPanels(TabName).FirstOrDefault(p => p.Name == name)
        ?? app.CreateRibbonPanel(TabName, name);
}
