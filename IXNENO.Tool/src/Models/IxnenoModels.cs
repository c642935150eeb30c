/*
 * Defines two small enums: the shape of a generated step and the dashboard's workflow mode.
 */
namespace IXNENO.Tool.Models;

/// <summary>
/// Kind of a generated step: a flat <c>Step</c>, a <c>Slope</c> ramp, or a <c>Repeat</c> continuation.
/// </summary>
public enum StepKind
{
    Step,
    Slope,
    Repeat,
}

/// <summary>
/// Which IXNENO workflow a dashboard run executes.
/// </summary>
public enum IxnenoMode
{
    Standard,
    MaxHeight
}
