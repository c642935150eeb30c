/*
 * Save, export and delete actions for height rules, run from a host window that owns every dialog.
 * Each action asks for a name or a choice, checks it, confirms before replacing or deleting, then
 * writes through RuleCatalog, logs and tells the user. Any cancel or failure returns early with
 * nothing written. SaveLocal and Delete return what the host needs to refresh its list. The passed
 * rule gets its new Name and Source as soon as the name dialog is accepted, so a later cancel
 * still leaves them on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using IXNENO.Core.Logging;
using IXNENO.Tool.Models;
using IXNENO.UI;

namespace IXNENO.Tool.UI;

/// <summary>
/// Save-rule actions shared by the openings window and the room window - save the current rule inside
/// the tool, save it as a file, save several rules as a pack. Each takes the window to own the
/// dialogs and the rule the user has set up, and returns what the host needs to update its checklist.
/// </summary>
internal static class RuleActions
{
    private const string Title = "IXNENO - Planning Envelope";

    /// <summary>
    /// Replaces every character that file names cannot hold with an underscore, e.g. "A/B" becomes
    /// "A_B"; only the suggested file name passes through it.
    /// </summary>
    private static string SafeFile(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    /// <summary>Saves the current rule inside the tool for anyone here to use; returns the saved name.</summary>
    public static string SaveLocal(Window owner, RuleDef def, string currentRuleName)
    {
        // Pre-fill with the name already in use - open the saved rule, change a number, save under the
        // same name - and give a renamed rule a clearly different default so it does not look like an overwrite.
        string suggested = RuleCatalog.UserRules.Any(u => u.Name == currentRuleName) ? currentRuleName
                           : (currentRuleName == null || currentRuleName == "Custom" || currentRuleName == "Stepped (custom)")
                               ? "My rule" : currentRuleName + " (mine)";
        // RuleCatalog.CheckName runs inside the dialog, so OK only returns a name that passed it.
        var naming = new NameDialog("Save rule", "Name for this rule. It will appear in the Rule list of every row, and is kept for next time:", suggested)
        {
            Owner = owner,
            Validate = RuleCatalog.CheckName
        };
        if (naming.ShowDialog() != true) return null;
        def.Name = naming.Value;
        def.Source = "Saved by you";
        // Replacing an existing saved rule needs explicit consent; declining writes nothing.
        if (RuleCatalog.UserRules.Any(u => u.Name == def.Name) &&
            !Dialogs.Confirm(owner, $"A rule called \"{def.Name}\" already exists. Replace it?", Title)) return null;
        if (!RuleCatalog.SaveUser(def, out string msg, out string path))
        {
            Dialogs.Warn(owner, msg, Title); return null;
        }
        // Reloads the saved rules so UserRules includes the one just written before the host
        // rebuilds its list.
        RuleCatalog.LoadUser();
        Log.Info($"IXNENO: rule '{def.Name}' saved to {path}.");
        Dialogs.Info(owner, $"Rule \"{def.Name}\" saved.\n\n{path}", Title);
        return def.Name;
    }

    /// <summary>Saves the current rule to a .hirbrule file anywhere, for an email or a shared folder.</summary>
    public static void SaveFile(Window owner, RuleDef def, string currentRuleName)
    {
        // The placeholder names "Custom" and "Stepped (custom)" count as no name, so the dialog
        // offers "My rule" instead.
        bool hasName = currentRuleName != null && currentRuleName != "Custom" && currentRuleName != "Stepped (custom)";
        var naming = new NameDialog("Save rule as a file", "Name for this rule (the file is called the same):", hasName ? currentRuleName : "My rule")
        {
            Owner = owner,
            Validate = RuleCatalog.CheckName
        };
        if (naming.ShowDialog() != true) return;
        def.Name = naming.Value;
        def.Source = "Saved by you";
        // Step problems stop the save before the file picker opens, and the user sees the
        // validator's message.
        if (def.Stepped && !def.Steps.Validate(out string stepProblem))
        {
            Dialogs.Warn(owner, stepProblem, Title); return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "Save rule as a file",
            FileName = SafeFile(def.Name) + ".hirbrule",
            DefaultExt = ".hirbrule",
            AddExtension = true,
            Filter = "IXNENO rule (*.hirbrule)|*.hirbrule"
        };
        if (dlg.ShowDialog(owner) != true) return;
        if (!RuleCatalog.SaveRuleFile(dlg.FileName, def, out string msg))
        {
            Dialogs.Warn(owner, msg, Title); return;
        }
        Log.Info($"IXNENO: rule '{def.Name}' written to {dlg.FileName}.");
        Dialogs.Info(owner, $"Rule file saved.\n\n{dlg.FileName}\n\nOthers load it with Import rules.", Title);
    }

    /// <summary>Saves several rules into one .hirbpack file.</summary>
    public static void SavePack(Window owner, RuleDef current)
    {
        var pick = new PackDialog(current, "") { Owner = owner };
        if (pick.ShowDialog() != true) return;
        // The first chosen rule whose steps fail stops the whole pack, and its name goes in front
        // of the message.
        foreach (var r in pick.Chosen)
        {
            if (r.Stepped && !r.Steps.Validate(out string stepProblem))
            {
                Dialogs.Warn(owner, $"\"{r.Name}\": {stepProblem}", Title); return;
            }
        }
        var dlg = new SaveFileDialog
        {
            Title = "Save rule pack",
            FileName = SafeFile(pick.PackName) + ".hirbpack",
            DefaultExt = ".hirbpack",
            AddExtension = true,
            Filter = "IXNENO rule pack (*.hirbpack)|*.hirbpack"
        };
        if (dlg.ShowDialog(owner) != true) return;
        // Unnamed rules get a generic name only after a file is chosen, and the name is set on the
        // rule objects themselves.
        foreach (var r in pick.Chosen) if (r.Name == null) r.Name = DefaultName(r);
        if (!RuleCatalog.SavePackFile(dlg.FileName, pick.PackName, null, pick.Chosen, out string msg))
        {
            Dialogs.Warn(owner, msg, Title); return;
        }
        Log.Info($"IXNENO: rule pack '{pick.PackName}' ({pick.Chosen.Count} rules) written to {dlg.FileName}.");
        Dialogs.Info(owner, $"Pack \"{pick.PackName}\" saved with {pick.Chosen.Count} rule(s).\n\n{dlg.FileName}\n\nOthers load it with Import rules.", Title);
    }

    private static string DefaultName(RuleDef r) => r.Stepped ? "Stepped rule" : "Sloping rule";

    /// <summary>
    /// Deletes the saved rule the user has; the confirm names how many rows use it. Returns true when
    /// something was deleted, so the host can redraw its rule list. The host clears its own selection.
    /// </summary>
    public static bool Delete(Window owner, RuleDef def, string currentRuleName)
    {
        // Looks first for a saved rule with the current name, then for one matching the rule's
        // contents.
        var target = RuleCatalog.UserRules.FirstOrDefault(u => u.Name == currentRuleName)
                     ?? RuleCatalog.FindUserMatching(def);
        if (target == null)
        {
            // Built-in names get their own message; any other unmatched profile is treated as
            // unsaved.
            Dialogs.Info(owner,
                RuleCatalog.IsBuiltInName(currentRuleName ?? "")
                    ? "This is a built-in preset, so it cannot be deleted. Only rules you saved or imported can be."
                    : "This profile is not a saved rule, so there is nothing to delete. Pick a saved rule in the row's Rule list, then open Edit profile.", Title);
            return false;
        }
        if (!Dialogs.Confirm(owner,
                $"Delete the saved rule \"{target.Name}\"?\n\nRows already using it keep their values.", Title))
            return false;
        // If the catalog cannot delete, its message is shown and nothing is reported as deleted.
        if (!RuleCatalog.DeleteUser(target.Name, out string msg))
        {
            Dialogs.Warn(owner, msg, Title); return false;
        }
        Log.Info($"IXNENO: rule '{target.Name}' deleted.");
        // True only after a delete succeeds.
        return true;
    }
}
