/*
 * Backs a modal dialog that edits a stepped rule as a table of rows, each a kind (Step, Slope or
 * Repeat), a height and a value. StepRowVm holds each row as plain text and builds a readable
 * sentence for it, and the dialog keeps the rows in one collection bound to the grid. Any row
 * edit, added or removed row, canvas resize or Loaded event runs Refresh, which parses the table,
 * lets StepProfile.Validate judge it, shows the first error, enables OK only when valid and
 * redraws. The add, remove and click handlers only change rows and selection; the redraw follows
 * from the change events.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using IXNENO.Tool.Models;

namespace IXNENO.Tool.UI;

/// <summary>A row prepared for the grid. Text only, so anything can be typed.</summary>
public sealed class StepRowVm : IXNENO.UI.Mvvm.ObservableObject
{
    public string KindName
    {
        get => _kind;
        // Each setter also announces Meaning, because that read-only column is computed from all
        // three fields and would otherwise keep stale text.
        set { SetField(ref _kind, value); OnPropertyChanged(nameof(Meaning)); }
    } private string _kind = "Step";

    public string Height
    {
        get => _height;
        set { SetField(ref _height, value); OnPropertyChanged(nameof(Meaning)); }
    } private string _height = "";

    public string Value
    {
        get => _value;
        set { SetField(ref _value, value); OnPropertyChanged(nameof(Meaning)); }
    } private string _value = "";

    /// <summary>Plain English for the row, so the table can be read without decoding.</summary>
    public string Meaning
    {
        get
        {
            string h = _height == null ? "" : _height.Trim();
            string v = _value == null ? "" : _value.Trim();
            // A row with a blank height or value gets no sentence. Example: Step with height 3 and
            // value 1 reads "Up to 3 m high: keep 1 m clear"; any kind other than Slope or Repeat
            // uses the Step wording.
            if (string.IsNullOrEmpty(h) || string.IsNullOrEmpty(v)) return "";
            switch (_kind)
            {
                case "Slope":  return "Slopes to " + v + " m clear at " + h + " m high";
                case "Repeat": return "Then +" + v + " m for every " + h + " m (or part of it) above";
                default:       return "Up to " + h + " m high: keep " + v + " m clear";
            }
        }
    }

    /// <summary>
    /// Turns a stored row into text: the kind's enum name, and numbers rounded to two invariant
    /// decimals, so 2.345 shows as 2.35.
    /// </summary>
    public static StepRowVm From(StepRow r)
    {
        return new StepRowVm
        {
            KindName = r.Kind.ToString(),
            Height = r.Height.ToString("0.##", CultureInfo.InvariantCulture),
            Value = r.Value.ToString("0.##", CultureInfo.InvariantCulture)
        };
    }
}

public partial class StepEditorDialog : Window
{
    /// <summary>The editor confirmed a valid profile.</summary>
    public StepProfile Result { get; private set; }

    /// <summary>The kinds offered in the table.</summary>
    public static readonly string[] Kinds = { "Step", "Slope", "Repeat" };

    private readonly double _maxHeight;            // the room's height, or 12 m when we don't know it
    private readonly double _offset;               // what folding leaves: a first Slope's setback
    private readonly ObservableCollection<StepRowVm> _rows = new ObservableCollection<StepRowVm>();
    private bool _loading;
    private readonly string _ruleName;

    public StepEditorDialog(StepProfile start, double maxHeight, string segmentId, string ruleName = null)
    {
        InitializeComponent();
        IXNENO.UI.Icons.WindowIcon.Apply(this);
        _ruleName = ruleName;
        _maxHeight = maxHeight > 0 ? maxHeight : 12;
        lbl_title.Text = segmentId != null
            ? "Stepped rule - segment " + segmentId
            : "Stepped rule";

        StepProfile profile = start.Clone();
        profile.FoldOffset();                     // the table never shows a row-0 offset
        _offset = profile.Offset;

        _loading = true;                          // don't redraw on every row while filling in
        // Rows are added while _loading is true, so their handlers skip Refresh, and the
        // collection handler is only subscribed afterwards.
        foreach (StepRow row in profile.Rows) Hook(StepRowVm.From(row));
        _loading = false;

        dgv_steps.ItemsSource = _rows;
        _rows.CollectionChanged += delegate { if (!_loading) Refresh(); };
        // Rebuilt when the panel's size is known and when it changes
        canvas_sketch.SizeChanged += delegate { Refresh(); };
        Loaded += delegate { Refresh(); };
    }

    /// <summary>Adds a row and redraws when it or any of its values change.</summary>
    private void Hook(StepRowVm vm)
    {
        // Every row in _rows needs this handler or edits to it would not redraw; OnAddRow and
        // OnAddRepeat attach the same handler themselves.
        vm.PropertyChanged += delegate { if (!_loading) Refresh(); };
        _rows.Add(vm);
    }

    // ------------------------------------------------------------------ build & check

    /// <summary>Reads the table and checks it. Returns false with a reason if it isn't valid.</summary>
    private bool TryBuild(out StepProfile Profile, out string Error)
    {
        Profile = new StepProfile(null, _offset);
        Error = null;

        // Rows are read in table order, and the first row whose height or value doesn't parse
        // stops the build, with its 1-based row number in the message.
        for (int i = 0; i < _rows.Count; i++)
        {
            StepRowVm vm = _rows[i];
            double h, v;
            if (!SegmentValueRules.TryParseNumber(vm.Height, out h)
                || !SegmentValueRules.TryParseNumber(vm.Value, out v))
            {
                Error = "Row " + (i + 1) + ": type a number in both boxes.";
                return false;
            }
            StepKind kind;
            // An unrecognised or empty kind name becomes Step instead of failing.
            if (!Enum.TryParse(vm.KindName, out kind)) kind = StepKind.Step;
            Profile.Rows.Add(new StepRow(kind, h, v));
        }

        // Parsing only checks that each cell is a number; the rules between rows are left to
        // Validate, whose result and message are returned as they are.
        return Profile.Validate(out Error);
    }

    /// <summary>Rebuilds the picture and the error line from the table. Called after every change.</summary>
    private void Refresh()
    {
        StepProfile p;
        string err;
        bool ok = TryBuild(out p, out err);

        lbl_error.Text = ok ? "" : err;
        btn_ok.IsEnabled = ok;
        if (!ok) return;

        // Draw up to the top of the last step (at least 1 m), so the outline ends cleanly
        double top = p.Rows.Where(r => r.Kind != StepKind.Repeat).Select(r => r.Height)
                          .DefaultIfEmpty(1).Max();
        // Use the room's own height when it's taller than that.
        double scale = Math.Max(_maxHeight, top + 1);

        // Scale example: rows at 3 m and 6 m plus a Repeat give top 6, and with a 12 m room the
        // scale is max(12, 7) = 12; a table holding only a Repeat uses top 1. The same scale goes
        // to Outline and to Draw.
        try
        {
            ProfileDrawing.Draw(canvas_sketch, p.Outline(scale), scale, Color.FromRgb(0x00, 0xA0, 0xD5), null, true);
        }
        catch (Exception ex)
        {
            lbl_error.Text = "Could not draw the profile: " + ex.Message;
        }
    }

    // ------------------------------------------------------------------ table buttons

    /// <summary>A single click on a text cell starts editing it and selects its text,
    /// so typing replaces the number.</summary>
    private void OnGridPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Control and Shift clicks are left to the grid, so selecting several cells still works.
        if ((Keyboard.Modifiers &
             (ModifierKeys.Control | ModifierKeys.Shift)) != ModifierKeys.None)
        { return; }

        DependencyObject source = e.OriginalSource as DependencyObject;
        // Walks up from the clicked element to a cell or a column header; a header click ends the
        // walk with no cell, so it is left alone.
        while (source != null && !(source is DataGridCell) && !(source is DataGridColumnHeader))
            source = VisualTreeHelper.GetParent(source);

        DataGridCell cell = source as DataGridCell;
        if (cell == null || cell.IsEditing || cell.IsReadOnly) return;
        // The combo column edits with its own dropdown; leave it alone
        if (cell.Column is DataGridTemplateColumn) return;

        // Makes the cell focused, current and the only one selected, then enters edit mode so that
        // its editing TextBox exists before its text is selected.
        if (!cell.IsFocused) cell.Focus();
        dgv_steps.SelectedCells.Clear();
        dgv_steps.CurrentCell = new DataGridCellInfo(cell);
        cell.IsSelected = true;
        dgv_steps.BeginEdit();

        // cell.Content is a TextBox only once BeginEdit has put the text column into edit mode;
        // otherwise the selecting step is skipped.
        TextBox box = cell.Content as TextBox;
        if (box != null)
        {
            box.Focus();
            box.SelectAll();
        }
        // The original mouse-down still runs
        e.Handled = false;
    }

    /// <summary>Puts a new row where the eye expects: a jump goes in before a Repeat,
    /// which has to stay last. Its numbers continue the last jump so the outline steps
    /// up evenly instead of jumping straight back to the start.</summary>
    private void OnAddRow(object sender, RoutedEventArgs e)
    {
        // Uses the last non-Repeat row whose height parses. Example: a last row of 6 and 2 gives a
        // new row of 9 and 2.5; with no such row, or a value that doesn't parse, the new row is 3
        // and 1.
        var numeric = _rows.Where(r => (r.KindName != "Repeat") &&
                                       SegmentValueRules.TryParseNumber(r.Height, out _)).ToList();
        double h = 3.0, v = 1.0;
        double lh, lv;
        if (numeric.Count > 0
            && SegmentValueRules.TryParseNumber(numeric.Last().Height, out lh)
            && SegmentValueRules.TryParseNumber(numeric.Last().Value, out lv))
        {
            h = lh + 3.0;
            v = lv + 0.5;
        }
        var vm = new StepRowVm { KindName = "Step", Height = h.ToString("0.##", CultureInfo.InvariantCulture), Value = v.ToString("0.##", CultureInfo.InvariantCulture) };

        StepRowVm repeat = _rows.FirstOrDefault(r => r.KindName == "Repeat");
        vm.PropertyChanged += delegate { if (!_loading) Refresh(); };
        // The new row goes just before an existing Repeat row, so Repeat stays at the end.
        if (repeat != null) _rows.Insert(_rows.IndexOf(repeat), vm);
        else _rows.Add(vm);

        SelectRow(vm);
    }

    private void OnAddRepeat(object sender, RoutedEventArgs e)
    {
        // Only one Repeat row is allowed; a second request shows a message and adds nothing, and
        // the message stays until the next Refresh replaces it.
        if (_rows.Any(r => r.KindName == "Repeat"))
        { lbl_error.Text = "There is already a Repeat row."; return; }

        var vm = new StepRowVm { KindName = "Repeat", Height = "3", Value = "0.5" };
        vm.PropertyChanged += delegate { if (!_loading) Refresh(); };
        _rows.Add(vm);
        SelectRow(vm);
    }

    /// <summary>Removes the selected row or the current one; with neither, the last row.</summary>
    private void OnRemoveRow(object sender, RoutedEventArgs e)
    {
        // Takes the row of the first selected cell, then the current row; an empty table is left
        // as it is, and the collection change redraws.
        var target = dgv_steps.SelectedCells.Select(sc => sc.Item).OfType<StepRowVm>().FirstOrDefault()
                     ?? dgv_steps.CurrentItem as StepRowVm;
        if (target != null)
        {
            _rows.Remove(target);
        }
        else if (_rows.Count > 0)
        {
            _rows.RemoveAt(_rows.Count - 1);
        }
    }

    /// <summary>Puts the cursor in a row's height cell, so typing a number goes straight in.</summary>
    private void SelectRow(StepRowVm vm)
    {
        dgv_steps.SelectedCells.Clear();
        // Column 1 is the height column, after Kind; the cell becomes current and selected, but
        // editing is not started.
        dgv_steps.CurrentCell = new DataGridCellInfo(vm, dgv_steps.Columns[1]);
        dgv_steps.SelectedCells.Add(new DataGridCellInfo(vm, dgv_steps.Columns[1]));
    }

    // ------------------------------------------------------------------ OK / Cancel

    /// <summary>True when the rules list changed (a new rule was saved or one was deleted).</summary>
    public bool RulesChanged { get; private set; }

    private bool TryDef(out RuleDef Def)
    {
        Def = null;
        // Commits the row being edited and leaves edit mode before the table is read, so a save
        // acts on what the grid shows.
        dgv_steps.CommitEdit(DataGridEditingUnit.Row, true);
        StepProfile p;
        string err;
        if (!TryBuild(out p, out err)) { lbl_error.Text = err; return false; }
        Def = new RuleDef { Steps = p };
        lbl_error.Text = "";
        return true;
    }

    private void OnSaveRule(object sender, RoutedEventArgs e)
    {
        RuleDef d;
        if (TryDef(out d) && RuleActions.SaveLocal(this, d, _ruleName) != null) RulesChanged = true;
    }
    private void OnSaveFile(object sender, RoutedEventArgs e)
    {
        RuleDef d;
        if (TryDef(out d)) RuleActions.SaveFile(this, d, _ruleName);
    }
    private void OnSavePack(object sender, RoutedEventArgs e)
    {
        RuleDef d;
        if (TryDef(out d)) RuleActions.SavePack(this, d);
    }
    private void OnDeleteRule(object sender, RoutedEventArgs e)
    {
        RuleDef d;
        // Delete also needs a table that passes TryBuild; RulesChanged is set only when Delete
        // reports true, and after SaveLocal only when it returns something non-null.
        if (TryDef(out d) && RuleActions.Delete(this, d, _ruleName)) RulesChanged = true;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // The same commit as in TryDef, then a final check, so Result is only ever a profile that
        // passed Validate.
        dgv_steps.CommitEdit(DataGridEditingUnit.Row, true);

        StepProfile p;
        string err;
        if (!TryBuild(out p, out err)) { lbl_error.Text = err; return; }

        Result = p;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
