/*
 * Describes one rule set for listing: its numbers or stepped profile, and where it came from.
 * Stepped is true whenever Steps is set.
 */
namespace IXNENO.Tool.Models;

public sealed class RuleDef
{
    public string Name { get; set; }
    public string Region { get; set; }
    public string Source { get; set; }
    public bool BuiltIn { get; set; }
    public IxnenoRules.Preset Numbers { get; set; }
    public StepProfile Steps { get; set; }
    public bool Stepped => Steps != null;

    public string Pack { get; set; }
    public string FilePath { get; set; }

    /// <summary>
    /// The pack and source parts appear only when they are not blank.
    /// </summary>
    public string NoteText =>
        (string.IsNullOrWhiteSpace(Pack) ? "" : "From the rule pack \"" + Pack + "\". ") +
        (string.IsNullOrWhiteSpace(Source) ? "" : Source + ". ") +
        "A guide only: check the current rules with your council.";
}
