// Stand-in for Revit: TaskDialog and ColorSelectionDialog. With no user present, dialogs print to the console and answer at once.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogIcon { TaskDialogIconNone = 0, TaskDialogIconWarning = 1, TaskDialogIconError = 2, TaskDialogIconInformation = 3, TaskDialogIconShield = 4 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public class TaskDialog : APIObject
    {
        private static readonly List<string> Shown = new();

        /// <summary>
        /// Stand-in only: the text of every task dialog shown so far, oldest first, one entry per dialog
        /// (title, main instruction, main content, expanded content, footer; empty parts left out; joined by new lines).
        /// </summary>
        public static IReadOnlyList<string> ShownTexts { get { lock (Shown) return Shown.ToList(); } }

        /// <summary>Stand-in only: forgets the recorded dialog texts.</summary>
        public static void ClearShownTexts() { lock (Shown) Shown.Clear(); }

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public string VerificationText { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public bool TitleAutoPrefix { get; set; } = true;
        public bool EnableMarqueeProgressBar { get; set; }
        public bool WasVerificationChecked() => false;

        public TaskDialogResult Show()
        {
            Record(Title, MainInstruction, MainContent, ExpandedContent, FooterText);
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            if (CommonButtons.HasFlag(TaskDialogCommonButtons.Ok)) return TaskDialogResult.Ok;
            if (CommonButtons.HasFlag(TaskDialogCommonButtons.Close)) return TaskDialogResult.Close;
            if (CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel)) return TaskDialogResult.Cancel;
            return CommonButtons == TaskDialogCommonButtons.None ? TaskDialogResult.Close : TaskDialogResult.Cancel;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();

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
