/*
 * Runs the dashboard window where the user picks boundary curves, optional Toposolids and an
 * optional crop loop in Revit, edits a rule grid with one row per segment, and generates the
 * result through IxnenoEngine. Every model access goes through RevitTask.RunAsync, which runs a
 * lambda with the Revit application and awaits what it returns. During interactive picks the
 * window is hidden, and a finally block always shows it again. The shared _busy flag blocks
 * re-entry, lets UpdateState disable the pick and generate buttons, and stops the window from
 * closing mid-job. Row PropertyChanged events and coalesced background redraws keep the grid, plan
 * map and profile in step. OnGenerate validates the board with TryBuildRequest, probes for terrain
 * or asks for a base plane, calls the engine, then closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using IXNENO.Core.Licensing;
using IXNENO.Core.Logging;
using IXNENO.Core.Revit;
using IXNENO.Core.Updates;
using IXNENO.Tool.Engine;
using IXNENO.Tool.Models;
using IXNENO.UI;
using IXNENO.UI.Icons;
using IXNENO.UI.Windows;
using Color = Autodesk.Revit.DB.Color;

namespace IXNENO.Tool.UI;

/// <summary>
/// The IXNENO dashboard: pick the boundary lines, set a height-in-relation-to-boundary
/// rule per segment, preview it, and generate the envelope in Revit. A drawer of
/// rule images can be slid out beside the window.
/// </summary>
public partial class IxnenoDashboard : Window
{
    /// <summary>
    /// Supplies the items for every Rule combo in the grid, which the XAML binds through a
    /// RelativeSource to this window. The default list is built once, when the type is first used.
    /// RefreshRuleLists assigns a new list instead of editing this one, so the bindings see each
    /// change.
    /// </summary>
    public static readonly DependencyProperty RuleNamesProperty =
        DependencyProperty.Register(nameof(RuleNames), typeof(IList<string>), typeof(IxnenoDashboard),
                                    new PropertyMetadata(IxnenoRules.Names.ToList()));

    /// <summary>
    /// Width of the drawer column when it is open, matching the rules Border width in the XAML.
    /// OnToggleRules grows and shrinks the window by exactly this amount.
    /// </summary>
    private const double RulesPanelWidth = 380;

    /// <summary>
    /// The project the dashboard was opened on. Every Revit call first checks that the active
    /// document still equals it.
    /// </summary>
    private readonly Document _document;
    /// <summary>
    /// Handle of the Revit main window, passed to LicenseGate.Ensure and used to bring Revit to the
    /// front while the user picks.
    /// </summary>
    private readonly IntPtr _revitHandle;
    /// <summary>
    /// True while a pick or a generation runs. Handlers return early, UpdateState disables the pick
    /// and generate buttons, and OnClosing refuses to close.
    /// </summary>
    private bool _busy;
    // Standard envelope, or the Max Height plane only.
    private readonly IxnenoMode _mode;
    private bool _maxHeightMode => _mode == IxnenoMode.MaxHeight;
    public IList<string> RuleNames
    {
        get => (IList<string>)GetValue(RuleNamesProperty);
        set => SetValue(RuleNamesProperty, value);
    }
    public Document SourceDocument => _document;
    private readonly ObservableCollection<SegmentRow> _segments = new();
    /// <summary>
    /// Envelope colour, also used for the edge override. The starting value matches the colour
    /// button's #00A0D5 background in the XAML.
    /// </summary>
    private Color _selectedColor = new(0, 160, 213);
    /// <summary>
    /// Set once the drawer images have been read, so they load only the first time the drawer
    /// opens.
    /// </summary>
    private bool _rulesLoaded;
    /// <summary>
    /// Whether the picked boundary forms a closed loop. It starts true and is recomputed on every
    /// pick. Open lines force planes instead of cuts and make a crop loop available.
    /// </summary>
    private bool _isClosed = true;
    /// <summary>
    /// Flat polygon with Z = 0 from PickCropAsync. It is sent only when the boundary is open, and
    /// it is cleared whenever a new boundary is picked.
    /// </summary>
    private List<XYZ> _cropLoop;
    /// <summary>
    /// Keeps OnGenerate from asking about a crop loop more than once for the same picked boundary.
    /// </summary>
    private bool _cropAsked;
    /// <summary>
    /// The last name offered by RefreshSuggestedNameAsync. A name box that still holds it counts as
    /// untouched, and that name is not sent as a custom name.
    /// </summary>
    private string _suggestedName;
    // Toposolid(s) the envelope is built on, picked in the model. When the
    // user picks none, IXNENO finds the terrain itself.
    private readonly List<ElementId> _topoIds = new();
    // Where "Download" leads when an update notice is shown.
    private string _updateUrl = "https://downloads.example/";

    /// <summary>Opens in Standard or Max Height mode.</summary>
    public IxnenoDashboard(Document document, IntPtr revitHandle, IxnenoMode mode = IxnenoMode.Standard)
    {
        InitializeComponent();
        WindowIcon.Apply(this);
        NumericCellInput.Attach(dgv_segments);
        NumericCellInput.Attach(txt_bulk_vert, txt_bulk_angle, txt_transparency, txt_max_height, txt_thickness);
        _mode = mode;
        _document = document;
        _revitHandle = revitHandle;
        dgv_segments.ItemsSource = _segments;
        // User rules load before the first RefreshRuleLists call, so the initial lists already
        // include them.
        RuleCatalog.LoadUser();
        RefreshRuleLists();
        SelectAllOnFocus.Attach(txt_bulk_vert, txt_bulk_angle, txt_transparency, txt_max_height, txt_thickness, txt_name);
        // The selection, the max height text and the canvas size all change what the profile
        // shows. QueueProfile folds bursts of these events into one redraw.
        dgv_segments.SelectedCellsChanged += (_, _) => QueueProfile();
        txt_max_height.TextChanged += (_, _) => QueueProfile();
        canvas_profile.SizeChanged += (_, _) => QueueProfile();
        txt_bulk_vert.Text = SegmentValueRules.DefaultVerticalHeight;
        // Max Height mode hides every control that only matters for a per-segment envelope.
        if (_mode == IxnenoMode.MaxHeight)
        {
            Title = "IXNENO - Max Height";
            chk_max_height.IsChecked = true;
            chk_max_height.IsEnabled = false;           // no standard envelope to add it to
            chk_planes.Visibility = chk_flip.Visibility = Visibility.Collapsed; // nothing to cut
            bulk_border.Visibility = Visibility.Collapsed;                      // nothing per-segment
            btn_rules.Visibility = Visibility.Collapsed;                        // nothing to lay out
            grp_profile.Visibility = Visibility.Collapsed;
            spl_profile.Visibility = Visibility.Collapsed;
            row_profile.Height = new GridLength(0); row_profile.MinHeight = 0; row_split.Height = new GridLength(0);
            btn_import_rules.Visibility = Visibility.Collapsed;                 // nothing to lay lines with
            pnl_concave.Visibility = Visibility.Collapsed;                       // nothing to connect
            // From index 2 onward the XAML columns are the numeric ones, so only # and Rule stay
            // visible.
            for (int i = 2; i < dgv_segments.Columns.Count; i++)
                dgv_segments.Columns[i].Visibility = Visibility.Collapsed;
            btn_generate.Content = "Generate Max Height Plane";
            empty_hint.Text = "Pick a closed loop of lines (the plane is cropped to them), or click \"Pick Toposolid\" to cover a whole Toposolid.";
        }
        UpdateState("Ready. Click \"Pick Boundary Lines\" to select the site boundary in Revit.");
        chk_edges.IsChecked = false;

        // Check for a newer build every time the dialog opens.
        ShowUpdateNotice();

        // Suggest an element name once the window is up.
        Loaded += (_, _) => { RefreshSuggestedNameAsync(); StartLagProbe(); };
        // Stops the lag probe when the window closes. The null check covers a window that closed
        // before Loaded started the timer.
        Closed += (_, _) => _lagTimer?.Stop();
        // Loaded priority runs the first map draw after layout, once the canvas has a real size.
        Dispatcher.BeginInvoke(new Action(DrawMiniMap), System.Windows.Threading.DispatcherPriority.Loaded);
        canvas_preview.SizeChanged += (_, _) => QueueMap();
    }

    /// <summary>Check the updates service and show or hide the in-tool notice.</summary>
    private void ShowUpdateNotice()
    {
        // Any exception here is only logged, so the dashboard still opens without the notice.
        try
        {
            chk_updates.IsChecked = UpdateChecker.Enabled;
            // ToString(3) gives major.minor.build, for example 2.4.1. A missing version falls back
            // to 0.0.0 for the comparison and the banner text.
            string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            UpdateInfo info = UpdateChecker.Available(version);
            if (info == null) { update_banner.Visibility = Visibility.Collapsed; return; }
            // The link passes through UpdateChecker.SafeUrl before it is stored for the Download
            // button.
            _updateUrl = UpdateChecker.SafeUrl(info.Url);
            lbl_update.Text = $"Update available: IXNENO {info.Version} (you have {version})."
                + (string.IsNullOrWhiteSpace(info.Notes) ? "" : " " + info.Notes);
            update_banner.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Log.Warn("IXNENO: update notice failed. " + ex.Message); }
    }

    /// <summary>
    /// Stores the preference, then runs the check again so the banner matches the new setting at
    /// once.
    /// </summary>
    private void OnUpdatesToggled(object sender, RoutedEventArgs e)
    {
        UpdateChecker.Enabled = chk_updates.IsChecked == true;
        ShowUpdateNotice();
    }

    private void OnUpdateDownload(object sender, RoutedEventArgs e)
    {
        // UseShellExecute must be true on .NET for Process.Start to open a link with the default
        // handler. A failure is logged and otherwise ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_updateUrl) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn("IXNENO: could not open the download page. " + ex.Message); }
    }
    /// <summary>
    /// Recomputes the header, the hints and the button states from _segments, _topoIds and _busy. A
    /// null status leaves the status text unchanged. Generate is enabled when rows exist, or in Max
    /// Height mode with picked Toposolids alone.
    /// </summary>
    private void UpdateState(string status = null)
    {
        lbl_header.Text = $"Boundary Segments Found: {_segments.Count}";
        empty_hint.Visibility = _segments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        canvas_hint.Visibility = _segments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        btn_generate.IsEnabled = !_busy && (_segments.Count > 0 || (_maxHeightMode && _topoIds.Count > 0));
        btn_pick_topo.IsEnabled = !_busy;
        btn_clear_topo.IsEnabled = !_busy;
        btn_pick.IsEnabled = !_busy;
        if (status != null) lbl_status.Text = status;
    }

    /// <summary>Suggest the next free sequential element name.</summary>
    private async Task RefreshSuggestedNameAsync()
    {
        try
        {
            Document doc = _document;
            // Runs inside Revit. It returns null when the active project is a different one, and
            // the name box is then left alone.
            string suggested = await RevitTask.RunAsync(app =>
            {
                Document live = app.ActiveUIDocument?.Document;
                return live != null && doc.IsValidObject && live.Equals(doc)
                    ? IxnenoEngine.GetNextSequentialName(doc) : null;
            });
            if (string.IsNullOrEmpty(suggested)) return;
            // Replace the name only while the box still holds the previous
            // suggestion, so a name the user typed themselves survives.
            bool untouched = string.IsNullOrWhiteSpace(txt_name.Text) || txt_name.Text == _suggestedName;
            _suggestedName = suggested;
            if (untouched) txt_name.Text = suggested;
        }
        catch (Exception ex) { Log.Warn("IXNENO: could not suggest an element name. " + ex.Message); }
    }

    // --------------------------------------------------------- boundary picking

    private async void OnPickLines(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Commits a half-typed cell before the rows may be replaced.
        CommitGridEdit();
        // The licence check runs before anything is hidden, so a refusal leaves the dashboard as
        // it was.
        if (!LicenseGate.Ensure("ixneno", _revitHandle, "IXNENO")) return;
        _busy = true;
        UpdateState("Select the boundary lines in Revit, then click Finish...");
        // The window hides and Revit comes to the front so the user can select in the model. The
        // finally block below always shows the window again and resets _busy.
        Hide();
        WindowOwner.BringToFront(_revitHandle);
        List<SegmentRow> picked = null;
        string problem = null;
        try
        {
            Document doc = _document;
            picked = await RevitTask.RunAsync(app =>
            {
                UIDocument ui = app.ActiveUIDocument;
                // The user may have switched projects while the dashboard was open. Picking in
                // another document is refused with a message instead.
                if (ui == null || !doc.IsValidObject || !ui.Document.Equals(doc))
                    throw new IxnenoUserException("Switch back to the project \"" + (doc.IsValidObject ? doc.Title : "?") + "\" and try again.");
                var curves = BoundaryCurves.ExtractFromSelection(ui);
                // Null rather than an empty list tells the caller nothing was picked, so the
                // previous boundary stays.
                if (curves.Count == 0) return null;     // nothing picked
                // Arrange orders the curves end to end and reports whether they close. Rows are
                // numbered in that order.
                curves = BoundaryCurves.Arrange(curves, out bool closed);
                var rows = curves.Select((c, i) => new SegmentRow(i, c)).ToList();
                // SegmentRow has no closed flag of its own, so the first row's DefaultInwardLeft
                // carries the result out of the lambda. The caller reads it and then resets it to
                // true.
                rows[0].DefaultInwardLeft = closed;     // carries the closed flag back
                return rows;
            });
        }
        catch (IxnenoUserException ex) { problem = "Boundary Error: " + ex.Message; }
        catch (Exception ex)
        {
            Log.Error("IXNENO: picking boundary failed.", ex);
            problem = "Could not pick the boundary:\n" + ex.Message + "\n\nLog: " + Log.CurrentFile;
        }
        finally
        {
            _busy = false;
            Show();
            Activate();
            RefreshSuggestedNameAsync();
        }

        if (problem != null)
        {
            UpdateState("Ready.");
            Dialogs.Warn(this, problem);
            return;
        }
        if (picked == null)
        {
            UpdateState(_segments.Count == 0
                ? "Nothing picked. Click \"Pick Boundary Lines\" to try again."
                : "Pick cancelled. The previous boundary is kept.");
            return;
        }

        // A single segment never counts as closed, whatever Arrange reported. The crop loop and
        // its prompt belonged to the old boundary, so both reset.
        _isClosed = picked.Count > 1 && picked[0].DefaultInwardLeft;
        _cropLoop = null;
        _cropAsked = false;
        picked[0].DefaultInwardLeft = true;
        _segments.Clear();
        string chosenRule = RuleCatalog.DefaultRule();
        // Each row is watched so that edits update the map, the profile and the concave state. The
        // catalogue default replaces each row's own rule unless it is "IXNENO Standard" or the mode
        // is Max Height.
        foreach (var row in picked) { row.PropertyChanged += OnRowChanged; if (!_maxHeightMode && chosenRule != "IXNENO Standard") row.Rule = chosenRule; _segments.Add(row); }
        RefreshRuleLists();
        // Open lines: planes instead of cuts.
        if (!_isClosed)
        {
            chk_planes.IsChecked = true;
        }
        // For open lines, planes are ticked and locked. With a closed loop the user chooses.
        chk_planes.IsEnabled = _isClosed;
        ShowCropState();
        UpdateConcaveState();
        // A closed boundary ticks Max height and locks it. Open lines leave the choice to the
        // user.
        if (_mode != IxnenoMode.MaxHeight)   // the max height command is always max height
        {
            if (_isClosed) chk_max_height.IsChecked = true;
            chk_max_height.IsEnabled = !_isClosed;
        }
        // Flip is offered only for open lines.
        chk_flip.IsEnabled = !_isClosed;
        Log.Info($"IXNENO: boundary picked with {_segments.Count} segments (rule '{chosenRule}').");
        UpdateState($"{_segments.Count} boundary segments loaded "
                    + $"({(_isClosed ? "closed loop" : "open lines - planes only")}). "
                    + "Set the limits, then click Generate.");
        QueueMap();
        QueueProfile();
    }

    // ---------------------------------------------------- non-blocking update

    private System.Windows.Threading.DispatcherTimer _lagTimer;
    private DateTime _lagMark;
    private object _concaveTip;

    /// <summary>
    /// Log any stretch where this window's UI thread stopped for noticeably
    /// longer than the probe's own interval.
    /// </summary>
    private void StartLagProbe()
    {
        _lagMark = DateTime.UtcNow;
        _lagTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Normal, Dispatcher)
            { Interval = TimeSpan.FromMilliseconds(100) };
        _lagTimer.Tick += (_, _) =>
        {
            // The timer asks for a tick every 100 ms, so anything beyond that is delay. A tick 450
            // ms after the last gives a gap of 350 and is logged, while 300 ms gives 200 and is
            // not. Stalls while the window is hidden, such as during picks, are not logged.
            double gap = (DateTime.UtcNow - _lagMark).TotalMilliseconds - 100;
            _lagMark = DateTime.UtcNow;
            if (gap > 250 && IsVisible) Log.Info($"IXNENO: the window's UI thread was blocked for about {gap:0} ms.");
        };
        _lagTimer.Start();
    }

    /// <summary>
    /// Coalesce profile and map redraws at background priority instead of
    /// running them for every keystroke or selection change.
    /// </summary>
    private bool _profileQueued;
    private bool _mapQueued;

    /// <summary>
    /// At most one profile redraw is pending: later calls return until the queued callback runs.
    /// The flag clears before UpdateProfile, so a change made during the redraw queues another one.
    /// Background priority lets input and layout run first.
    /// </summary>
    private void QueueProfile()
    {
        if (_profileQueued) return;
        _profileQueued = true;
        Dispatcher.BeginInvoke(new Action(() => { _profileQueued = false; UpdateProfile(); }),
                               System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Uses the same coalescing as QueueProfile, for the plan map.
    /// </summary>
    private void QueueMap()
    {
        if (_mapQueued) return;
        _mapQueued = true;
        Dispatcher.BeginInvoke(new Action(() => { _mapQueued = false; DrawMiniMap(); }),
                               System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs for every property change of every row. Only a Family change alters the map colours,
    /// and only the previewed row needs a new profile.
    /// </summary>
    private void OnRowChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SegmentRow.Family))
        {
            QueueMap();
        }
        if (ReferenceEquals(sender, SelectedRow()))
        {
            QueueProfile();
        }
        UpdateConcaveState();
    }

    /// <summary>
    /// Returns early if the combo does not exist. The XAML tooltip is saved on the first call so it
    /// can come back once no stepped rows remain. Any stepped row disables the concave choice.
    /// </summary>
    private void UpdateConcaveState()
    {
        if (cmb_concave == null) return;
        if (_concaveTip == null) _concaveTip = cmb_concave.ToolTip;
        bool stepped = _segments.Any(s => s.IsStepped);
        cmb_concave.IsEnabled = !stepped;
        cmb_concave.ToolTip = stepped
            ? "Not used with stepped rules: at concave corners the steps are extended until they meet."
            : _concaveTip;
    }

    // -------------------------------------------------------------- rule lists

    private void RefreshRuleLists()
    {
        // NamesFor receives the rows' current rules, so a rule a row uses, such as Custom, shows
        // in the list. The list is assigned only when its contents differ, so each edit does not
        // reset every grid combo.
        IList<string> all = RuleCatalog.NamesFor(_segments.Select(s => s.Rule));
        if (RuleNames == null || !RuleNames.SequenceEqual(all)) RuleNames = all;

        // The bulk box leaves out "Custom": a custom profile belongs to its own segment.
        var concrete = all.Where(n => n != "Custom").ToList();
        // The bulk combo is rebuilt only when its names change. It keeps its selection while that
        // rule is still offered, otherwise it takes the first name, or none when the list is
        // empty.
        IList<string> bulk = cmb_bulk_rule.ItemsSource as IList<string>;
        if (bulk != null && bulk.SequenceEqual(concrete)) return;
        string currentBulk = cmb_bulk_rule.SelectedItem as string;
        cmb_bulk_rule.ItemsSource = concrete;
        cmb_bulk_rule.SelectedItem = currentBulk is not null && concrete.Contains(currentBulk)
            ? currentBulk
            : concrete.FirstOrDefault();
    }

    /// <summary>The segment being previewed and edited.</summary>
    private SegmentRow SelectedRow()
        => dgv_segments.SelectedCells.Select(c => c.Item).OfType<SegmentRow>().FirstOrDefault()
           ?? dgv_segments.CurrentItem as SegmentRow
           ?? _segments.FirstOrDefault();

    /// <summary>The greatest height the profile has to cover.</summary>
    private double ProfileTopMetres()
    {
        // A missing, non-numeric or non-positive max height gives the preview 10 m.
        // TryBuildRequest checks the box separately.
        if (SegmentValueRules.TryParseNumber(txt_max_height.Text, out double m) && m > 0) return m;
        return 10;
    }

    private void UpdateProfile()
    {
        try
        {
            // Max Height mode has no profile pane, so nothing is drawn.
            if (_maxHeightMode || canvas_profile == null) return;
            SegmentRow row = SelectedRow();
            if (row == null)
            {
                canvas_profile.Children.Clear();
                btn_edit_steps.IsEnabled = false;
                lbl_profile_title.Text = "Select a row to see its profile.";
                lbl_profile_note.Text = "Presets are a guide only. Check the current rules with your council.";
                return;
            }
            btn_edit_steps.IsEnabled = !_busy;
            var top = ProfileTopMetres();
            // Ahirb orange, Thab purple, any other rule IXNENO blue: a row's
            // profile is coloured by the rule it runs.
            System.Windows.Media.Color colour = row.Family == "Ahirb" ? System.Windows.Media.Color.FromRgb(0xF5, 0x7C, 0x00)
                         : row.Family == "Thab" ? System.Windows.Media.Color.FromRgb(0x9B, 0x4D, 0xFF)
                                                : System.Windows.Media.Color.FromRgb(0x00, 0xA0, 0xD5);
            List<ProfilePoint> points;
            // A stepped profile uses its own outline, and a sloping one is computed from the five
            // cell values.
            if (row.IsStepped)
            {
                // Top must clear the highest fixed step: it becomes at least that height plus 1 m,
                // leaving out Repeat rows. No rows count as 1, so top is at least 2. Steps at 3, 6
                // and 12 m with a 10 m top give 13.
                top = Math.Max(top, row.Steps.Rows.Where(r => r.Kind != StepKind.Repeat)
                                            .Select(r => r.Height).DefaultIfEmpty(1).Max() + 1);
                points = row.Steps.Outline(top);
            }
            else
            {
                // Mid-edit text that is not yet a number just clears the picture.
                if (!SegmentValueRules.TryParseNumber(row.VerticalHeight, out double vertical)
                    | !SegmentValueRules.TryParseNumber(row.Offset, out double offset)
                    | !SegmentValueRules.TryParseNumber(row.Angle, out double angle)
                    | !SegmentValueRules.TryParseNumber(row.Rise, out double rise)
                    | !SegmentValueRules.TryParseNumber(row.Angle2, out double angle2))
                {
                    canvas_profile.Children.Clear();
                    lbl_profile_title.Text = "Segment " + row.ID + ": type numbers in every cell to see the profile.";
                    return;
                }
                // Angles are clamped to 0–90 for the drawing only. The last argument is the larger
                // of 1.3 × top and offset + 4, so top 10 and offset 2 give 13.
                points = IxnenoRules.SurfaceProfile(
                    vertical, offset,
                    Math.Max(0, Math.Min(90, angle)), rise, Math.Max(0, Math.Min(90, angle2)),
                    top, Math.Max(top * 1.3, offset + 4));
            }
            lbl_profile_title.Text = $"Segment {row.ID}  ·  {row.Rule}  ({row.RuleTag})"
                                     + (row.IsStepped ? "   -   " + row.StepsSummary : "");
            lbl_profile_note.Text = row.RuleNote;
            // Any exception while drawing goes to the catch below and is logged, so a bad row
            // cannot break the window.
            ProfileDrawing.Draw(canvas_profile, points, top, colour, null, row.IsStepped);
        }
        catch (Exception ex)
        {
            Log.Warn("IXNENO: profile preview failed. " + ex.Message);
        }
    }

    private void OnEditProfile(object sender, RoutedEventArgs e)
    {
        CommitGridEdit();
        SegmentRow row = SelectedRow();
        if (row == null) { Dialogs.Info(this, "Pick the boundary lines and select a row first."); return; }

        // A stepped segment gets the step editor, a sloping one the slope editor.
        if (row.IsStepped)
        {
            var stepEditor = new StepEditorDialog(row.Steps, ProfileTopMetres(), row.ID, row.Rule)
                      { Owner = this };
            // A rule saved from the editor refreshes the lists whether or not
            // this edit is kept.
            bool? stepResult = stepEditor.ShowDialog();
            if (stepEditor.RulesChanged) RefreshRuleLists();
            if (stepResult == true && stepEditor.Result != null)
            {
                // The question is asked only when there is more than one segment. With a single
                // row the edit applies to that row directly.
                bool all = _segments.Count > 1
                           && Dialogs.Confirm(this,
                               $"Use this profile for all {_segments.Count} segments?\n\n"
                               + $"Yes = every segment,  No = segment {row.ID} only.");
                var targets = all ? _segments.ToList() : new List<SegmentRow> { row };
                // Every target receives the same stepEditor.Result through ApplySteps.
                foreach (var t in targets) t.ApplySteps(stepEditor.Result);
                RefreshRuleLists();     // a custom profile adds "Custom" to the lists
                UpdateProfile();
                UpdateState((all ? "All segments" : "Segment " + row.ID)
                            + ": profile set (" + row.Rule
                            + "). Save it from Edit profile to keep or share it.");
            }
            return;
        }

        // The non-short-circuit | makes all five parses run, so every out variable is definitely
        // assigned before it is used. With ||, the compiler would reject the later uses.
        if (!SegmentValueRules.TryParseNumber(row.VerticalHeight, out double v)
            | !SegmentValueRules.TryParseNumber(row.Offset, out double o)
            | !SegmentValueRules.TryParseNumber(row.Angle, out double a)
            | !SegmentValueRules.TryParseNumber(row.Rise, out double r)
            | !SegmentValueRules.TryParseNumber(row.Angle2, out double a2))
        {
            Dialogs.Warn(this, "Segment " + row.ID + ": type a number in every cell first.");
            return;
        }
        // Angles are clamped before the editor sees them, so a typed 95 opens as 90.
        var slopeEditor = new SlopeEditorDialog(new IxnenoRules.Preset
                                      {
                                          Vertical = v,
                                          Offset = o,
                                          Angle = Math.Max(0, Math.Min(90, a)),
                                          Rise = r,
                                          Angle2 = Math.Max(0, Math.Min(90, a2))
                                      }, ProfileTopMetres(), row.ID, row.Rule)
                  { Owner = this };
        bool? slopeResult = slopeEditor.ShowDialog();
        if (slopeEditor.RulesChanged) RefreshRuleLists();
        if (slopeResult == true && slopeEditor.Result != null)
        {
            // Stepped rows are left out of a bulk slope change, and the prompt counts only the
            // sloping rows.
            var sloped = _segments.Where(x => !x.IsStepped).ToList();
            bool all = sloped.Count > 1
                       && Dialogs.Confirm(this,
                           $"Use these values for all {sloped.Count} sloping segments?\n\n"
                           + $"Yes = every sloping segment,  No = segment {row.ID} only.");
            var targets = all ? sloped : new List<SegmentRow> { row };
            foreach (var t in targets) t.SetSlope(slopeEditor.Result);
            RefreshRuleLists();     // a custom slope adds "Custom" to the lists
            UpdateProfile();
            UpdateState((all ? "All sloping segments" : "Segment " + row.ID)
                        + ": profile set (" + row.Rule
                        + "). Save it from Edit profile to keep or share it.");
        }
    }

    /// <summary>
    /// Bring rules in from .hirbrule and .hirbpack files. Several files can be
    /// picked at once, and a pack adds its whole collection. Clashes are offered
    /// as a choice rather than overwritten or silently dropped.
    /// </summary>
    private void OnImportRules(object sender, RoutedEventArgs e)
    {
        CommitGridEdit();
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import rules",
            Multiselect = true,
            CheckFileExists = true,
            Filter = "IXNENO rules and rule packs|*.hirbrule;*.hirbpack;*.json|All files|*.*"
        };
        // Cancelling the file dialog leaves everything unchanged.
        if (dlg.ShowDialog(this) != true) return;

        // Each file is read on its own, so one bad file does not stop the others. The import goes
        // ahead if any file yields at least one rule.
        var files = dlg.FileNames.Select(RuleCatalog.ReadRuleFile).ToList();
        if (files.All(f => f.Error != null || f.Rules.Count == 0))
        {
            Dialogs.Warn(this, "No rules could be read from "
                               + (files.Count == 1 ? "that file." : "those files.")
                               + "\n\n" + string.Join("\n", files.Select(f => System.IO.Path.GetFileName(f.Path) + ": " + (f.Error ?? "no rules in it"))));
            return;
        }

        int offered = files.Sum(f => f.Rules.Count);
        // The clash prompt appears only when some imported names already exist. With no clashes,
        // replace stays false.
        var clashes = RuleCatalog.ExistingNames(files);
        bool replace = false;
        if (clashes.Count > 0)
        {
            replace = Dialogs.Confirm(this,
                $"{clashes.Count} of the {offered} rule(s) are already in your list "
                + $"({string.Join(", ", clashes.Take(4))}{(clashes.Count > 4 ? ", ..." : "")}).\n\n"
                + "Yes = replace them with the imported ones,  No = keep mine and import the others.");
        }
        // The lists are rebuilt afterwards so the imported names appear in every Rule combo and in
        // the bulk box.
        var summary = RuleCatalog.Import(files, replace);
        RefreshRuleLists();
        UpdateProfile();

        string report = $"Imported {summary.Total} rule(s)"
                        + (summary.Replaced.Count > 0 ? $" ({summary.Replaced.Count} replaced)" : "")
                        + ". Pick them from the Rule list of any row.";
        if (summary.Skipped.Count > 0) report += $" {summary.Skipped.Count} skipped.";
        UpdateState(report);
        Log.Info($"IXNENO: imported rules from {string.Join(", ", dlg.FileNames)}: {summary.Added.Count} added, {summary.Replaced.Count} replaced, {summary.Skipped.Count} skipped. {string.Join(" | ", summary.Skipped)}");
        // At most 12 skipped entries are listed, and any more become an ellipsis.
        if (summary.Skipped.Count > 0)
            Dialogs.Info(this, report + "\n\nSkipped:\n" + string.Join("\n", summary.Skipped.Take(12))
                         + (summary.Skipped.Count > 12 ? "\n..." : ""));
    }

    /// <summary>
    /// Draws the boundary as a plan scaled to fit 80% of the canvas and centred in it. Segments
    /// spanning 40 by 20 units on a 300 by 400 canvas give scale = min(240/40, 320/20) = 6, padX =
    /// (300 − 240)/2 = 30 and padY = (400 − 120)/2 = 140.
    /// </summary>
    private void DrawMiniMap()
    {
        canvas_preview.Children.Clear();
        if (_segments.Count == 0) return;

        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var s in _segments)
        {
            minX = Math.Min(minX, Math.Min(s.StartX, s.EndX));
            minY = Math.Min(minY, Math.Min(s.StartY, s.EndY));
            maxX = Math.Max(maxX, Math.Max(s.StartX, s.EndX));
            maxY = Math.Max(maxY, Math.Max(s.StartY, s.EndY));
        }
        double rangeX = maxX - minX, rangeY = maxY - minY;
        // A boundary with no extent cannot be scaled. When only one range is zero, dividing by it
        // gives infinity, so Min picks the other ratio.
        if (rangeX == 0 && rangeY == 0) return;

        double drawW = canvas_preview.ActualWidth, drawH = canvas_preview.ActualHeight;
        // Before layout the canvas reports zero size, and the drawing then uses 300 by 400.
        if (drawW == 0) drawW = 300;
        if (drawH == 0) drawH = 400;
        double scale = Math.Min((drawW * 0.8) / rangeX, (drawH * 0.8) / rangeY);
        double padX = (drawW - (rangeX * scale)) / 2, padY = (drawH - (rangeY * scale)) / 2;

        foreach (var seg in _segments)
        {
            // Y is subtracted from drawH because canvas Y grows downward while model Y grows
            // upward.
            double x1 = (seg.StartX - minX) * scale + padX, y1 = drawH - ((seg.StartY - minY) * scale + padY);
            double x2 = (seg.EndX - minX) * scale + padX,   y2 = drawH - ((seg.EndY - minY) * scale + padY);
            string family = seg.Family;
            // Colours follow the same family choice as the profile, so a segment matches its
            // preview.
            SolidColorBrush brush = family == "Ahirb" ? Brushes.DarkOrange
                     : family == "Thab" ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD2, 0x84, 0xFF))
                                       : Brushes.DodgerBlue;
            canvas_preview.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = brush, StrokeThickness = 3
            });

            // A numbered disc at the middle of the segment.
            double cx = (x1 + x2) / 2, cy = (y1 + y2) / 2;
            var disc = new System.Windows.Shapes.Ellipse
                { Width = 20, Height = 20, Fill = Brushes.White, Stroke = brush, StrokeThickness = 2 };
            Canvas.SetLeft(disc, cx - 10);
            Canvas.SetTop(disc, cy - 10);
            canvas_preview.Children.Add(disc);
            var label = new TextBlock { Text = seg.ID, Foreground = Brushes.Black, FontWeight = FontWeights.Bold, FontSize = 10 };
            // A one-character label shifts 4 units left and a longer one 7, so it sits roughly
            // centred in the 20-unit disc.
            Canvas.SetLeft(label, seg.ID.Length == 1 ? cx - 4 : cx - 7);
            Canvas.SetTop(label, cy - 7);
            canvas_preview.Children.Add(label);
        }
    }

    // ------------------------------------------------------------ grid helpers

    /// <summary>
    /// The rows a toolbar button works on: the selected cells' rows when
    /// there are some, otherwise every row.
    /// </summary>
    private IEnumerable<SegmentRow> TargetRows()
    {
        // Commits first so a value still being typed is included.
        CommitGridEdit();
        // Distinct is needed because several selected cells can belong to one row.
        var selected = dgv_segments.SelectedCells.Select(c => c.Item).OfType<SegmentRow>().Distinct().ToList();
        return selected.Count > 0 ? selected : _segments.ToList();
    }

    /// <summary>Commit the cell being edited so the toolbar acts on what was typed.</summary>
    private void CommitGridEdit()
    {
        // Both levels are committed, the cell and then its row, so no edit is left open when a
        // toolbar action reads the rows.
        dgv_segments.CommitEdit(DataGridEditingUnit.Cell, true);
        dgv_segments.CommitEdit(DataGridEditingUnit.Row, true);
    }

    // ------------------------------------------------------- Toposolid picking

    /// <summary>A probe built straight from the picked Toposolid(s).</summary>
    private IxnenoProbe MakeTopoProbe()
    {
        // HasTerrain set to true makes OnGenerate skip the base-plane dialog and use the picked
        // ids as terrain.
        var probe = new IxnenoProbe { HasTerrain = true };
        probe.TerrainIds.AddRange(_topoIds);
        return probe;
    }

    /// <summary>Sync the pick button's label and the Clear button with the picks.</summary>
    private void ShowTopoState()
    {
        int n = _topoIds.Count;
        btn_pick_topo.Content = n == 0 ? "Pick Toposolid"
            : n == 1 ? "Toposolid picked" : $"{n} Toposolids picked";
        btn_clear_topo.Visibility = n == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    // -------------------------------------------------------------- crop loop

    /// <summary>The crop loop buttons show only for open lines outside Max Height mode.</summary>
    private void ShowCropState()
    {
        // Shows the buttons only when there is an open boundary outside Max Height mode. Clear
        // crop also needs a stored loop.
        bool show = !_maxHeightMode && _segments.Count > 0 && !_isClosed;
        btn_pick_crop.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        btn_pick_crop.Content = _cropLoop == null ? "Pick Crop Loop" : "Crop loop picked";
        btn_clear_crop.Visibility = show && _cropLoop != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnClearCrop(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _cropLoop = null;
        ShowCropState();
        UpdateState("Crop loop cleared. The max height surface carries on to the edge of the Toposolid where the lines are open.");
    }

    /// <summary>
    /// The task is discarded here. PickCropAsync catches its own errors and reports through the
    /// status line and dialogs.
    /// </summary>
    private void OnPickCrop(object sender, RoutedEventArgs e)
        => _ = PickCropAsync();

    /// <summary>
    /// Pick a closed loop of lines for the max height surface to crop to.
    /// Returns whether a usable loop came back, so Generate can carry on.
    /// </summary>
    private async Task<bool> PickCropAsync()
    {
        if (_busy) return false;
        _busy = true;
        UpdateState("Select a closed loop of lines to crop the max height surface, then click Finish...");
        Hide();
        WindowOwner.BringToFront(_revitHandle);
        List<XYZ> loop = null;
        string problem = null;
        try
        {
            Document doc = _document;
            loop = await RevitTask.RunAsync(app =>
            {
                UIDocument ui = app.ActiveUIDocument;
                if (ui == null || !doc.IsValidObject || !ui.Document.Equals(doc))
                    throw new IxnenoUserException("Switch back to the project \"" + (doc.IsValidObject ? doc.Title : "?") + "\" and try again.");

                IList<Reference> refs;
                try
                {
                    // Cancelling the pick in Revit throws OperationCanceledException. It is turned
                    // into null and reported as "No crop loop picked".
                    refs = ui.Selection.PickObjects(
                        ObjectType.Element, new Engine.BoundaryFilter(),
                        "Select a CLOSED loop of lines around the site to crop the max height surface, then click Finish");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }

                var curves = new List<Curve>();
                // Only curve elements with geometry are kept, and any other picked element is
                // dropped.
                foreach (Reference r in refs)
                    if (doc.GetElement(r.ElementId) is CurveElement ce && ce.GeometryCurve != null)
                        curves.Add(ce.GeometryCurve);
                if (curves.Count == 0) return null;

                // The loop has to be closed: a crop to open lines is ambiguous.
                var ordered = BoundaryCurves.Arrange(curves, out bool closed);
                if (!closed)
                    throw new IxnenoUserException("The crop lines must form ONE closed loop. Nothing was changed.");

                // Each curve is tessellated and its last point dropped, because in an ordered
                // closed loop that point repeats the next curve's first point. Z is flattened to
                // 0. Four straight lines give four corner points.
                var polygon = new List<XYZ>();
                foreach (Curve c in ordered)
                {
                    IList<XYZ> pts = c.Tessellate();
                    for (int i = 0; i < pts.Count - 1; i++)
                        polygon.Add(new XYZ(pts[i].X, pts[i].Y, 0));
                }
                return polygon;
            });
        }
        catch (IxnenoUserException ex) { problem = ex.Message; }
        catch (Exception ex)
        {
            Log.Error("IXNENO: picking the crop loop failed.", ex);
            problem = "Could not pick the crop loop:\n" + ex.Message;
        }
        finally
        {
            _busy = false;
            Show();
            Activate();
        }

        if (problem != null)
        {
            UpdateState("Ready.");
            Dialogs.Warn(this, problem);
            return false;
        }
        // Fewer than three points cannot enclose an area, so that counts as no loop.
        if (loop == null || loop.Count < 3)
        {
            UpdateState("No crop loop picked.");
            return false;
        }

        // The stored loop changes only after a successful pick. A failed or cancelled pick keeps
        // the previous one.
        _cropLoop = loop;
        ShowCropState();
        Log.Info($"IXNENO: crop loop picked ({loop.Count} points).");
        UpdateState("Crop loop picked. The max height surface will be cropped to it.");
        return true;
    }

    private void OnClearTopo(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _topoIds.Clear();
        ShowTopoState();
        UpdateState("Picked Toposolid(s) cleared. IXNENO will find the terrain under the lines (active view's phase).");
    }

    private async void OnPickTopo(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!LicenseGate.Ensure("ixneno", _revitHandle, "IXNENO")) return;
        _busy = true;
        UpdateState("Select the Toposolid(s) in Revit, then click Finish...");
        Hide();
        WindowOwner.BringToFront(_revitHandle);
        List<ElementId> picked = null;
        string problem = null;
        try
        {
            Document doc = _document;
            picked = await RevitTask.RunAsync(app =>
            {
                UIDocument ui = app.ActiveUIDocument;
                if (ui == null || !doc.IsValidObject || !ui.Document.Equals(doc))
                    throw new IxnenoUserException("Switch back to the project \"" + (doc.IsValidObject ? doc.Title : "?") + "\" and try again.");

                // A selection made before the dialog opened counts too.
                var preSel = ui.Selection.GetElementIds()
                    .Select(id => doc.GetElement(id))
                    .Where(el => el != null && el.Category != null
                                 && el.Category.Id.Value == (long)BuiltInCategory.OST_Toposolid)
                    .Select(el => el.Id)
                    .ToList();
                // Toposolids that were already selected are used without prompting, and any other
                // selected elements are ignored. The category is compared by its id value.
                if (preSel.Count > 0) return preSel;

                IList<Reference> refs;
                try
                {
                    refs = ui.Selection.PickObjects(ObjectType.Element, new TopoFilter(),
                                                    "Select the Toposolid(s) to build on (several are allowed), then click Finish");
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return null; }
                // Only element ids are kept. The filter has already limited picks to Toposolids.
                return refs.Select(r => r.ElementId).ToList();
            });
        }
        catch (IxnenoUserException ex) { problem = ex.Message; }
        catch (Exception ex)
        {
            Log.Error("IXNENO: picking Toposolid failed.", ex);
            problem = "Could not pick the Toposolid:\n" + ex.Message;
        }
        finally
        {
            _busy = false;
            Show();
            Activate();
        }

        if (problem != null)
        {
            UpdateState("Ready.");
            Dialogs.Warn(this, problem);
            return;
        }
        // Cancelling or picking nothing keeps the previous picks.
        if (picked == null || picked.Count == 0)
        {
            UpdateState(_topoIds.Count == 0
                ? "Nothing picked. IXNENO will find the Toposolid itself."
                : "Pick cancelled. The previous Toposolid(s) are kept.");
            return;
        }
        // A new pick replaces the earlier Toposolids instead of adding to them.
        _topoIds.Clear();
        _topoIds.AddRange(picked);
        ShowTopoState();
        Log.Info($"IXNENO: user picked {picked.Count} Toposolid(s): " +
                 $"[{string.Join(",", picked.Select(i => i.ToString()))}].");
        UpdateState(_segments.Count > 0
            ? $"{picked.Count} Toposolid(s) picked. The envelope will be built on them."
            : _maxHeightMode
                ? $"{picked.Count} Toposolid(s) picked. Click Generate Max Height Plane."
                : $"{picked.Count} Toposolid(s) picked. Now pick the boundary lines.");
    }

    // ---------------------------------------------------------- toolbar clicks

    private void OnApplyBulkVert(object sender, RoutedEventArgs e)
    {
        // Stepped rows carry their own heights, so the bulk vertical and angle skip them. The text
        // goes in as typed and is checked at Generate.
        foreach (SegmentRow r in TargetRows().Where(r => !r.IsStepped)) r.VerticalHeight = txt_bulk_vert.Text;
    }

    private void OnApplyBulkAngle(object sender, RoutedEventArgs e)
    {
        foreach (SegmentRow r in TargetRows().Where(r => !r.IsStepped)) r.Angle = txt_bulk_angle.Text;
    }

    private void OnApplyBulkRule(object sender, RoutedEventArgs e)
    {
        if (!(cmb_bulk_rule.SelectedItem is string rule)) return;
        // Unlike the numeric bulk buttons, the rule applies to stepped rows too.
        foreach (SegmentRow r in TargetRows()) r.Rule = rule;
        RefreshRuleLists();
        UpdateProfile();
    }

    // ----------------------------------------------- Drawer: rules reference

    /// <summary>
    /// Slide the rules reference out beside the window or back. The drawer is
    /// a column, so the window grows to make room rather than covering the
    /// builder controls.
    /// </summary>
    private void OnToggleRules(object sender, RoutedEventArgs e)
    {
        bool on = btn_rules.IsChecked == true;
        // The images are read on the first opening only.
        if (on && !_rulesLoaded)
        {
            LoadRuleImages();
            _rulesLoaded = true;
        }
        btn_rules.Content = (on ? "◄   " : "►   ")
                            + "High in Relation to Boundary Rules for planning envelopes";
        if (on)
        {
            col_drawer.Width = new GridLength(RulesPanelWidth);
            rules_panel.Visibility = Visibility.Visible;
            _drawerShift = 0;
            // Grow to the left, moving the window by no more than the
            // screen leaves.
            if (WindowState == WindowState.Normal)
            {
                // avail is the room between the window's left edge and the left of the whole
                // desktop. With Left = 200, the shift is 200: the window moves to 0 and widens by
                // 380. Closing moves it back by the same 200.
                double avail = Left - SystemParameters.VirtualScreenLeft;
                _drawerShift = Math.Max(0, Math.Min(RulesPanelWidth, avail));
                Left -= _drawerShift;
                Width += RulesPanelWidth;
            }
        }
        else
        {
            col_drawer.Width = new GridLength(0);
            rules_panel.Visibility = Visibility.Collapsed;
            if (WindowState == WindowState.Normal)
            {
                // Width never drops below MinWidth. A maximised window is neither moved nor
                // resized, and its _drawerShift stays 0.
                Width = Math.Max(MinWidth, Width - RulesPanelWidth);
                Left += _drawerShift;
            }
            _drawerShift = 0;
        }
    }

    /// <summary>
    /// How far the window moved left when the drawer opened, so closing can move it back by that
    /// much.
    /// </summary>
    private double _drawerShift;

    /// <summary>
    /// One click to edit a cell, the way a spreadsheet works. Template columns
    /// are left to handle their own clicks.
    /// </summary>
    private void OnGridPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Ctrl and Shift clicks keep the grid's own multi-selection.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0) return;
        DependencyObject d = e.OriginalSource as DependencyObject;
        // Walks up from the clicked visual to its cell. Reaching a column header stops the walk,
        // and the click is then left alone.
        while (d != null && !(d is DataGridCell) && !(d is System.Windows.Controls.Primitives.DataGridColumnHeader))
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        if (!(d is DataGridCell cell) || cell.IsEditing || cell.IsReadOnly) return;
        // Template columns, such as the Rule combo, handle their own clicks.
        if (cell.Column is DataGridTemplateColumn) return;
        if (!cell.IsFocused) cell.Focus();
        // The clicked cell becomes the only selected cell and the current cell, so BeginEdit edits
        // it.
        dgv_segments.SelectedCells.Clear();
        dgv_segments.CurrentCell = new DataGridCellInfo(cell);
        cell.IsSelected = true;
        dgv_segments.BeginEdit();
        // The edit box's text is all selected, so typing replaces the value.
        if (cell.Content is System.Windows.Controls.TextBox box)
        {
            box.Focus();
            box.SelectAll();
        }
        // The event stays unhandled so the grid still receives the click.
        e.Handled = false;
    }

    /// <summary>Load the bundled rule images into the drawer.</summary>
    private void LoadRuleImages()
    {
        void Load(System.Windows.Controls.Image img, string resource)
        {
            try
            {
                using Stream stream = typeof(IxnenoDashboard).Assembly.GetManifestResourceStream(resource);
                // Resource names are used as they stand. A name not found gives a null stream,
                // which is logged and skipped.
                if (stream == null) { Log.Warn("IXNENO: rule image '" + resource + "' not found."); return; }
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image before the using block disposes the stream. Freeze
                // makes the bitmap read-only.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                bmp.Freeze();
                img.Source = bmp;
            }
            catch (Exception ex) { Log.Warn("IXNENO: could not load rule image '" + resource + "': " + ex.Message); }
        }
        Load(img_ixneno, "rule_ixneno_standard.jpg");
        Load(img_mixed_suburban, "rule_mixed_suburban.jpeg");
        Load(img_mixed_urban, "rule_mixed_urban.jpeg");
        Load(img_thab_first, "rule_thab_first20.jpeg");
        Load(img_thab_past, "rule_thab_past20.jpeg");
        Load(img_qld, "rule_qld_stepped.png");
    }


    // --------------------------------------------------------------- colour

    private async void OnPickColor(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Revit's own colour dialog first, so the colour chosen matches Revit's.
        Color picked = null;
        bool usedRevitDialog = false;
        try
        {
            Color current = _selectedColor;
            picked = await RevitTask.RunAsync(app =>
            {
                var dlg = new Autodesk.Revit.UI.ColorSelectionDialog { OriginalColor = current };
                var res = dlg.Show();
                // Cancelling Revit's dialog returns null. The colour then stays as it is, and no
                // fallback opens.
                return res == ItemSelectionDialogResult.Confirmed ? dlg.SelectedColor : null;
            });
            usedRevitDialog = true;
        }
        catch (Exception ex)
        {
            Log.Warn("IXNENO: Revit colour dialog unavailable, using Windows picker. " + ex.Message);
        }
        // usedRevitDialog stays false only if RunAsync threw.
        if (!usedRevitDialog)
        {
            // Windows fallback only when the Revit event could not run at all.
            using var cd = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(_selectedColor.Red, _selectedColor.Green, _selectedColor.Blue),
                FullOpen = true
            };
            if (cd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                picked = new Color(cd.Color.R, cd.Color.G, cd.Color.B);
        }
        // Only a valid colour is applied. A new Color is stored from its three components, and the
        // button shows the same colour.
        if (picked is { IsValid: true })
        {
            _selectedColor = new Color(picked.Red, picked.Green, picked.Blue);
            btn_color.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(picked.Red, picked.Green, picked.Blue));
        }
        // Focus returns to the dashboard after either dialog.
        Activate();
    }

    // ------------------------------------------------------------- generate

    private async void OnGenerate(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        CommitGridEdit();
        if (_segments.Count == 0)
        {
            // The one combination that works without a single boundary
            // line: a max height plane over the picked Toposolid.
            if (!_maxHeightMode || _topoIds.Count == 0)
            {
                Dialogs.Warn(this, "Pick the boundary lines first (\"Pick Boundary Lines\").");
                return;
            }
        }

        // Licence check, done before any prompt or Revit work.
        if (!LicenseGate.Ensure("ixneno", _revitHandle, "IXNENO")) return;

        // Open lines with max height on need the site crop loop: without it
        // the surface carries on to the Toposolid edge. Ask once per
        // boundary when none is picked; a second Generate goes straight on.
        if (!_maxHeightMode && !_isClosed && _segments.Count > 0 && chk_max_height.IsChecked == true && _cropLoop == null && !_cropAsked)
        {
            _cropAsked = true;
            if (Dialogs.Confirm(this,
                    "These lines are not a closed loop, so where they are open the max "
                    + "height surface carries on to the edge of the Toposolid.\n\n"
                    + "Pick a closed loop of lines to crop it?\n\n"
                    + "Yes = pick the crop loop now,  No = generate without it "
                    + "(you can still use \"Pick Crop Loop\" later)."))
            {
                if (!await PickCropAsync()) return;   // no loop picked: stay put
            }
        }

        // Any invalid value stops the run here, before the window turns busy or Revit is touched.
        if (!TryBuildRequest(out IxnenoRequest request, out string error))
        {
            Dialogs.Warn(this, error);
            return;
        }

        // From here the window is busy: the buttons are off, the grid is disabled, the cursor
        // waits, and closing is refused until SetBusy(false).
        SetBusy(true, "Waiting for Revit... (finish any active Revit command if this does not start)");

        try
        {
            Document doc = _document;
            var curves = request.Segments.Select(s => s.Curve).ToList();
            // ToList copies the picks into a list for the Revit lambda.
            var picked = _topoIds.ToList();     // Toposolid(s) picked this session, if any

            // No boundary lines: build straight on the picked Toposolid(s).
            IxnenoProbe probe;
            // No segments can reach this point only in Max Height mode with picked Toposolids, as
            // checked at the top.
            if (request.Segments.Count == 0)
            {
                probe = MakeTopoProbe();
            }
            else
            {
                // IxnenoEngine.Probe receives the curves and any picked Toposolid ids. Its
                // HasTerrain decides between building on terrain and asking for a base plane.
                probe = await RevitTask.RunAsync(app =>
                {
                    Document live = app.ActiveUIDocument?.Document;
                    // Checked again in each Revit call because the user can switch projects
                    // between the awaits.
                    if (live == null || !doc.IsValidObject || !live.Equals(doc))
                        throw new IxnenoUserException("Switch back to the project \"" + (doc.IsValidObject ? doc.Title : "?") + "\" (the one the boundary was picked in) and try again.");
                    return IxnenoEngine.Probe(doc, curves, picked);
                });
            }
            if (probe.HasTerrain)
            {
                request.TerrainElementIds.AddRange(probe.TerrainIds);
            }
            else
            {
                // No terrain found: the user chooses a base plane instead.
                SetBusy(false, "Choose a base plane...");
                var dialog = new BasePlaneDialog(probe.BasePlanes, probe.NoTerrainReason) { Owner = this };
                // Busy is lifted while this dialog is open. Cancelling returns with the window
                // usable again.
                if (dialog.ShowDialog() != true)
                {
                    UpdateState("Cancelled: no base plane chosen.");
                    return;
                }
                request.BasePlaneId = dialog.Selected.Id;
                SetBusy(true, $"Building from {dialog.Selected.Kind} \"{dialog.Selected.Name}\"...");
            }

            IxnenoResult result = await RevitTask.RunAsync(app =>
            {
                Document live2 = app.ActiveUIDocument?.Document;
                if (live2 == null || !doc.IsValidObject || !live2.Equals(doc))
                    throw new IxnenoUserException("Switch back to the project \"" + (doc.IsValidObject ? doc.Title : "?") + "\" (the one the boundary was picked in) and try again.");
                return IxnenoEngine.Generate(doc, request);
            });

            string cutKind = request.BasePlaneId != null ? "plane cuts" : "terrain cuts";
            // Surface results report the faces made, and solid results report the cuts made, by
            // terrain or plane.
            string message = result.IsSurfaces
                ? $"Success! Generated {result.ElementName} as {result.FacesMade} thin plane solids.\n\nOpen a 3D View to see it!"
                : $"Success! Generated {result.ElementName}.\n"
                  + $"The perfectly smooth envelope was sculpted using {result.CutsMade} {cutKind} and painted with your custom graphic override.\n\n"
                  + "Open a 3D View to see it!";
            if (request.Notes.Count > 0)
                message += "\n\n" + string.Join("\n", request.Notes);
            if (result.CutsFailed > 0)
                message += $"\n\nNote: {result.CutsFailed} cut(s) could not be applied (details in the log).";
            if (result.Warnings.Count > 0)
                message += "\n\n" + string.Join("\n", result.Warnings);

            // Busy is cleared before Close, because OnClosing refuses to close while _busy is set.
            SetBusy(false, "Done.");
            Dialogs.Info(this, message);
            // Keep Revit in front while the dashboard closes.
            WindowOwner.BringToFront(_revitHandle);
            // Revit is brought to the front before the close, right after it, and once more at
            // ApplicationIdle, when the close has finished.
            Close();
            WindowOwner.BringToFront(_revitHandle);
            Dispatcher.BeginInvoke(new Action(() => WindowOwner.BringToFront(_revitHandle)),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        catch (IxnenoUserException ex)
        {
            // User-facing problems leave the window open and are not logged. Other failures are
            // logged and shown with the log file path.
            SetBusy(false, "Ready.");
            Dialogs.Warn(this, ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error("IXNENO: generation failed.", ex);
            SetBusy(false, "Failed - see log.");
            Dialogs.Error(this, "Error Generating Envelope:\n" + ex.Message + "\n\nLog: " + Log.CurrentFile);
        }
    }

    /// <summary>Validate the board and turn it into an engine request.</summary>
    private bool TryBuildRequest(out IxnenoRequest request, out string error)
    {
        request = new IxnenoRequest
        {
            ApplyMaxHeight = chk_max_height.IsChecked == true,
            ColorRed = _selectedColor.Red,
            ColorGreen = _selectedColor.Green,
            ColorBlue = _selectedColor.Blue
        };
        error = null;
        // Problems are collected rather than stopping at the first, so the user sees them all at
        // once. A valid max height is stored even when Max height is unticked, and an invalid one
        // is a problem only when ticked. Unparsable transparency becomes 50, and numbers are
        // clamped, so 150 becomes 100.
        var problems = new List<string>();

        // Max height (m)
        if (SegmentValueRules.TryParseNumber(txt_max_height.Text, out double mh) && mh > 0)
            request.MaxHeightMetres = mh;
        else if (request.ApplyMaxHeight)
            problems.Add("Max height \"" + txt_max_height.Text + "\" is not a positive number.");

        // Transparency %
        request.TransparencyPercent = int.TryParse(txt_transparency.Text?.Trim(), out int t)
            ? Math.Max(0, Math.Min(100, t)) : 50;

        foreach (var row in _segments)
        {
            // A stepped segment carries its own steps.
            if (row.IsStepped)
            {
                // Stepped rows pass their own Validate check. They are sent with zero vertical,
                // offset and rise, angle 90 and a clone of their steps.
                if (!row.Steps.Validate(out string why))
                {
                    problems.Add($"Segment {row.ID}: {why}");
                    continue;
                }
                // The definition text is normalised and then parsed as an integer for the engine.
                int steppedDef = int.Parse(SegmentValueRules.NormaliseDefinition(row.Definition));
                // The last argument is true unless Flip is ticked.
                request.Segments.Add(new SegmentInput(row.CurveObj, 0, 0, 90, 0, 0, request.MaxHeightMetres, steppedDef, !(chk_flip.IsChecked == true)) { Steps = row.Steps.Clone() });
                continue;
            }
            // The | chain runs all five parses so every out value is assigned, as in
            // UpdateProfile.
            if (!SegmentValueRules.TryParseNumber(row.VerticalHeight, out double v)
                | !SegmentValueRules.TryParseNumber(row.Angle, out double a)
                | !SegmentValueRules.TryParseNumber(row.Offset, out double o)
                | !SegmentValueRules.TryParseNumber(row.Rise, out double r2)
                | !SegmentValueRules.TryParseNumber(row.Angle2, out double a2))
            {
                problems.Add($"Segment {row.ID}: a value is not a number.");
                continue;
            }

            // Angles outside 0–90 are rejected here, while the preview and the slope editor clamp
            // them.
            if (a < 0 || a > 90 || a2 < 0 || a2 > 90)
            {
                problems.Add($"Segment {row.ID}: angles must be between 0 and 90.");
                continue;
            }

            int def = int.Parse(SegmentValueRules.NormaliseDefinition(row.Definition));

            request.Segments.Add(new SegmentInput(
                row.CurveObj, v, o, a, r2, a2, request.MaxHeightMetres, def, !(chk_flip.IsChecked == true)));
        }

        request.IsClosedLoop = _isClosed;
        request.ConcaveConnect = cmb_concave.SelectedIndex == 1;    // "Connect concave sides"
        // The crop loop is sent only with open lines, as a new list.
        request.CropLoop = !_isClosed && _cropLoop != null ? _cropLoop.ToList() : null;
        request.MaxHeightOnly = _maxHeightMode;
        // Max Height with open lines is an error. With no segments, the plane over picked
        // Toposolids passes.
        if (_maxHeightMode && _segments.Count > 0 && !_isClosed)
            problems.Add("The Max Height plane needs a closed loop of lines.");
        // Surfaces are forced in Max Height mode and for open lines, and otherwise the Planes box
        // decides. Plane thickness below is accepted from 0.25 to 1 mm inclusive, so 0.2 and 1.5
        // are both rejected.
        request.SurfacesOnly = _maxHeightMode || !_isClosed || chk_planes.IsChecked == true;

        // Plane thickness (mm), used when cutting with planes
        if (SegmentValueRules.TryParseNumber(txt_thickness.Text, out double th) && th >= 0.25 && th <= 1.0)
            request.PlaneThicknessMm = th;
        else
            problems.Add("Plane thickness must be between 0.25 and 1 mm.");

        // Edge line colour override.
        request.OverrideEdges = chk_edges.IsChecked == true;
        // The edges take the envelope colour. OverrideEdges decides whether they are used.
        request.EdgeColorRed = _selectedColor.Red;
        request.EdgeColorGreen = _selectedColor.Green;
        request.EdgeColorBlue = _selectedColor.Blue;

        // Where the envelope solid is placed: the Mass or the Generic Models category.
        request.Category = cmb_category.SelectedIndex == 1 ? IxnenoCategory.GenericModel : IxnenoCategory.Mass;

        // Element name: a name typed by the user is used when it is valid.
        string chosenName = (txt_name.Text ?? "").Trim();
        // An empty name, or one equal to the suggestion, is not sent as a custom name.
        if (chosenName.Length > 0 && chosenName != _suggestedName)
        {
            // Any one of these characters rejects the name.
            if (chosenName.IndexOfAny(new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' }) >= 0)
                problems.Add("The name cannot contain any of these characters:  \\ : { } [ ] | ; < > ? ` ~");
            else
            {
                request.CustomName = chosenName;
            }
        }

        if (problems.Count == 0) return true;
        // At most 15 problems are listed. With 18, the message ends "... and 3 more."
        error = "Please fix these values first:\n\n" + string.Join("\n", problems.Take(15));
        if (problems.Count > 15) error += $"\n... and {problems.Count - 15} more.";
        return false;
    }

    private void SetBusy(bool busy, string status)
    {
        // Besides the flag, the grid and cursor follow busy, and UpdateState refreshes the
        // buttons.
        _busy = busy;
        dgv_segments.IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;
        UpdateState(status);
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // No closing while a Revit job is running.
        if (_busy)
        {
            // Cancelling keeps the window open while a Revit job may still use it.
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }

    /// <summary>Close even while a job is marked as running.</summary>
    internal void ForceClose()
    {
        // _busy is cleared first, otherwise OnClosing would cancel the close.
        _busy = false;
        Close();
    }

    /// <summary>Lets only Toposolids be picked.</summary>
    private sealed class TopoFilter : Autodesk.Revit.UI.Selection.ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            // Uses the same category test as the pre-selection in OnPickTopo.
            Category c = elem.Category;
            return c != null && c.Id.Value == (long)BuiltInCategory.OST_Toposolid;
        }

        /// <summary>
        /// Sub-element references such as faces are never accepted, so only whole elements can be
        /// picked.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }
}
