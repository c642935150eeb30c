/*
 * Vets each keystroke and paste by building the text the box would hold afterwards and matching it
 * against one pattern. Input that fails is dropped. The grid overload listens once at grid level,
 * because cell editors come and go as editing starts and stops, and it only checks boxes inside
 * the listed numeric columns. The TextBox overload guards the given boxes directly.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IXNENO.Tool.UI
{
    // Keeps the rule-editor table strictly numeric: while a cell is edited, a keystroke that would
    // leave the cell without a number shape (letters, a second decimal point, ...) is
    // rejected as it's typed.
    internal static class NumericCellInput
    {
        // Empty, or a number with at most one decimal point and an optional leading minus sign.
        private static readonly Regex Shape = new Regex(@"^-?[0-9]*[.,]?[0-9]*$", RegexOptions.Compiled);

        /// <summary>
        /// Null never matches. An empty string, a lone "-" or a lone separator all pass, so numbers
        /// that are only partly typed are not blocked.
        /// </summary>
        internal static bool IsAcceptable(string text) => text != null && Shape.IsMatch(text);

        // Grid cells only become TextBoxes while edited; the headers identify the numeric ones.
        private static readonly string[] NumericHeaders =
        {
            "Vertical (m)", "Offset (m)", "Angle (°)", "Rise (m)", "Angle 2 (°)"
        };

        // Wires the guard onto the whole grid: every edit box created while a numeric column is being
        // changed is vetted, and pasted text is vetted as well.
        internal static void Attach(DataGrid grid)
        {
            // PreviewTextInput tunnels through the grid before reaching the edit box, so
            // OriginalSource is that box, and setting Handled stops the character from being
            // inserted.
            grid.PreviewTextInput += (s, e) =>
            {
                if (!(e.OriginalSource is TextBox box) || !IsNumericCell(box)) return;
                if (!IsAcceptable(Prospective(box, e.Text))) e.Handled = true;
            };
            // A text box takes the space bar without raising PreviewTextInput, so it is refused here.
            grid.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Space && e.OriginalSource is TextBox box && IsNumericCell(box)) e.Handled = true;
            };
            DataObject.AddPastingHandler(grid, (s, e) =>
            {
                if (!(e.OriginalSource is TextBox box) || !IsNumericCell(box)) return;
                var pasted = e.DataObject.GetData(DataFormats.UnicodeText) as string;
                // Data with no Unicode text yields null and cancels the paste. The check is made
                // on the trimmed pasted text, and that trimmed text is what is pasted.
                if (pasted == null || !IsAcceptable(Prospective(box, pasted.Trim()))) e.CancelCommand();
                else e.DataObject = new DataObject(DataFormats.UnicodeText, pasted.Trim());
            });
        }

        // Non-grid overload — same guard, but for standalone TextBoxes that are not inside a DataGrid.
        internal static void Attach(params TextBox[] boxes)
        {
            // Each box gets its own handlers, which capture that box, and no column header check
            // applies.
            foreach (var box in boxes)
            {
                box.PreviewTextInput += (s, e) =>
                {
                    if (!IsAcceptable(Prospective(box, e.Text))) e.Handled = true;
                };
                box.PreviewKeyDown += (s, e) => { if (e.Key == Key.Space) e.Handled = true; };
                DataObject.AddPastingHandler(box, (s, e) =>
                {
                    var pasted = e.DataObject.GetData(DataFormats.UnicodeText) as string;
                    if (pasted == null || !IsAcceptable(Prospective(box, pasted.Trim()))) e.CancelCommand();
                    else e.DataObject = new DataObject(DataFormats.UnicodeText, pasted.Trim());
                });
            }
        }

        private static bool IsNumericCell(TextBox box)
        {
            var cell = FindParent<DataGridCell>(box);
            // A box outside any cell, or a column whose header is not a string, gives -1 here, so
            // its input is left unchecked.
            return cell != null && Array.IndexOf(NumericHeaders, cell.Column?.Header as string) >= 0;
        }

        // The text the box would hold once the keystroke (or paste) is applied.
        private static string Prospective(TextBox box, string input)
        {
            var text = box.Text ?? string.Empty;
            int start = Math.Max(0, Math.Min(box.SelectionStart, text.Length));
            int length = Math.Max(0, Math.Min(box.SelectionLength, text.Length - start));
            // The selection is clamped to the text, then replaced by the input. For example,
            // "12.5" with "2." selected (start 1, length 2) and input "7" becomes "15" and then
            // "175".
            return text.Remove(start, length).Insert(start, input);
        }

        /// <summary>
        /// Walks up the visual tree starting from d itself, and returns null when no ancestor is a
        /// T.
        /// </summary>
        private static T FindParent<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null && !(d is T)) d = VisualTreeHelper.GetParent(d);
            return d as T;
        }
    }
}
