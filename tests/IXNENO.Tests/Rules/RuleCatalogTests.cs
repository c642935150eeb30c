/*
 * Exercises RuleCatalog's user-rule storage: saving and loading, exporting and importing single
 * rules and packs, name checks, and deletion from a rule's own file or from inside a pack. Each
 * test works in folders from the UserRulesScope base class: Dir for the user rules, which starts
 * absent, and Root for files outside it. RuleCatalog.UserRules is read statically, and the
 * collection attribute keeps these tests from running in parallel with the others in the rules
 * collection.
 */
using IXNENO.Tool.Models;
using Xunit;

namespace IXNENO.Tests.Rules;

[Collection(RulesCollection.Name)]
public sealed class RuleCatalogTests : UserRulesScope
{
    /// <summary>
    /// Sloping builds a rule from preset numbers. Its vertical default of 3 is the value the clash
    /// tests compare against.
    /// </summary>
    static RuleDef Sloping(string name, double vertical = 3) => new()
    { Name = name, Numbers = new IxnenoRules.Preset { Vertical = vertical, Offset = 1, Angle = 40, Rise = 2, Angle2 = 30 } };

    /// <summary>
    /// Stepped builds a rule from a row spec such as "S4:1 R2:0.5" through the base class's Profile
    /// helper, with an optional starting offset.
    /// </summary>
    static RuleDef Stepped(string name, string rows = "S4:1 R2:0.5", double offset = 0) => new()
    { Name = name, Steps = Profile(rows, offset) };

