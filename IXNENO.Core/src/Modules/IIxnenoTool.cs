using System;

namespace IXNENO.Core.Modules;

/// <summary>
/// One ribbon button. The ribbon builder reads these to create the commands; to add a command, write
/// one of these in your module's assembly and register it.
/// </summary>
public interface IIxnenoTool
{
    /// <summary>Stable identifier, e.g. "ixneno.audit". Used for internal class names; keep it short.</summary>
    string Id { get; }

    /// <summary>Panel heading on the IXNENO tab. Tools with the same heading share one panel.</summary>
    string PanelName { get; }

    /// <summary>Button label. Revit shows roughly ten characters across; the rest is cut.</summary>
    string ButtonText { get; }

    /// <summary>One line, shown while hovering the button.</summary>
    string ToolTip { get; }

    /// <summary>Fuller description shown in the button's help panel. May be empty.</summary>
    string LongDescription { get; }

    /// <summary>Text on the placeholder icon (two characters fit comfortably: "AU", "RV"...).</summary>
    string IconLabel { get; }

    /// <summary>
    /// Base name of embedded PNGs to use as the button icon, without extension. The builder asks for
    /// <c>{base}_32.png</c> (large) and <c>{base}_16.png</c> (small); if either is missing it falls
    /// back to the placeholder for that size.
    /// </summary>
    string IconResourceBase { get; }

    /// <summary>The <c>IExternalCommand</c> Revit should instantiate.</summary>
    Type CommandType { get; }

    /// <summary>
    /// A type implementing <c>IExternalCommandAvailability</c>, or null to always enable the button.
    /// Use one to grey tools out outside a document, on views they cannot run in, or without a selection.
    /// </summary>
    Type? AvailabilityType { get; }
}
