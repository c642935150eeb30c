/*
 * Colours ribbon panel title bars through reflection on the underlying Autodesk.Windows ribbon
 * objects, retrying later because those objects may not exist yet when the tab is built. Add only
 * queues a request. Apply tries every queued request once and subscribes to Revit's Idling event
 * if any remain. OnIdling retries on each idle pass and unsubscribes once the queue is empty or
 * the attempt limit is passed, logging and discarding whatever is left. The queue, hook flag and
 * attempt counter are static and shared by all calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using IXNENO.Core.Logging;

namespace IXNENO.App.Ribbon;

/// <summary>
/// Colours a panel's title strip. The Revit API exposes no panel-tab colour; the
/// background seam is the Autodesk.Windows panel's
/// CustomPanelTitleBarBackground property, set here to a SolidColorBrush.
///
/// Windows-only and best-effort — if the property or ribbon shape isn't there on a
/// given Revit build, the panels simply keep the default title bar.
/// </summary>
internal static class PanelTint
{
    private sealed class Request
    {
        public string TabName = "";
        public string PanelName = "";
        public RibbonPanel Panel = null!;
        public Color Color;
    }

    /// <summary>
    /// Requests not yet applied; a request leaves the list as soon as its colour is set.
    /// </summary>
    private static readonly List<Request> Pending = new();
    private static bool _hooked;
    /// <summary>
    /// Counts idle passes that still had work, across the whole session.
    /// </summary>
    private static int _attempts;

    /// <summary>Queues a colour for a panel.</summary>
    public static void Add(string tabName, RibbonPanel panel, Color color)
    {
        Pending.Add(new Request { TabName = tabName, PanelName = panel.Name, Panel = panel, Color = color });
    }

    /// <summary>Applies queued colours now, and again on a few idling events until
    /// every panel is found (the Autodesk.Windows ribbon is built lazily).</summary>
    public static void Apply(UIControlledApplication app)
    {
        TryAll();
        if (Pending.Count > 0 && !_hooked)
        {
            _hooked = true;
            app.Idling += OnIdling;
        }
    }

    private static void OnIdling(object? sender, IdlingEventArgs e)
    {
        TryAll();
        // The counter is incremented before the comparison and only while work remains, so the
        // 21st idle pass with pending panels is the last one; with an empty queue the handler
        // unsubscribes without counting.
        if (Pending.Count == 0 || ++_attempts > 20)
        {
            ((UIApplication)sender!).Idling -= OnIdling;
            if (Pending.Count > 0)
                Log.Warn($"Ribbon: could not colour {Pending.Count} panel title(s).");
            Pending.Clear();
        }
    }

    private static void TryAll()
    {
        // Iterates over a copy because successful requests are removed from Pending inside the
        // loop.
        foreach (var request in Pending.ToList())
        {
            if (TryOne(request)) Pending.Remove(request);
        }
    }

    private static bool TryOne(Request request)
    {
        try
        {
            // Preferred: the panel's own ribbon-panel object via the (internal) getter.
            object? panelObject = null;
            // Looks up the panel getter by name through reflection; when it is absent or returns
            // null, the name search below is used instead.
            var getter = typeof(RibbonPanel).GetMethod("getRibbonPanel",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (getter != null)
                panelObject = getter.Invoke(request.Panel, null);

            // Fallback: search the live Autodesk.Windows ribbon tree by names.
            panelObject ??= FindByName(request.TabName, request.PanelName);
            if (panelObject == null) return false;

            // Returning false leaves the request queued, so a ribbon shape without this property
            // is retried until the idle limit and then logged.
            var prop = panelObject.GetType().GetProperty("CustomPanelTitleBarBackground");
            if (prop == null) return false;

            var brush = new SolidColorBrush(request.Color);
            // Freezing makes the WPF brush read-only, so the ribbon can use it without it being
            // changed later.
            brush.Freeze();
            prop.SetValue(panelObject, brush);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("Ribbon: panel colour failed: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the first panel object on a tab with a matching title whose Source title equals
    /// panelName, or null when AdWindows is not loaded or nothing matches. The matching is by
    /// display text only.
    /// </summary>
    private static object? FindByName(string tabName, string panelName)
    {
        var asm = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == "AdWindows");
        var cm = asm?.GetType("Autodesk.Windows.ComponentManager");
        var ribbon = cm?.GetProperty("Ribbon", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
        if (ribbon == null) return null;

        if (ribbon.GetType().GetProperty("Tabs")?.GetValue(ribbon) is not IEnumerable tabs) return null;
        foreach (var tab in tabs)
        {
            if (tab.GetType().GetProperty("Title")?.GetValue(tab) as string != tabName) continue;
            if (tab.GetType().GetProperty("Panels")?.GetValue(tab) is not IEnumerable panels) continue;
            foreach (var panel in panels)
            {
                var source = panel.GetType().GetProperty("Source")?.GetValue(panel);
                if (source?.GetType().GetProperty("Title")?.GetValue(source) as string == panelName)
                    return panel;
            }
        }
        return null;
    }
}
