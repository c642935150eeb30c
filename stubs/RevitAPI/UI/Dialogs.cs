// Stand-in for Revit: TaskDialog and ColorSelectionDialog. With no user present, dialogs print to the console and answer at once.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogIcon { TaskDialogIconError = 2 }

    public enum TaskDialogResult { Close = 8 }

    public class TaskDialog : APIObject
    {
        private static readonly List<string> Shown = new();

        /// <summary>
        /// Stand-in only: the text of every task dialog shown so far, oldest first, one entry per dialog
        /// (title, main instruction, main content, expanded content; empty parts left out; joined by new lines).
        /// </summary>
        public static IReadOnlyList<string> ShownTexts { get { lock (Shown) return Shown.ToList(); } }

        public TaskDialog(string title) { Title = title; }

        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogIcon MainIcon { get; set; }

        /// <summary>The dialog has no buttons but its close box, so it answers Close.</summary>
        public TaskDialogResult Show()
        {
            Record(Title, MainInstruction, MainContent, ExpandedContent);
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        private static void Record(params string[] parts)
        {
            string text = string.Join(Environment.NewLine, parts.Where(p => !string.IsNullOrEmpty(p)));
            lock (Shown) Shown.Add(text);
            Console.Out.WriteLine("[TaskDialog] " + text.Replace(Environment.NewLine, Environment.NewLine + "             "));
        }
    }

    public enum ItemSelectionDialogResult { Confirmed = 0, Canceled = 1 }

    public class ColorSelectionDialog : APIObject
    {
        public ColorSelectionDialog() { }
        public Color OriginalColor { get; set; }
        public Color SelectedColor { get; private set; }

        /// <summary>No user to pick a colour: the dialog is cancelled and SelectedColor keeps the original.</summary>
        public ItemSelectionDialogResult Show()
        {
            SelectedColor = OriginalColor;
            return ItemSelectionDialogResult.Canceled;
        }
    }
}
