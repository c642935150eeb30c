/*
 * Backs a modal dialog that edits a sloping rule as five numbers. Every box edit, canvas resize
 * and the Loaded event run Refresh, which checks the boxes through TryBuild, shows the first
 * error, enables OK only for a valid set and redraws the outline. The save, share and delete
 * buttons and OK all re-run TryBuild, so they act only on values that pass at that moment.
 * SelectAllOnFocus is a helper class that makes a click into a box select its whole number.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using IXNENO.Tool.Models;

namespace IXNENO.Tool.UI;

/// <summary>Puts the cursor in a box when you click in it and selects the number, so typing replaces
///          it. Also makes the first click select rather than drop the cursor into the middle.</summary>
internal static class SelectAllOnFocus
{
    public static void Attach(params TextBox[] boxes)
    {
        foreach (TextBox box in boxes)
        {
            if (box == null) continue;
            box.GotKeyboardFocus += OnGotKeyboardFocus;
            box.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
        }
    }

    // Select after the mouse-up so WPF doesn't immediately deselect (and doesn't overwrite with "no selection").
    public static void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        TextBox box = (TextBox)sender;
        // Queued at Input priority instead of called directly, so the selection is made after WPF
        // has finished handling the focus change and the click that caused it.
        box.Dispatcher.BeginInvoke(new Action(box.SelectAll),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    public static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        TextBox box = (TextBox)sender;
        // Only a first click into an enabled, editable box is taken over; a click in a box that
        // already has focus falls through, so the caret can still be placed inside the number.
        if (box.IsKeyboardFocusWithin || !box.IsEnabled || box.IsReadOnly) return;
        box.Focus();
        // Marking the click handled stops the TextBox from moving the caret to the click point,
        // which would clear the selection queued by OnGotKeyboardFocus.
        e.Handled = true;
    }
}

public partial class SlopeEditorDialog : Window
{
    /// <summary>The editor confirmed a valid profile.</summary>
    public IxnenoRules.Preset Result { get; private set; }

    private readonly double _maxHeight;            // the room's height, or 10 m when we don't know it
    private bool _loading;
    private readonly string _ruleName;

    /// <summary>
    /// At most two decimals with a dot, whatever the culture: 2.345 becomes "2.35" and 3.0 becomes
    /// "3".
    /// </summary>
    private static string Format(double v)
    {
        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// start is read without a check, so it must not be null; segmentId only changes the title, and
    /// ruleName is passed on to the save and delete actions.
    /// </summary>
    public SlopeEditorDialog(IxnenoRules.Preset start, double maxHeight, string segmentId, string ruleName = null)
    {
        InitializeComponent();
        IXNENO.UI.Icons.WindowIcon.Apply(this);
        NumericCellInput.Attach(txt_vertical, txt_offset, txt_angle, txt_rise, txt_angle2);
        _ruleName = ruleName;
        _maxHeight = maxHeight > 0 ? maxHeight : 10;
        lbl_title.Text = segmentId != null
            ? "Sloping rule - segment " + segmentId
            : "Sloping rule";

        _loading = true;
        txt_vertical.Text = Format(start.Vertical);
        txt_offset.Text = Format(start.Offset);
        txt_angle.Text = Format(start.Angle);
        txt_rise.Text = Format(start.Rise);
        txt_angle2.Text = Format(start.Angle2);
        _loading = false;

        // Select the number on click-in, so typing replaces it (tabbing in already did)
        SelectAllOnFocus.Attach(txt_vertical, txt_offset, txt_angle, txt_rise, txt_angle2);

        // Change handlers are added only after the boxes are filled, so the initial values don't
        // trigger a redraw before the canvas has a size.
        foreach (TextBox box in new[] { txt_vertical, txt_offset, txt_angle, txt_rise, txt_angle2 })
            box.TextChanged += delegate { if (!_loading) Refresh(); };
        // Rebuilt when the panel's size is known and when it changes
        canvas_sketch.SizeChanged += delegate { Refresh(); };
        Loaded += delegate { Refresh(); };
    }

    /// <summary>Reads and checks the boxes. Null result means it isn't usable yet.</summary>
    private bool TryBuild(out IxnenoRules.Preset P, out string Error)
    {
        P = null;
        Error = null;

        double vertical, offset, angle, rise, angle2;
        if (!SegmentValueRules.TryParseNumber(txt_vertical.Text, out vertical)
         || !SegmentValueRules.TryParseNumber(txt_offset.Text, out offset)
         || !SegmentValueRules.TryParseNumber(txt_angle.Text, out angle)
         || !SegmentValueRules.TryParseNumber(txt_rise.Text, out rise)
         || !SegmentValueRules.TryParseNumber(txt_angle2.Text, out angle2))
        {
            Error = "Type a number in every box.";
            return false;
        }
        // The checks run in this order and only the first failure is reported; zero is allowed
        // everywhere, and the limits 1000 and 90 are themselves accepted.
        if (vertical < 0 || offset < 0 || rise < 0)
        { Error = "Heights and distances cannot be negative."; return false; }
        if (vertical > 1000 || offset > 1000 || rise > 1000)
        {
            // Only a guard against an obvious mistake (a lost decimal point).
            Error = "A value is unreasonably large.";
            return false;
        }
        if (angle < 0 || angle > 90 || angle2 < 0 || angle2 > 90)
        { Error = "Angles must be between 0 and 90."; return false; }

        P = new IxnenoRules.Preset
        {
            Vertical = vertical,
            Offset = offset,
            Angle = angle,
            Rise = rise,
            Angle2 = angle2
        };
        return true;
    }

    private void Refresh()
    {
        IxnenoRules.Preset p;
        string err;
        bool ok = TryBuild(out p, out err);
        lbl_error.Text = ok ? "" : err;
        btn_ok.IsEnabled = ok;
        if (!ok) return;

        // Draw up to the room's height, or higher if the profile needs it
        try
        {
            // Example: with a 10 m room, vertical 6 and rise 5 give a height scale of max(10, 12)
            // = 12; the width passed is max(15.6, offset + 4), so an offset of 20 widens it to 24.
            double scale = Math.Max(_maxHeight, p.Vertical + p.Rise + 1.0);
            var pts = IxnenoRules.SurfaceProfile(p.Vertical, p.Offset, p.Angle, p.Rise, p.Angle2,
                                               scale, Math.Max(scale * 1.3, p.Offset + 4));
            // Any exception from building or drawing the outline goes to the error line instead of
            // out of the event handler; the values already passed, so OK stays enabled.
            ProfileDrawing.Draw(canvas_sketch, pts, scale, Color.FromRgb(0x00, 0xA0, 0xD5), null, false);
        }
        catch (Exception ex) { lbl_error.Text = "Could not draw the profile: " + ex.Message; }
    }

    // ---- Share this rule: the same buttons as the stepped editor, at the bottom ----

    /// <summary>True when the rules list changed (a new rule was saved or one was deleted).</summary>
    public bool RulesChanged { get; private set; }

    /// <summary>
    /// Shared by the four rule buttons: it rebuilds the preset, writes or clears the error line,
    /// and wraps a valid preset as the Numbers of a RuleDef.
    /// </summary>
    private bool TryDef(out RuleDef Def)
    {
        Def = null;
        IxnenoRules.Preset p;
        string err;
        if (!TryBuild(out p, out err)) { lbl_error.Text = err; return false; }
        Def = new RuleDef { Numbers = p };
        lbl_error.Text = "";
        return true;
    }

    private void OnSaveRule(object sender, RoutedEventArgs e)
    {
        RuleDef d;
        // RulesChanged is set only when SaveLocal returns something non-null; saving to a file or
        // a pack leaves it unchanged.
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
        // Deleting also goes through TryDef, so the boxes must hold a valid profile first;
        // RulesChanged follows Delete's true result.
        if (TryDef(out d) && RuleActions.Delete(this, d, _ruleName)) RulesChanged = true;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        IxnenoRules.Preset p;
        string err;
        // The boxes are checked again when OK is pressed, so Result is only ever set to a preset
        // that passed TryBuild.
        if (!TryBuild(out p, out err)) { lbl_error.Text = err; return; }
        Result = p;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
