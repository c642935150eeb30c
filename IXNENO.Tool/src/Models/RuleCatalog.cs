/*
 * Keeps one catalogue of height-to-boundary rules: a fixed built-in list created once, plus a user
 * list that LoadUser rebuilds from the JSON files in the user folder. ReadRuleFile turns a file
 * into parsed rules plus per-rule problems. FromJson parses and checks each rule, and ToDto and
 * ToJson write a rule back in the same shape. Save, import and delete all write files first and
 * then call LoadUser, so the in-memory user list always mirrors the folder. Names are the lookup
 * key throughout and double as file names, which is why CheckName limits their characters and
 * refuses built-in names.
 */
using IXNENO.Core.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace IXNENO.Tool.Models
{
    // The full list of rules — built-in ones and the user's own, with their loading and saving
    public static class RuleCatalog
    {
        /// <summary>
        /// Built-in rule names; NamesFor and MatchStepped use them directly, so renaming one
        /// changes what those lists and matches return.
        /// </summary>
        public const string QldRule     = "QDC MP1.1 side/rear";
        public const string SteppedCustom = "Stepped (custom)";

        //.hirbrule file — one rule; a file of several rules is a "pack" ({format, version, rules:[...]}).
        public const string RuleExt = ".hirbrule";
        public const string PackExt = ".hirbpack";

        /// <summary>
        /// Built once when the class is first used and never changed afterwards; only _user varies
        /// at run time.
        /// </summary>
        private static readonly List<RuleDef> BuiltIn = BuildBuiltIn();
        /// <summary>
        /// Never edited in place: LoadUser swaps in a whole new list, so a reader holds either the
        /// old list or the new one, never a half-built one.
        /// </summary>
        private static List<RuleDef> _user = new List<RuleDef>();   // loaded from %LocalAppData%\IXNENO\rules
        /// <summary>
        /// Case-insensitive reading lets keys such as "Name" or "Vertical" fill the lowercase DTO
        /// properties; indented output keeps saved files readable.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };

        private static List<RuleDef> BuildBuiltIn()
        {
            var list = new List<RuleDef>();

            // Takes the numbers from IxnenoRules' preset table under the same name, so these four
            // names must stay in step with that table.
            void Num(string name, string source)
            {
                IxnenoRules.TryGetPreset(name, out var p);
                list.Add(new RuleDef { Name = name, Region = "New Zealand", Source = source, BuiltIn = true, Numbers = p });
            }

            Num("IXNENO Standard",      "NZ medium density residential standard, height in relation to boundary");
            Num("AHIRB Mixed Housing","Auckland Unitary Plan, Mixed Housing zones");
            Num("THAB first 20 m",    "Auckland Unitary Plan, Terrace Housing and Apartment Buildings, first 20 m");
            Num("THAB beyond 20 m",   "Auckland Unitary Plan, Terrace Housing and Apartment Buildings, beyond 20 m");
            // Encodes the source text as rows: up to 4.5 m high the setback is 1.5 m, up to 7.5 m
            // it is 2.0 m, then a Repeat row adds 0.5 m for every further 3 m band; the offset is
            // 0.
            list.Add(new RuleDef { Name = QldRule, Region = "Australia – Queensland", BuiltIn = true,
                Source = "Queensland Development Code MP1.1 / MP1.2 (side and rear boundaries: 1.5 m to 4.5 m, 2 m to 7.5 m, then 0.5 m more for every 3 m or part of it)",
                Steps = new StepProfile(new[] { new StepRow(StepKind.Step, 4.5, 1.5), new StepRow(StepKind.Step, 7.5, 2.0), new StepRow(StepKind.Repeat, 3.0, 0.5) }, 0.0) });
            // Starting profile for a user's own stepped rule; MatchStepped skips it, so no profile
            // is ever reported as this rule.
            list.Add(new RuleDef { Name = SteppedCustom, Region = "Any region", BuiltIn = true,
                Source = "Your own stepped profile",
                Steps = new StepProfile(new[] { new StepRow(StepKind.Step, 10.0, 2.0) }, 0.0) });
            return list;
        }

        // User rules loaded from the rules folder.
        public static IReadOnlyList<RuleDef> UserRules => _user;

        public static RuleDef Find(string name)
        {
            // Built-ins are searched first, so a user rule can never shadow one; the compare is
            // exact and case-sensitive.
            if (string.IsNullOrEmpty(name)) return null;
            return BuiltIn.FirstOrDefault(r => r.Name == name) ?? _user.FirstOrDefault(r => r.Name == name);
        }

        // True for any name the user may not use for their own rule: built-ins plus "Custom".
        public static bool IsBuiltInName(string name)
            => name == "Custom" || BuiltIn.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        // Name of a stepped rule whose profile equals this one (built-ins are checked before user rules).
        public static string MatchStepped(StepProfile p)
        {
            // A null profile matches nothing.
            if (p == null) return null;
            // Built-ins are tried before user rules, so a profile equal to the Queensland rows is
            // named as the Queensland rule even if a user saved the same rows.
            var r = BuiltIn.FirstOrDefault(x => x.Stepped && x.Name != SteppedCustom && x.Steps.RowsEqual(p))
                 ?? _user.FirstOrDefault(x => x.Stepped && x.Steps.RowsEqual(p));
            return r?.Name;
        }

        // Name of a user numbers rule equal to these numbers (the rise and edge angle included), or null
        public static string MatchUserNumbers(double vertical, double offset, double angle, double rise, double angle2)
            => _user.FirstOrDefault(r => !r.Stepped && r.Numbers != null
                && Nearly(r.Numbers.Vertical, vertical) && Nearly(r.Numbers.Offset, offset)
                && Nearly(r.Numbers.Angle, angle) && Nearly(r.Numbers.Rise, rise) && Nearly(r.Numbers.Angle2, angle2))?.Name;

        /// <summary>
        /// Absolute tolerance of 1e-6, so 2.5 and 2.5000004 count as equal, while 2.5 and 2.50001
        /// do not.
        /// </summary>
        internal static bool Nearly(double a, double b) => Math.Abs(a - b) < 1e-6;

        // The rule new users see first: the New Zealand standard.
        public static string DefaultRule() => "IXNENO Standard";

        /// <summary>
        /// The picker list runs in this order: preset names except "Custom", the Queensland rule,
        /// "Stepped (custom)", user rules, then any extra names from inUse, with "Custom" always
        /// last.
        /// </summary>
        public static List<string> NamesFor(IEnumerable<string> inUse = null)
        {
            var names = new List<string>();
            // "Custom" is held back here so that it can be appended once at the end.
            names.AddRange(IxnenoRules.Names.Where(n => n != "Custom"));
            names.Add(QldRule);
            names.Add(SteppedCustom);
            foreach (var r in _user)
                if (!names.Contains(r.Name)) names.Add(r.Name);
            if (inUse != null)
                foreach (var n in inUse)
                    if (!string.IsNullOrEmpty(n) && n != "Custom" && !names.Contains(n)) names.Add(n);
            names.Add("Custom");
            return names;
        }

        // Stored outside the add-in folder, so that IXNENO updates do not remove the user's own rules.
        public static string UserFolder
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXNENO", "rules");

        // ------------------------------------------------------------------
        // User rules: a .hirbrule file holds one rule, a .hirbpack file holds several.
        // Both are plain JSON:
        // { "name": "…", "kind": "sloping", "source": "…",
        //   "vertical": 12.0, "offset": 2.5, "angle": 45, "rise": 40 }
        // { "name": "…", "kind": "stepped", "offset_from_line": 1,
        //   "steps": [ { "type": "Step", "height": 4.5, "value": 1.5 } ] }
        // A pack is the same with "rules": [ …, … ] instead. Only "name" is required.
        // ------------------------------------------------------------------

        private sealed class RuleDto
        {
            /// <summary>
            /// Property names are lowercase so that they serialise to the same keys the file format
            /// uses; any number missing from a file reads as 0.
            /// </summary>
            public string name { get; set; }
            public string kind { get; set; }
            public string source { get; set; }
            public double vertical { get; set; }
            public double offset { get; set; }
            public double angle { get; set; }
            public double rise { get; set; }
            public double angle2 { get; set; }
            /// <summary>
            /// ToDto sets it only from a profile that keeps its offset after folding (a first
            /// Slope); a 0 is left out of written files, as the offset is folded into the rows.
            /// </summary>
            [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
            public double offset_from_line { get; set; }
            /// <summary>
            /// The pack a single rule file belongs to. ToPackJson clears it, and ReadRuleFile
            /// replaces it with the pack's own name.
            /// </summary>
            public string pack { get; set; }
            public List<StepDto> steps { get; set; }
        }

        private sealed class StepDto
        {
            public string type { get; set; }
            public double height { get; set; }
            public double value { get; set; }
        }

        private sealed class PackDto
        {
            /// <summary>
            /// Written by ToPackJson but never checked on reading; ReadRuleFile treats any object
            /// with a "rules" array as a pack.
            /// </summary>
            public string format { get; set; }
            public int version { get; set; }
            public string name { get; set; }
            public string description { get; set; }
            public List<RuleDto> rules { get; set; }
        }
        /// <summary>
        /// The "kind" written here is what FromJson later tests: "stepped" selects step rows, and
        /// any other value is read as a numbers rule.
        /// </summary>
        private static RuleDto ToDto(RuleDef def)
        {
            var dto = new RuleDto
            {
                name = def.Name,
                source = def.Source,
                pack = def.Pack,
                kind = def.Stepped ? "stepped" : "sloping"
            };
            if (def.Stepped)
            {
                // Saved with the offset folded in, so the file reads as it is drawn
                var p = def.Steps.Clone();
                p.FoldOffset();
                dto.offset_from_line = p.Offset;
                // Kind.ToString writes the enum name, such as "Step" or "Repeat", which FromJson
                // reads back with a case-insensitive Enum.TryParse.
                dto.steps = p.Rows.Select(r => new StepDto { type = r.Kind.ToString(), height = r.Height, value = r.Value }).ToList();
            }
            else if (def.Numbers != null)
            {
                // A numbers rule with null Numbers skips this block and is written with every
                // number at 0.
                dto.vertical = def.Numbers.Vertical;
                dto.offset = def.Numbers.Offset;
                dto.angle = def.Numbers.Angle;
                dto.rise = def.Numbers.Rise;
                dto.angle2 = def.Numbers.Angle2;
            }
            return dto;
        }

        public static string ToJson(RuleDef def) => JsonSerializer.Serialize(ToDto(def), JsonOptions);

        /// <summary>
        /// Writes format "ixneno-rule-pack", version 1, the pack name and description, then each rule
        /// through the same ToDto as single rule files.
        /// </summary>
        public static string ToPackJson(string packName, string description, IEnumerable<RuleDef> rules)
            => JsonSerializer.Serialize(new PackDto
            {
                format = "ixneno-rule-pack",
                version = 1,
                name = packName,
                description = description,
                //A rule records its pack in the file; the pack file repeats that for every rule, so leave
                //it out here — the pack name comes from the pack's own "name" field
                rules = rules.Select(r => { var d = ToDto(r); d.pack = null; return d; }).ToList()
            }, JsonOptions);

        //Reads one rule (a {name, steps} or {name, vertical, ...} file); validated to the same bounds as
        //the wizard. The returned rule is not bound to any document.
        public static RuleDef FromJson(string json, out string error)
        {
            // On success error stays null; on every failure the method returns null and error
            // holds the reason.
            error = null;
            try
            {
                var dto = JsonSerializer.Deserialize<RuleDto>(json, JsonOptions);
                // The name is the only required field; a blank or whitespace name is refused.
                if (dto == null || string.IsNullOrWhiteSpace(dto.name)) { error = "the rule has no name"; return null; }

                // Every parsed rule is put in region "My rules"; the name is trimmed, and a blank
                // pack becomes null.
                var def = new RuleDef { Name = dto.name.Trim(), Source = dto.source, Region = "My rules", Pack = string.IsNullOrWhiteSpace(dto.pack) ? null : dto.pack.Trim() };
                // A missing or unknown kind falls through to a numbers rule.
                if (string.Equals(dto.kind, "stepped", StringComparison.OrdinalIgnoreCase))
                {
                    var rows = new List<StepRow>();
                    // A missing "steps" list becomes empty, and Validate then decides whether an
                    // empty profile is allowed.
                    foreach (var s in dto.steps ?? new List<StepDto>())
                    {
                        // A null or unrecognised type stops the whole rule; the match ignores
                        // case.
                        if (!Enum.TryParse(s.type, true, out StepKind k))
                        { error = $"unknown step type '{s.type}'"; return null; }
                        rows.Add(new StepRow(k, s.height, s.value));
                    }
                    def.Steps = new StepProfile(rows, dto.offset_from_line);
                    // Folding here mirrors ToDto, which writes folded rows, so a save followed by
                    // a load gives the same rows and offset.
                    def.Steps.FoldOffset();      // the steps are measured from the setback line
                    if (!def.Steps.Validate(out error)) return null;
                }
                else
                {
                    def.Numbers = new IxnenoRules.Preset { Vertical = dto.vertical, Offset = dto.offset, Angle = dto.angle, Rise = dto.rise, Angle2 = dto.angle2 };
                    // Only the two angles are range-checked, and 0 and 90 are both allowed;
                    // vertical, offset and rise are accepted as given.
                    if (dto.angle < 0 || dto.angle > 90 || dto.angle2 < 0 || dto.angle2 > 90) { error = "angles must be between 0 and 90"; return null; }
                }
                return def;
            }
            catch (Exception ex) { error = ex.Message; return null; }
        }

        // One rule file checked on its own, across all its rules — the rules that parsed, and the
        // thing that stopped the file itself.
        public sealed class RuleFile
        {
            /// <summary>
            /// Error and Problems differ: Error means nothing in the file could be used, while
            /// Problems lists rules refused inside a file that was otherwise read.
            /// </summary>
            public string Path;                 // file on disk
            public string PackName;             // the pack's own name ({"name": …}); file name for a single rule file
            public string Description;          // the pack file's own description, if it has one
            public string Error;                // the file could not be read at all
            public bool IsPack;
            /// <summary>
            /// Falls back to the file name without its extension when no pack name was found.
            /// </summary>
            public string DisplayName => PackName ?? System.IO.Path.GetFileNameWithoutExtension(Path);
            public List<RuleDef> Rules = new List<RuleDef>();             // the rules that parsed
            public List<string> Problems = new List<string>();            // and why the others were refused
        }

        // Reads a .hirbrule or .hirbpack file: one rule, or a "rules" list of them. A faulty rule in a
        // pack is recorded as a problem and the other rules of the file are still read.
        public static RuleFile ReadRuleFile(string path)
        {
            var result = new RuleFile { Path = path };
            try
            {
                var text = File.ReadAllText(path);
                using (var doc = JsonDocument.Parse(text))
                {
                    var root = doc.RootElement;
                    // The "rules" key must be an array on an object root; anything else is handed
                    // to FromJson whole as a single rule.
                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("rules", out var rulesEl) && rulesEl.ValueKind == JsonValueKind.Array)
                    {
                        //A pack: {"format":"ixneno-rule-pack","name":…,"rules":[ … ]}
                        result.IsPack = true;
                        // Uses the trimmed "name" string when present and not blank, otherwise the
                        // file name without its extension.
                        result.PackName = (root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(n.GetString()))
                            ? n.GetString().Trim() : System.IO.Path.GetFileNameWithoutExtension(path);
                        if (root.TryGetProperty("description", out var d) && d.ValueKind == JsonValueKind.String) result.Description = d.GetString();

                        int i = 0;
                        foreach (var rule in rulesEl.EnumerateArray())
                        {
                            i++;
                            // Each array element is re-serialised and sent through FromJson, so
                            // pack rules get exactly the same checks as single files.
                            var def = FromJson(rule.GetRawText(), out var err);
                            // Numbering starts at 1, so the message matches the rule's position as
                            // a person counts it.
                            if (def == null) result.Problems.Add($"rule {i}: {err}");
                            else { def.Pack = result.PackName; result.Rules.Add(def); }
                        }
                    }
                    else
                    {
                        //A single rule, written at the level of the file
                        var def = FromJson(text, out var err);
                        // For a single rule file a parse failure is the file's Error, not a
                        // Problem, so LoadUser and Import skip the whole file.
                        if (def == null) result.Error = err;
                        else { result.Rules.Add(def); if (!string.IsNullOrWhiteSpace(def.Pack)) result.PackName = def.Pack; }
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers a missing or locked file and JSON that cannot be parsed at all.
                result.Error = ex.Message;
            }
            return result;
        }

        // LOADS EVERY RULE FILE IN THE FOLDER
        public static void LoadUser(string folder = null)
        {
            // Built up separately and assigned at the end, so the catalogue never holds a
            // half-loaded list.
            var loaded = new List<RuleDef>();
            try
            {
                folder = folder ?? UserFolder;
                if (Directory.Exists(folder))
                {
                    //Loose .json files are accepted too, so the old once-per-rule exports still load
                    foreach (var file in Directory.GetFiles(folder).Where(x => x.EndsWith(".json", StringComparison.OrdinalIgnoreCase) || x.EndsWith(RuleExt, StringComparison.OrdinalIgnoreCase) || x.EndsWith(PackExt, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        var rf = ReadRuleFile(file);
                        if (rf.Error != null) { Log.Warn($"IXNENO: rule file '{System.IO.Path.GetFileName(file)}' skipped: {rf.Error}"); continue; }

                        foreach (var problem in rf.Problems) Log.Warn($"IXNENO: in '{System.IO.Path.GetFileName(file)}', {problem}");

                        foreach (var def in rf.Rules)
                        {
                            // Built-in names are compared ignoring case, while names already
                            // loaded are compared exactly.
                            if (IsBuiltInName(def.Name) || loaded.Any(l => l.Name == def.Name))
                            { Log.Warn($"IXNENO: rule '{def.Name}' in '{System.IO.Path.GetFileName(file)}' skipped: the name is already used."); continue; }
                            // Records the source file so that DeleteUser can find rules that live
                            // in a pack or under a file name different from the rule name.
                            def.FilePath = file;
                            loaded.Add(def);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("IXNENO: could not read the rules folder. " + ex.Message);
            }
            // Also runs after a failure or a missing folder, leaving only what loaded; that is an
            // empty list when the folder does not exist.
            _user = loaded;
        }

        // Name rules: the name is also the file name, so characters not allowed in file names are refused.
        // Returns null if the name is usable, otherwise a message for the user
        public static string CheckName(string raw)
        {
            // Null is treated as empty, and the length limit applies after trimming.
            var name = (raw ?? "").Trim();
            if (name.Length == 0 || name.Length > 60) return "The name must be 1 to 60 characters.";
            // The platform list is combined with a fixed set, so "Site A/B" or "Rule?" is refused
            // on any system.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
             || name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
                                          return "The name cannot contain any of these characters:  \\ / : * ? \" < > |";
            // Case-insensitive, so "ixneno standard" is refused just like "IXNENO Standard".
            if (IsBuiltInName(name))     return $"\"{name}\" is the name of a built-in rule. Please choose another name.";
            return null;
        }

        public static bool SaveUser(RuleDef def, out string error, out string path, string folder = null)
        {
            error = null;
            path  = null;
            // The trimmed name sets the file name; the rule written to the file is the one passed
            // in.
            var name = (def.Name ?? "").Trim();                 // a pasted space is not a different name

            error = CheckName(name);
            if (error != null) return false;

            // Only stepped rules are validated here; numbers rules are written as they are.
            if (def.Stepped && !def.Steps.Validate(out error)) return false;

            try
            {
                folder = folder ?? UserFolder;
                Directory.CreateDirectory(folder);
                // Always "<name>.json", so "My rule" is written to "...\IXNENO\rules\My rule.json",
                // replacing any file with that name. _user is not reloaded here.
                path = Path.Combine(folder, name + ".json");
                File.WriteAllText(path, ToJson(def));
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not save the rule: " + ex.Message;
                return false;
            }
        }

        /// The rule already saved by the same values, or null. Used to offer only a NEW name, so the
        /// same numbers cannot end up saved several times under different names.
        public static RuleDef FindUserMatching(RuleDef def)
        {
            // Stepped rules match on their rows; numbers rules match on all five numbers within
            // Nearly's tolerance.
            if (def == null) return null;
            if (def.Stepped)
                return _user.FirstOrDefault(r => r.Stepped && r.Steps.RowsEqual(def.Steps));
            var p = def.Numbers;
            if (p == null) return null;
            var name = MatchUserNumbers(p.Vertical, p.Offset, p.Angle, p.Rise, p.Angle2);
            // The name was just found in _user, so First always finds the rule.
            return name == null ? null : _user.First(r => r.Name == name);
        }

        // Saves ONE rule to a chosen file; no name check and no load, the caller puts the saved file
        // in the import list
        public static bool SaveRuleFile(string path, RuleDef def, out string error)
        {
            error = null;
            // Writes the rule to the given path with no name check and overwrites any existing
            // file.
            try { File.WriteAllText(path, ToJson(def)); return true; }
            catch (Exception ex) { error = "Could not save the file: " + ex.Message; return false; }
        }

        // Writes the chosen rules to one pack file
        public static bool SavePackFile(string path, string packName, string description, IEnumerable<RuleDef> rules, out string error)
        {
            error = null;
            // A null rule list becomes empty and is then refused like an empty selection.
            var list = rules?.ToList() ?? new List<RuleDef>();
            if (string.IsNullOrWhiteSpace(packName)) { error = "Give the pack a name."; return false; }
            if (list.Count == 0) { error = "Choose at least one rule."; return false; }
            try { File.WriteAllText(path, ToPackJson(packName.Trim(), description, list)); return true; }
            catch (Exception ex) { error = "Could not save the file: " + ex.Message; return false; }
        }

        // Names that an import would overwrite — already among the user rules or as a file in the
        // user folder. The caller asks before it goes ahead.
        public static List<string> ExistingNames(IEnumerable<RuleFile> files, string folder = null)
        {
            folder = folder ?? UserFolder;
            // A name counts if it is a loaded user rule or if "<name>.json" exists, which also
            // catches a file in the folder that failed to load.
            return files.SelectMany(f => f.Rules).Select(r => r.Name).Distinct()
                        .Where(n => _user.Any(u => u.Name == n) || File.Exists(Path.Combine(folder, n + ".json"))).ToList();
        }

        //Saves files the user picked into the user folder (existing names are replaced only when asked),
        //then re-reads the whole folder
        public static ImportSummary Import(IEnumerable<RuleFile> files, bool replaceExisting, string folder = null)
        {
            var summary = new ImportSummary();
            folder = folder ?? UserFolder;
            foreach (var rf in files)
            {
                // An unreadable file is skipped whole with its reason; its per-rule problems still
                // go into Skipped below.
                if (rf.Error != null) { summary.Skipped.Add(Path.GetFileName(rf.Path) + ": " + rf.Error); continue; }

                foreach (var problem in rf.Problems) summary.Skipped.Add(Path.GetFileName(rf.Path) + ", " + problem);

                foreach (var def in rf.Rules)
                {
                    // Rules from outside files are checked here, because a name must also work as
                    // a file name.
                    var nameError = CheckName(def.Name);
                    if (nameError != null) { summary.Skipped.Add(def.Name + ": " + nameError); continue; }

                    bool exists = _user.Any(u => u.Name == def.Name) || File.Exists(Path.Combine(folder, def.Name + ".json"));
                    if (exists && !replaceExisting) { summary.Skipped.Add(def.Name + ": already in your list"); continue; }

                    // Each imported rule becomes its own "<name>.json", so the rules of a pack are
                    // stored as separate files that keep the pack name in their "pack" field. A
                    // replaced rule that lived in another file (a pack, another name) leaves it.
                    var oldFile = _user.FirstOrDefault(u => u.Name == def.Name)?.FilePath;
                    if (!SaveUser(def, out var err, out var newFile, folder)) { summary.Skipped.Add(def.Name + ": " + err); continue; }
                    if (oldFile != null && !string.Equals(Path.GetFullPath(oldFile), Path.GetFullPath(newFile), StringComparison.OrdinalIgnoreCase)) DeleteUser(def.Name, out _, folder);
                    (exists ? summary.Replaced : summary.Added).Add(def.Name);
                }
            }
            // Reloads once after every file is written, so the user list matches the folder again.
            LoadUser(folder);
            return summary;
        }

        public sealed class ImportSummary
        {
            public List<string> Added = new List<string>();
            public List<string> Replaced = new List<string>();
            public List<string> Skipped = new List<string>();
            /// <summary>
            /// Counts only rules that were written; skipped entries are not included.
            /// </summary>
            public int Total => Added.Count + Replaced.Count;
        }
        public static bool DeleteUser(string name, out string error, string folder = null)
        {
            error = null;
            try
            {
                folder = folder ?? UserFolder;
                // Built-in names are refused, ignoring case, before any file is touched.
                if (IsBuiltInName(name)) { error = "Built-in presets cannot be deleted."; return false; }
                // Prefers the file the rule was loaded from; otherwise it tries "<name>.json" in
                // the folder.
                var file = _user.FirstOrDefault(u => u.Name == name)?.FilePath ?? Path.Combine(folder, name + ".json");
                if (!File.Exists(file)) { error = "The file of this rule was not found."; return false; }

                var rf = ReadRuleFile(file);
                // A pack that still holds other rules, refused ones included, is rewritten without
                // this rule, keeping its name and description; a single rule file, or a pack
                // holding only this rule, is deleted.
                if (rf.IsPack && rf.Rules.Count + rf.Problems.Count > 1)
                {
                    //A pack holds several rules — remove this one and keep the rest of the pack as written
                    var pack = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file));
                    var rules = pack["rules"].AsArray();
                    foreach (var r in rules.Where(r => FromJson(r?.ToJsonString(), out _)?.Name == name).ToList()) rules.Remove(r);
                    File.WriteAllText(file, pack.ToJsonString(JsonOptions));
                }
                else File.Delete(file);
                // Reloads so the deleted rule leaves the in-memory list as well.
                LoadUser(folder);
                return true;
            }
            catch (Exception ex) { error = "Could not delete the rule: " + ex.Message; return false; }
        }
    }
}
