/*
 * Shows a list of base-plane options, preselects one, and hands the user's pick back through
 * Selected when DialogResult is true. The caller supplies the options and an optional reason text.
 * OK, double-click and Cancel all end by setting DialogResult. The last accepted id is kept in a
 * static field, so the next dialog opened in the same process starts on that option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IXNENO.Tool.Engine;
using IXNENO.UI.Icons;

namespace IXNENO.Tool.UI
{
    /// <summary>
    /// Chooser for the Level / Reference Plane that acts as the envelope's base.
    /// </summary>
    public partial class BasePlaneDialog : Window
    {
        /// <summary>
        /// This field is static, so it outlives each dialog instance; -1 is its value before any
        /// OK.
        /// </summary>
        private static long _lastChoice = -1;   // sticky for the session

        /// <summary>The plane to use as the base. Valid only when the dialog closed with OK.</summary>
        public BasePlaneOption? Selected { get; private set; }

        public BasePlaneDialog(IReadOnlyList<BasePlaneOption> options, string? reason)
        {
            InitializeComponent();
            WindowIcon.Apply(this);

            // A null or blank reason keeps the default prompt from the XAML; otherwise the reason
            // is put in front of a longer prompt.
            if (!string.IsNullOrWhiteSpace(reason))
            {
                lbl_reason.Text = reason +
                    " Select the Level or Reference Plane the envelope should start from. Heights are measured " +
                    "up from it, like they would be from the terrain.";
            }

            lst_planes.ItemsSource = options;
            // With no options the empty-list notice shows and OK is disabled, so Selected is never
            // set.
            lbl_empty.Visibility = options.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            btn_ok.IsEnabled = options.Count > 0;

            // pre-select the last choice, else a "Ground" level, else the first option
            var preselect =
                options.FirstOrDefault(o => o.IdValue == _lastChoice) ??
                options.FirstOrDefault(o => o.Kind == "Level" &&
                                            o.Name.IndexOf("ground", StringComparison.OrdinalIgnoreCase) >= 0) ??
                options.FirstOrDefault();
            if (preselect != null)
            {
                lst_planes.SelectedItem = preselect;
                lst_planes.ScrollIntoView(preselect);
            }
        }

        private void OnOk(object sender, RoutedEventArgs e) => Accept();
        /// <summary>
        /// A double-click accepts only when an item is selected, so clicks on empty space do not
        /// raise the message box.
        /// </summary>
        private void OnDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { if (lst_planes.SelectedItem != null) Accept(); }

        private void Accept()
        {
            Selected = lst_planes.SelectedItem as BasePlaneOption;
            if (Selected == null)
            {
                MessageBox.Show(this, "Select a Level or Reference Plane first.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The choice is remembered only on a successful accept, so Cancel leaves the previous
            // choice in place.
            _lastChoice = Selected.IdValue;
            // Setting DialogResult closes the window, while the early return above keeps it open.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
