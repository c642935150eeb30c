using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXNENO.Core.Modules;
using IXNENO.Core.Revit;
using Xunit;

namespace IXNENO.Tests.Core;

public class SilentFailureHandlerTests
{
    /// <summary>
    /// A new GUID on each call keeps every definition distinct from those made by earlier tests in
    /// the same process.
    /// </summary>
    private static FailureDefinitionId Define(FailureSeverity severity, string text)
    {
        var id = new FailureDefinitionId(Guid.NewGuid());
        FailureDefinition.CreateFailureDefinition(id, severity, text);
        return id;
    }

    private static Document NewProject() => new Autodesk.Revit.ApplicationServices.Application().NewProjectDocument("");

    [Fact]
    public void Attached_to_a_transaction_it_records_and_deletes_warnings_so_the_commit_goes_through()
    {
        var doc = NewProject();
        var handler = new SilentFailureHandler();
        using var t = new Transaction(doc, "IXNENO test");
        // Attach is called before Start, so the handler is already in place when Commit processes
        // the posted warning.
        SilentFailureHandler.Attach(t, handler);
        t.Start();
        doc.PostFailure(new FailureMessage(Define(FailureSeverity.Warning, "Line is slightly off axis.")));

        // The commit succeeds only because the handler deleted the warning and answered that
        // processing may continue.
        Assert.Equal(TransactionStatus.Committed, t.Commit());
        Assert.Equal(new[] { "Line is slightly off axis." }, handler.Warnings);
        Assert.Empty(handler.Errors);
        // Attach also sets the options to clear failures after a rollback and not to force modal
        // handling, which the next two asserts check.
        var options = t.GetFailureHandlingOptions();
        Assert.True(options.GetClearAfterRollback());
        Assert.False(options.GetForcedModalHandling());
    }

    /// <summary>Runs the handler inside Revit's failure processing and keeps what it answered and left.</summary>
    private sealed class Probe : IFailuresPreprocessor
    {
        /// <summary>
        /// The real handler is wrapped so the test can see its answer and its recorded lists as
        /// well as the transaction status.
        /// </summary>
        public readonly SilentFailureHandler Inner = new();
        public FailureProcessingResult Answer;
        public List<FailureSeverity> Left = new();
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            Answer = Inner.PreprocessFailures(failures);
            // The messages are read after the inner handler has run, so Left holds only what it
            // did not delete.
            Left = failures.GetFailureMessages().Select(f => f.GetSeverity()).ToList();
            return Answer;
        }
    }

    // Any severity but Warning is an error: it stays, is recorded, and the transaction rolls back.
    [Theory]
    [InlineData(new[] { FailureSeverity.Warning, FailureSeverity.Warning }, FailureProcessingResult.Continue, 0)]
    [InlineData(new[] { FailureSeverity.Warning, FailureSeverity.Error }, FailureProcessingResult.ProceedWithRollBack, 1)]
    [InlineData(new[] { FailureSeverity.DocumentCorruption }, FailureProcessingResult.ProceedWithRollBack, 1)]
    public void Warnings_are_deleted_and_any_error_rolls_back(FailureSeverity[] severities, FailureProcessingResult answer, int errors)
    {
        var doc = NewProject();
        var probe = new Probe();
        using var t = new Transaction(doc, "IXNENO test");
        // The probe is set directly rather than through Attach, so the handler runs inside it and
        // its answer can be checked.
        t.GetFailureHandlingOptions().SetFailuresPreprocessor(probe);
        t.Start();
        // Each message text is the severity plus its index, such as "Warning 0" and "Error 1", so
        // no two texts are the same.
        foreach (var (s, i) in severities.Select((s, i) => (s, i)))
            doc.PostFailure(new FailureMessage(Define(s, s + " " + i)));

        var status = t.Commit();

        Assert.Equal(answer, probe.Answer);
        // With Warning and Error, the handler deletes the warning and answers ProceedWithRollBack,
        // so Commit gives RolledBack, Left is [Error], and one warning and one error are recorded.
        Assert.Equal(errors == 0 ? TransactionStatus.Committed : TransactionStatus.RolledBack, status);
        Assert.All(probe.Left, s => Assert.NotEqual(FailureSeverity.Warning, s));
        Assert.Equal(errors, probe.Left.Count);
        Assert.Equal(severities.Count(s => s == FailureSeverity.Warning), probe.Inner.Warnings.Count);
        Assert.Equal(errors, probe.Inner.Errors.Count);
    }
}

[Collection(SharedState.Collection)] // a new UIApplication becomes the stand-in ExternalEvent's default
public class ProjectDocumentAvailabilityTests
{
    /// <summary>
    /// An empty subclass is enough to build the availability check, because the tests exercise only
    /// the inherited IsCommandAvailable.
    /// </summary>
    private sealed class Availability : ProjectDocumentAvailability { }

    [Fact]
    public void A_tool_is_available_only_with_a_project_document_open()
    {
        var revit = new Autodesk.Revit.ApplicationServices.Application();
        var ui = new UIApplication(revit);
        var availability = new Availability();

        // A null application gives false rather than an exception.
        Assert.False(availability.IsCommandAvailable(null, new CategorySet()));
        Assert.False(availability.IsCommandAvailable(ui, new CategorySet()));
        revit.NewProjectDocument("");
        Assert.True(availability.IsCommandAvailable(ui, new CategorySet()));
    }

    [Fact]
    public void A_family_document_does_not_make_a_tool_available()
    {
        var revit = new Autodesk.Revit.ApplicationServices.Application();
        var ui = new UIApplication(revit);
        // The newest document is a family document, so the tool stays unavailable although a
        // document is open.
        revit.NewFamilyDocument("Metric Generic Model.rft");

        Assert.False(new Availability().IsCommandAvailable(ui, new CategorySet()));
    }
}
