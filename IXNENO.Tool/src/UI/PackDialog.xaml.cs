/*
 * Builds one checkbox per candidate rule, listing the rule being edited first and then the other
 * user rules from RuleCatalog. Each box is kept paired with its rule. On OK the trimmed name must
 * be non-empty and at least one box ticked. Only then are PackName and Chosen set and the dialog
 * closed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IXNENO.Tool.Models;
using IXNENO.UI.Icons;

namespace IXNENO.Tool.UI
{
    // Create or update a user rule pack: name it and tick the rules that belong in it.
    public partial class PackDialog : Window
    {
        public string PackName { get; private set; }
        public List<RuleDef> Chosen { get; private set; }

        /// <summary>
        /// Pairs each checkbox with its rule, so OK can map the ticked boxes back to RuleDef
        /// objects in display order.
        /// </summary>
        private readonly List<(CheckBox, RuleDef)> _items = new List<(CheckBox, RuleDef)>();

        // current: non-null when updating a pack from its edit screen (ticked and listed first);
        // null when creating a new pack (every existing rule is offered, nothing pre-ticked)
        public PackDialog(RuleDef current, string suggestedName)
        {
            InitializeComponent();
            WindowIcon.Apply(this);
            txt_name.Text = suggestedName ?? "";

            var list = new List<RuleDef>();
            if (current != null) list.Add(current);
            // Catalog rules with the current rule's name are skipped by name, so the name appears
            // once, as current.
            foreach (var r in RuleCatalog.UserRules)
                if (current == null || r.Name != current.Name) list.Add(r);

            foreach (var r in list)
            {
                // Only the exact instance passed as current starts ticked; RuleDef does not
                // overload ==, so this is a reference comparison.
                var cb = new CheckBox
                {
                    Content = r.Name + (r.Stepped ? "   (stepped)" : ""),
                    IsChecked = (r == current),
                    Margin = new System.Windows.Thickness(0, 2, 0, 2)
                };
                pnl_rules.Children.Add(cb);
                _items.Add((cb, r));
            }
            Loaded += (s, e) =>
            {
                txt_name.Focus();
                txt_name.SelectAll();
            };
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            var name = (txt_name.Text ?? "").Trim();
            // An error only sets lbl_error's text, which stays shown until a later OK replaces it.
            if (name.Length == 0) { lbl_error.Text = "Please type a pack name."; return; }
            var chosen = _items.Where(i => i.Item1.IsChecked == true).Select(i => i.Item2).ToList();
            if (chosen.Count == 0) { lbl_error.Text = "Tick at least one rule."; return; }
            PackName = name;
            Chosen = chosen;
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
