/*
 * Revit calls PreprocessFailures during commit with the transaction's current failure messages.
 * Each warning's text goes into Warnings and the warning is deleted; the text of every message of
 * any other severity goes into Errors. Attach installs the handler in the transaction's options,
 * and the lists accumulate on the instance, so callers read them after Commit.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace IXNENO.Core.Revit;

/// <summary>
/// A failures preprocessor that lets a transaction commit through *warnings* (recorded, then deleted)
/// while still rolling back on *errors*.
///
/// Warnings are deleted *inside* the preprocessor, so they never stay queued on the transaction.
/// </summary>
public sealed class SilentFailureHandler : IFailuresPreprocessor
{
    public List<string> Warnings { get; } = new();
    public List<string> Errors { get; } = new();

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        var hasErrors = false;

        foreach (var failureMessage in failuresAccessor.GetFailureMessages())
        {
            var desc = failureMessage.GetDescriptionText();
            // Only FailureSeverity.Warning is treated as removable. Every other severity is
            // recorded as an error.
            if (failureMessage.GetSeverity() == FailureSeverity.Warning)
            {
                Warnings.Add(desc);
                failuresAccessor.DeleteWarning(failureMessage);
            }
            else
            {
                Errors.Add(desc);
                hasErrors = true;
            }
        }

        // A single error rolls back the whole transaction, even though the warnings in the same
        // pass were already deleted. Continue is returned only when there were no errors.
        return hasErrors
            ? FailureProcessingResult.ProceedWithRollBack
            : FailureProcessingResult.Continue;
    }

    /// <summary>
    /// Attach the handler to a transaction before <c>Start()</c>. Pulls the option boilerplate every
    /// caller repeated: failures are cleared after a rollback and are never handled modally.
    /// </summary>
    public static void Attach(Transaction transaction, SilentFailureHandler handler)
    {
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(handler);
        // Without this, failures from a rolled-back transaction could remain for Revit to report.
        options.SetClearAfterRollback(true);
        // Keeps Revit from putting up its own modal failure dialog over the handler's result.
        options.SetForcedModalHandling(false);
        transaction.SetFailureHandlingOptions(options);
    }
}
