/*
 * Supplies the planning-envelope tool's descriptor through IIxnenoTool: its identity and display
 * strings, its icon names, and the command and availability types. Every member is a constant or
 * an expression-bodied getter, so each read returns the same value and the class holds no state.
 */
using System;
using IXNENO.Core.Modules;
using IXNENO.Tool.Commands;

namespace IXNENO.Tool
{
    /// <summary>
    /// The IXNENO module: generates a planning envelope from boundary lines,
    /// using IXNENO, AHIRB Mixed Housing or THAB rules per boundary line.
    /// </summary>
    public sealed class IxnenoTool : IIxnenoTool
    {
        /// <summary>The feature key for IXNENO (IXNENO / AHIRB / THAB).</summary>
        public const string FeatureKey = "ixneno";
        public const string DisplayName = "IXNENO";

        public string Id => "ixneno.planning-envelope";

        public string PanelName => "Massing";

        /// <summary>
        /// The button text reuses DisplayName, so renaming that constant changes the button label
        /// as well.
        /// </summary>
        public string ButtonText => DisplayName;

        public string ToolTip =>
            "IXNENO: generate a planning envelope (height in relation to boundary) from boundary lines, using IXNENO, AHIRB Mixed Housing or THAB rules per line.";

        public string LongDescription =>
            "IXNENO. Select a closed loop of property / model / detail lines (or pick them after clicking), set a vertical limit and inward angle per boundary segment, and generate a terrain-following DirectShape mass trimmed by an optional maximum-height plane.";

        public string IconLabel => "HB";

        public string IconResourceBase => "planning_envelope";

        /// <summary>
        /// These are Type values rather than instances, so IxnenoCommand and IxnenoAvailability are
        /// only named here.
        /// </summary>
        public Type CommandType => typeof(IxnenoCommand);

        public Type AvailabilityType => typeof(IxnenoAvailability);
    }
}
