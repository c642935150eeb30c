/*
 * Holds one picked boundary curve together with the editable rule values shown in its form row,
 * and keeps the rule name, the five numbers and any step profile consistent as the user edits.
 * Choosing a Rule loads that rule's numbers through ApplyNumbers, or a copy of its steps, with
 * _applying stopping the resulting setter calls from renaming the row. Editing a number by hand
 * goes through AfterEdit, which drops any steps and renames the row to whichever rule the numbers
 * now match. The Std flags compare each number with the current rule and are re-raised after every
 * change.
 */
using Autodesk.Revit.DB;
using IXNENO.Tool.Engine;
using System;
using System.Globalization;
using IXNENO.UI.Mvvm;

namespace IXNENO.Tool.Models
{
    /// <summary>One boundary segment, the form row it is shown in, and its IXNENO rule
    /// values.</summary>
    public sealed class SegmentRow : ObservableObject
    {
        private bool _flip;
        // Guards the cascade while one value pushes another or sets a slope.
        private bool _applying;
        /// <summary>
        /// Null means a single slope described by the five number fields; when set, it is a copy
        /// owned by this row, never the caller's or the catalogue's profile.
        /// </summary>
        private StepProfile? _steps;
        private string _definition = SegmentValueRules.DefaultDefinition;

        public bool DefaultInwardLeft { get; set; } = true;

        public SegmentRow(int index, Curve curve)
        {
            // ID is one-based for display: index 0 gives "1".
            ID = (index + 1).ToString(CultureInfo.InvariantCulture);
            CurveObj = curve;
            // Revit curve lengths are in feet, and 0.3048 converts them to metres: a 10 ft line is
            // 3.048 m and LengthStr shows "3.05".
            LengthMetres = curve.Length * 0.3048;

            // Only the plan X and Y of the two end points are kept, and they stay in Revit's
            // internal feet, unlike the length.
            var p0 = curve.GetEndPoint(0);
            var p1 = curve.GetEndPoint(1);
            StartX = p0.X;
            StartY = p0.Y;
            EndX = p1.X;
            EndY = p1.Y;
        }

        /// <summary>The definition number applied to this frontage, from 1 to 10.</summary>
        public string Definition
        {
            get => _definition;
            set => SetField(ref _definition, SegmentValueRules.NormaliseDefinition(value));
        }

        public string ID { get; }
        public double LengthMetres { get; }
        public string LengthStr => SegmentValueRules.FormatLength(LengthMetres);
        public Curve CurveObj { get; }

        public double StartX { get; }
        public double StartY { get; }
        public double EndX { get; }
        public double EndY { get; }

        private string _rule = "IXNENO Standard";
        /// <summary>The named rule this segment follows, or Custom.</summary>
        public string Rule
        {
            get => _rule;
            set
            {
                // A null value changes nothing; the notification makes a bound view read the
                // unchanged rule back.
                if (value is null)
                {
                    OnPropertyChanged(nameof(Rule));
                    return;
                }

                // A name is known if it is one of the IxnenoRules names or RuleCatalog finds it; any
                // other name is stored as "Custom", and the else branch below still clears any
                // steps.
                var builtIn = Array.IndexOf(IxnenoRules.Names, value) >= 0;
                var def = RuleCatalog.Find(value);
                var known = builtIn || def != null;
                _rule = known ? value : "Custom";

                // Apply the named rule's own values and shape. The rule not only names
                // values, it carries a shape: a stepped rule brings its steps along.
                if (def != null && def.Stepped)
                {
                    // The ! means a stepped definition is expected to carry Steps; the clone keeps
                    // later edits to this row out of the catalogue's profile.
                    _steps = def.Steps!.Clone();
                }
                else
                {
                    _steps = null;
                    // A catalogue definition's own numbers take priority over a IxnenoRules preset
                    // of the same name.
                    if (def?.Numbers is { } n) ApplyNumbers(n);
                    else if (IxnenoRules.TryGetPreset(_rule, out var p)) ApplyNumbers(p);
                }
                RaiseRule();
            }
        }

