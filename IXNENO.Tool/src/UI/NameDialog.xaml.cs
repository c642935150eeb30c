/*
 * Asks for one name in a modal prompt. On OK the text is trimmed and rejected if it is empty or if
 * the caller's Validate returns a message. Otherwise it is returned through Value, with
 * DialogResult true.
 */
using System;
using System.Windows;
using IXNENO.UI.Icons;

namespace IXNENO.Tool.UI
{
    // Small themed prompt asking for a single name.
    public partial class NameDialog : Window
    {
        public string Value { get; private set; }

        // Optional validator: returns an error message, or null when the text is acceptable.
        public Func<string, string> Validate { get; set; }

        public NameDialog(string title, string prompt, string initial)
        {
            InitializeComponent();
            WindowIcon.Apply(this);
            Title = title;
            lbl_prompt.Text = prompt;
            txt_value.Text = initial ?? "";
            // Focus and select-all wait until Loaded, so typing straight away replaces the initial
            // text.
            Loaded += (s, e) =>
            {
                txt_value.Focus();
                txt_value.SelectAll();
            };
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            var v = (txt_value.Text ?? "").Trim();
            // The empty check runs first, so Validate only ever sees trimmed, non-empty text.
            var err = v.Length == 0 ? "Please type a name." : Validate?.Invoke(v);
            if (err != null)
            {
                lbl_error.Text = err;
                lbl_error.Visibility = Visibility.Visible;
                return;
            }
            // Value is set only on success, so after a cancel it keeps its default.
            Value = v;
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
