/*
 * Describes the max-height tool as a fixed set of IIxnenoTool properties: its id, its panel, button
 * and tooltip texts, its icon names, and the command and availability types behind it.
 */
using System;
using IXNENO.Core.Modules;
using IXNENO.Tool.Commands;

namespace IXNENO.Tool
{
    public sealed class IxnenoMaxHeightTool : IIxnenoTool
    {
        public const string DisplayName = "IXNENO Max Height";

        /// <summary>
        /// This id differs from IxnenoTool's id, although both tools sit in the same Massing panel.
        /// </summary>
        public string Id => "ixneno.max-height";

        public string PanelName => "Massing";

        public string ButtonText => "Max Height";

        public string ToolTip => "Max Height: generate only the maximum-height surface (terrain lifted by the max height) inside a closed boundary.";

        public string LongDescription =>
            "Select a closed loop of lines and a maximum height. Generates just the max-height surface, following the terrain, as thin solids that override and cut in sections.";

        public string IconLabel => "MH";

        public string IconResourceBase => "max_height";

        public Type CommandType => typeof(IxnenoMaxHeightCommand);

        public Type AvailabilityType => typeof(IxnenoMaxHeightAvailability);
    }
}