    string Write(string file, string json)
    {
        // Dir may not exist yet (SaveUserRefusesBadRules checks that it stays absent), so Write
        // creates it before placing a hand-written file there.
        Directory.CreateDirectory(Dir);
        var path = Path.Combine(Dir, file);
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>
    /// Outside places files under Root rather than in the user-rules folder Dir.
    /// </summary>
    string Outside(string file) => Path.Combine(Root, file);

    // Job: a sloping and a stepped rule saved in the folder load back as they were; the stepped
    // rule's 0.5 m setback comes back folded into its Step row, and one starting with a Slope keeps it.
    [Fact]
    public void SavedRulesLoadBack()
    {
        // SaveUser reports failure through its bool and error text, which Assert.True prints if
        // the save fails. The returned path lets FilePath be compared after reloading.
        Assert.True(RuleCatalog.SaveUser(Sloping("Site slope"), out var e1, out var path, Dir), e1);
        Assert.True(RuleCatalog.SaveUser(Stepped("Site steps", offset: 0.5), out var e2, out _, Dir), e2);
        Assert.True(RuleCatalog.SaveUser(Stepped("Site ramp", "L4:2 S6:2", 0.5), out var e3, out _, Dir), e3);
        // LoadUser rebuilds UserRules from the folder. The names come back in alphabetical order,
        // not in save order.
        RuleCatalog.LoadUser(Dir);

        Assert.Equal(new[] { "Site ramp", "Site slope", "Site steps" }, RuleCatalog.UserRules.Select(r => r.Name));
        var slope = RuleCatalog.Find("Site slope");
        Assert.Equal((3.0, 1.0, 40.0, 2.0, 30.0, path),
            (slope.Numbers.Vertical, slope.Numbers.Offset, slope.Numbers.Angle, slope.Numbers.Rise, slope.Numbers.Angle2, slope.FilePath));
        var steps = RuleCatalog.Find("Site steps").Steps;
        // Worked example: "S4:1" with a 0.5 offset comes back as "S4:1.5" with offset 0, because
        // the setback is added to the first Step's value. The ramp's first row is not a Step, so
        // its 0.5 offset stays separate.
        Assert.Equal((0.0, "S4:1.5 R2:0.5"), (steps.Offset, Spec(steps)));
        var ramp = RuleCatalog.Find("Site ramp").Steps;
        Assert.Equal((0.5, "L4:2 S6:2"), (ramp.Offset, Spec(ramp)));
    }

    // A rule file and a pack exported anywhere import into the folder; pack rules keep the pack's name.
    [Fact]
    public void ExportedFileAndPackImport()
    {
        Assert.True(RuleCatalog.SaveRuleFile(Outside("one.hirbrule"), Sloping("One"), out var e1), e1);
        // The pack name " Site pack " is trimmed when read back, as the PackName assertion shows.
        Assert.True(RuleCatalog.SavePackFile(Outside("p.hirbpack"), " Site pack ", "two rules",
            new[] { Sloping("Two", 4), Stepped("Three") }, out var e2), e2);

        var files = new[] { RuleCatalog.ReadRuleFile(Outside("one.hirbrule")), RuleCatalog.ReadRuleFile(Outside("p.hirbpack")) };
        Assert.Equal((true, "Site pack", "two rules"), (files[1].IsPack, files[1].PackName, files[1].Description));
        // This imports without replacing into Dir. Added follows the order of the files and of the
        // rules within the pack. The lone rule's Pack is empty, while the pack's rules carry its
        // trimmed name.
        var summary = RuleCatalog.Import(files, false, Dir);

        Assert.Equal(new[] { "One", "Two", "Three" }, summary.Added);
        Assert.Empty(summary.Skipped);
        Assert.Equal(new[] { "One:", "Three:Site pack", "Two:Site pack" },
            RuleCatalog.UserRules.Select(r => r.Name + ":" + r.Pack).OrderBy(s => s));
        Assert.Equal(4, RuleCatalog.Find("Two").Numbers.Vertical);
        Assert.Equal("S4:1 R2:0.5", Spec(RuleCatalog.Find("Three").Steps));
    }

    [Theory]
    [InlineData(" ", "Give the pack a name.", 1)]
    [InlineData("Pack", "Choose at least one rule.", 0)]
    public void SavePackFileNeedsANameAndRules(string pack, string expected, int count)
    {
        // Each case fails one check: a blank name with one rule, or a named pack with zero rules.
        // Neither writes a file.
        Assert.False(RuleCatalog.SavePackFile(Outside("p.hirbpack"), pack, null, Enumerable.Repeat(Sloping("A"), count), out var error));
        Assert.Equal(expected, error);
        Assert.False(File.Exists(Outside("p.hirbpack")));
    }

    // A name already in the list is replaced only when asked, even where it lives in a pack (whose
    // other rules stay); otherwise it is kept and reported.
    [Theory]
    [InlineData(true, 5.0, false)]
    [InlineData(true, 5.0, true)]
    [InlineData(false, 3.0, false)]
    public void ImportReplacesOrKeepsClashingNames(bool replace, double expectedVertical, bool inPack)
    {
        // Sets up an existing "Mine" at vertical 3, either alone or in pack "Old" beside "Kept".
        // The imported pack brings "Mine" at vertical 5 plus "New".
        if (inPack) Write("a.hirbpack", RuleCatalog.ToPackJson("Old", null, new[] { Sloping("Mine", 3), Sloping("Kept") }));
        else RuleCatalog.SaveUser(Sloping("Mine", 3), out _, out _, Dir);
        RuleCatalog.LoadUser(Dir);
        RuleCatalog.SavePackFile(Outside("p.hirbpack"), "P", null, new[] { Sloping("Mine", 5), Sloping("New") }, out _);
        var files = new[] { RuleCatalog.ReadRuleFile(Outside("p.hirbpack")) };

        // ExistingNames reports the clash before anything is written; only "Mine" clashes.
        Assert.Equal(new[] { "Mine" }, RuleCatalog.ExistingNames(files, Dir));
        var summary = RuleCatalog.Import(files, replace, Dir);

        Assert.Equal(new[] { "New" }, summary.Added);
        Assert.Equal(replace ? new[] { "Mine" } : new string[0], summary.Replaced);
        Assert.Equal(replace ? new string[0] : new[] { "Mine: already in your list" }, summary.Skipped);
        // Vertical 5 means the imported copy won and 3 means the old one stayed. Single shows that
        // replacing leaves exactly one "Mine", and "Kept" surviving shows that only the clashing
        // rule left the old pack.
        Assert.Equal(expectedVertical, RuleCatalog.Find("Mine").Numbers.Vertical);
        Assert.Single(RuleCatalog.UserRules, r => r.Name == "Mine");
        Assert.Equal(inPack, RuleCatalog.Find("Kept") != null);
    }

    // Each bad file or rule is reported on its own; the good rule beside them still comes in.
    [Fact]
    public void ImportReportsBadFilesAndRulesOneByOne()
    {
        // Apart from Good, each rule in the pack fails a different check. The checks are an
        // unknown step type, an angle over 90, a Step row lower than the one before it (the
        // lowercase "step" type itself is accepted), and a name matching a built-in rule in
        // another case.
        var files = new[]
        {
            Write("broken.hirbrule", "{ not json"),
            Write("noname.hirbrule", """{ "vertical": 3 }"""),
            Write("pack.hirbpack", """
                { "name": "P", "rules": [
                  { "name": "Good", "vertical": 3, "angle": 45 },
                  { "name": "Ramp", "kind": "stepped", "steps": [ { "type": "Ramp", "height": 4, "value": 1 } ] },
                  { "name": "Steep", "angle": 95 },
                  { "name": "Down", "kind": "stepped", "steps": [ { "type": "step", "height": 4, "value": 1 }, { "type": "Step", "height": 3, "value": 2 } ] },
                  { "name": "ixneno standard", "vertical": 2 } ] }
                """),
        }.Select(RuleCatalog.ReadRuleFile).ToList();

        // Problems come back in file order. Pack rules are numbered from 1, so Ramp is "rule 2".
        // The built-in name clash is reported under the rule's own name rather than the pack and
        // index.
        var summary = RuleCatalog.Import(files, false, Path.Combine(Root, "target"));

        Assert.Equal(new[] { "Good" }, summary.Added);
        // Only the file-name prefix is checked, not the parser's message for the broken JSON.
        Assert.StartsWith("broken.hirbrule: ", summary.Skipped[0]);
        Assert.Equal(new[]
        {
            "noname.hirbrule: the rule has no name",
            "pack.hirbpack, rule 2: unknown step type 'Ramp'",
            "pack.hirbpack, rule 3: angles must be between 0 and 90",
            "pack.hirbpack, rule 4: Row 2: the height (3 m) must be above the previous row (4 m).",
            "ixneno standard: \"ixneno standard\" is the name of a built-in rule. Please choose another name.",
        }, summary.Skipped.Skip(1));
    }

    // A rule in its own file takes the file with it; a rule in a pack leaves the rest of the pack.
    [Fact]
    public void DeleteRemovesTheRuleFromItsFileOrPack()
    {
        RuleCatalog.SaveUser(Sloping("Alone"), out _, out var alone, Dir);
        var pack = Path.Combine(Dir, "p.hirbpack");
        RuleCatalog.SavePackFile(pack, "P", "kept", new[] { Sloping("A"), Stepped("B") }, out _);
        RuleCatalog.LoadUser(Dir);

        // Deleting "Alone" removes its whole file. Deleting "A" rewrites the pack, keeping its
        // name, description and "B".
        Assert.True(RuleCatalog.DeleteUser("Alone", out var e1, Dir), e1);
        Assert.False(File.Exists(alone));
        Assert.True(RuleCatalog.DeleteUser("A", out var e2, Dir), e2);
        var left = RuleCatalog.ReadRuleFile(pack);
        Assert.Equal(("P", "kept", "B"), (left.PackName, left.Description, string.Join(",", left.Rules.Select(r => r.Name))));
        Assert.Equal(new[] { "B" }, RuleCatalog.UserRules.Select(r => r.Name));

        // Deleting the last rule of a pack removes the pack file and leaves UserRules empty.
        Assert.True(RuleCatalog.DeleteUser("B", out var e3, Dir), e3);
        Assert.False(File.Exists(pack));
        Assert.Empty(RuleCatalog.UserRules);
    }

    // Rules of a pack that were refused on loading stay in it, whichever rule is deleted.
    [Fact]
    public void DeleteKeepsThePacksRefusedRules()
    {
        // Steep is refused on load, yet each deletion rewrites the pack with it still inside. Its
        // problem text renumbers from rule 2 to rule 1 once A is gone.
        var pack = Write("p.hirbpack", """{ "name": "P", "rules": [ { "name": "A" }, { "name": "Steep", "angle": 95 }, { "name": "B" } ] }""");
        RuleCatalog.LoadUser(Dir);
        // Left lists the pack's loadable rule names followed by its problem texts, so one string
        // shows both.
        string Left() { var f = RuleCatalog.ReadRuleFile(pack); return string.Join(",", f.Rules.Select(r => r.Name).Concat(f.Problems)); }

        Assert.True(RuleCatalog.DeleteUser("A", out var e1, Dir), e1);
        Assert.Equal("B,rule 1: angles must be between 0 and 90", Left());
        Assert.True(RuleCatalog.DeleteUser("B", out var e2, Dir), e2);
        // Unlike a pack whose rules are all deleted, this file still exists after B goes, because
        // the refused rule is still in it.
        Assert.Equal("rule 1: angles must be between 0 and 90", Left());
    }

    [Theory]
    [InlineData("THAB First 20 m", "Built-in presets cannot be deleted.")]
    [InlineData("Nowhere", "The file of this rule was not found.")]
    public void DeleteRefusesBuiltInAndMissingRules(string name, string expected)
    {
        // Built-in names get their own refusal, and an unknown name gets the file-not-found
        // message.
        RuleCatalog.LoadUser(Dir);
        Assert.False(RuleCatalog.DeleteUser(name, out var error, Dir));
        Assert.Equal(expected, error);
    }

    /// <summary>
    /// A blank or null name fails the 1-to-60 length check just like a 61-character one. Any of the
    /// listed path characters is refused, as are names of built-in rules.
    /// </summary>
    [Theory]
    [InlineData("  Site A  ", null)]
    [InlineData("   ", "The name must be 1 to 60 characters.")]
    [InlineData(null, "The name must be 1 to 60 characters.")]
    [InlineData("123456789012345678901234567890123456789012345678901234567890x", "The name must be 1 to 60 characters.")]
    [InlineData("Site A/B", "The name cannot contain any of these characters:  \\ / : * ? \" < > |")]
    [InlineData("Rule?", "The name cannot contain any of these characters:  \\ / : * ? \" < > |")]
    [InlineData("stepped (CUSTOM)", "\"stepped (CUSTOM)\" is the name of a built-in rule. Please choose another name.")]
    [InlineData("Custom", "\"Custom\" is the name of a built-in rule. Please choose another name.")]
    public void CheckNameRefusesUnusableNames(string? name, string? expected)
        => Assert.Equal(expected, RuleCatalog.CheckName(name));

    // SaveUser checks the name and a stepped rule's rows before it writes anything.
    [Theory]
    [InlineData("IXNENO Standard", "S4:1", "\"IXNENO Standard\" is the name of a built-in rule. Please choose another name.")]
    [InlineData("Mine", "R2:0.5", "Start with a Step row: a Repeat row needs a step before it.")]
    public void SaveUserRefusesBadRules(string name, string rows, string expected)
    {
        // SaveUser refuses before writing: Dir is never created, as the last assertion checks.
        Assert.False(RuleCatalog.SaveUser(Stepped(name, rows), out var error, out _, Dir));
        Assert.Equal(expected, error);
        Assert.False(Directory.Exists(Dir));
    }
}