        private void ApplyNumbers(IxnenoRules.Preset p)
        {
            // The values go through the normal setters, so they are normalised, but _applying
            // makes each AfterEdit return at once, so the row is not renamed by a partial match
            // while the five values change one at a time. Callers raise the rule and Std
            // notifications afterwards.
            _applying = true;
            VerticalHeight = p.Vertical.ToString("0.00", CultureInfo.InvariantCulture);
            Offset = p.Offset.ToString("0.00", CultureInfo.InvariantCulture);
            Angle = p.Angle.ToString("0.##", CultureInfo.InvariantCulture);
            Rise = p.Rise.ToString("0.00", CultureInfo.InvariantCulture);
            Angle2 = p.Angle2.ToString("0.##", CultureInfo.InvariantCulture);
            _applying = false;
        }

        /// <summary>This segment's step profile, or null when it is a single slope.</summary>
        public StepProfile? Steps => _steps;
        public bool IsStepped => _steps != null;

        /// <summary>Switch the segment to a slope given by its numbers, which clears any
        /// steps. The matching named rule is found, so "pick a rule" remains the way
        /// every slope is set.</summary>
        public void SetSlope(IxnenoRules.Preset p)
        {
            // Steps are cleared first so that AfterEdit, running with _applying false, re-matches
            // the name from the new numbers as a hand edit would; with _steps already null
            // AfterEdit raises no step notifications, hence the three calls after it.
            _steps = null;
            ApplyNumbers(p);
            AfterEdit();
            OnPropertyChanged(nameof(Steps));
            OnPropertyChanged(nameof(IsStepped));
            OnPropertyChanged(nameof(StepsSummary));
        }

        /// <summary>Plain language summary of the steps, e.g. "to 2 m: 1 m"; empty for a slope.</summary>
        public string StepsSummary => _steps?.Summary() ?? "";

        /// <summary>Replace this segment's steps, and let the name describe them.</summary>
        public void ApplySteps(StepProfile profile)
        {
            // The profile is cloned so the caller can go on editing its own copy; the name becomes
            // the catalogue's matching stepped rule, or "Stepped (custom)" when none matches.
            _steps = profile.Clone();
            _rule = RuleCatalog.MatchStepped(_steps) ?? "Stepped (custom)";
            RaiseRule();
        }

        // Like the rule itself, these follow the rule.
        public string RuleTag
        {
            get
            {
                // Both custom labels are caught before the catalogue lookup; any name the
                // catalogue does not hold also reads as Custom, and otherwise BuiltIn decides
                // between Preset and Mine.
                if (_rule == "Custom" || _rule == "Stepped (custom)") return "Custom";
                var d = RuleCatalog.Find(_rule);
                return d == null ? "Custom" : d.BuiltIn ? "Preset" : "Mine";
            }
        }

        /// <summary>
        /// The generic note is used whenever RuleCatalog.Find returns null or the entry's note is
        /// null.
        /// </summary>
        public string RuleNote => RuleCatalog.Find(_rule)?.NoteText
            ?? "Your own values. A guide only: check the current rules with your council.";

        private void RaiseRule()
        {
            OnPropertyChanged(nameof(Rule));
            OnPropertyChanged(nameof(IsAlt));
            OnPropertyChanged(nameof(Family));
            OnPropertyChanged(nameof(Steps));
            OnPropertyChanged(nameof(IsStepped));
            OnPropertyChanged(nameof(StepsSummary));
            OnPropertyChanged(nameof(RuleTag));
            OnPropertyChanged(nameof(RuleNote));
            // A new rule changes what each value is compared with, so the Std flags are refreshed
            // even when no number changed.
            RaiseStd();
        }

        public bool IsAlt => IxnenoRules.IsAlternative(_rule);
        public string Family => IxnenoRules.Family(_rule);

        // Editing a number adopts the rule whose values the numbers now match.
        private string _verticalHeight = SegmentValueRules.DefaultVerticalHeight;
        public string VerticalHeight
        {
            get => _verticalHeight;
            // AfterEdit runs after every assignment, whatever SetField does, so the name and flags
            // are checked again each time.
            set { SetField(ref _verticalHeight, SegmentValueRules.NormaliseVerticalHeight(value)); AfterEdit(); }
        }

        private string _offset = SegmentValueRules.DefaultOffset;
        public string Offset
        {
            get => _offset;
            set { SetField(ref _offset, SegmentValueRules.NormaliseMetres(value)); AfterEdit(); }
        }

        private string _angle = SegmentValueRules.DefaultAngle;
        public string Angle
        {
            get => _angle;
            set { SetField(ref _angle, SegmentValueRules.NormaliseAngle(value)); AfterEdit(); }
        }

        private string _rise = SegmentValueRules.DefaultRise;
        public string Rise
        {
            get => _rise;
            set { SetField(ref _rise, SegmentValueRules.NormaliseMetres(value)); AfterEdit(); }
        }

        private string _angle2 = SegmentValueRules.DefaultAngle2;
        public string Angle2
        {
            get => _angle2;
            set { SetField(ref _angle2, SegmentValueRules.NormaliseAngle(value)); AfterEdit(); }
        }

        private string _maxHeight = SegmentValueRules.DefaultMaxHeight;
        public string MaxHeight
        {
            get => _maxHeight;
            // MaxHeight is not one of the five matched numbers, so changing it never renames the
            // row or drops its steps; only the Std flags are refreshed.
            set { SetField(ref _maxHeight, SegmentValueRules.NormaliseMaxHeight(value)); RaiseStd(); }
        }

        /// <summary>
        /// Flip is a plain flag that affects neither the rule nor the Std flags.
        /// </summary>
        public bool Flip
        {
            get => _flip;
            set => SetField(ref _flip, value);
        }

        // Standard = matches the named rule's value for that number.
        public bool VerticalStd => Std("Vertical", _verticalHeight);
        public bool OffsetStd => Std(nameof(Offset), _offset);
        public bool AngleStd => Std(nameof(Angle), _angle);
        public bool RiseStd => Std(nameof(Rise), _rise);
        public bool Angle2Std => Std(nameof(Angle2), _angle2);
        public bool MaxHeightStd => Std(nameof(MaxHeight), _maxHeight);

        private bool Std(string column, string text)
        {
            // Text that does not parse, such as a half-typed value, is never standard.
            return SegmentValueRules.TryParseNumber(text, out var value)
                && IxnenoRules.IsStandard(_rule, column, value);
        }

        // A value being typed is not yet a rule: nothing is renamed until all five
        // parse, and then the name follows the values (or Custom when they make
        // no rule). Every number is checked together, so one rule sharing a vertical
        // height with another cannot rename the segment a row early.
        private void AfterEdit()
        {
            // During ApplyNumbers this returns before touching steps, name or flags; ApplyNumbers'
            // callers refresh those themselves.
            if (_applying) return;

            // Hand-editing a number cancels the steps, as it cancels a named rule:
            // the numbers say what the feed will carry, and the labels catch up.
            if (_steps != null)
            {
                _steps = null;
                OnPropertyChanged(nameof(Steps));
                OnPropertyChanged(nameof(IsStepped));
                OnPropertyChanged(nameof(StepsSummary));
            }

            // Each parse reads the stored, already-normalised text, so the numbers matched are the
            // clamped ones.
            if (SegmentValueRules.TryParseNumber(_verticalHeight, out var v) &&
                SegmentValueRules.TryParseNumber(_offset, out var o) &&
                SegmentValueRules.TryParseNumber(_angle, out var a) &&
                SegmentValueRules.TryParseNumber(_rise, out var r) &&
                SegmentValueRules.TryParseNumber(_angle2, out var a2))
            {
                var matched = IxnenoRules.Match(v, o, a, r, a2);
                // Built-in rules are tried first, and the user's catalogue is asked only when
                // IxnenoRules answers "Custom"; a null answer there keeps "Custom", so a user rule
                // with the same numbers as a built-in one is never chosen here.
                if (matched == "Custom")
                    matched = RuleCatalog.MatchUserNumbers(v, o, a, r, a2) ?? matched;
                // Rule notifications fire only when the name changes, but RaiseStd below runs
                // regardless because the compared values have changed.
                if (matched != _rule)
                {
                    _rule = matched;
                    OnPropertyChanged(nameof(Rule));
                    OnPropertyChanged(nameof(IsAlt));
                    OnPropertyChanged(nameof(Family));
                    OnPropertyChanged(nameof(RuleTag));
                    OnPropertyChanged(nameof(RuleNote));
                }
            }

            RaiseStd();
        }

        private void RaiseStd()
        {
            OnPropertyChanged(nameof(VerticalStd));
            OnPropertyChanged(nameof(OffsetStd));
            OnPropertyChanged(nameof(AngleStd));
            OnPropertyChanged(nameof(RiseStd));
            OnPropertyChanged(nameof(Angle2Std));
            OnPropertyChanged(nameof(MaxHeightStd));
        }
    }
}
