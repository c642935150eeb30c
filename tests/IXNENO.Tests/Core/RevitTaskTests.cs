using Autodesk.Revit.UI;
using IXNENO.Core.Revit;
using Xunit;

namespace IXNENO.Tests.Core;

/// <summary>
/// RevitTask over the stand-in's ExternalEvent, whose Raise answers StandInRaiseAnswer and, when
/// Accepted, runs the handler at once against StandInApplication.
/// </summary>
[Collection(SharedState.Collection)]
public sealed class RevitTaskTests : IDisposable
{
    private readonly UIApplication _app = new(new Autodesk.Revit.ApplicationServices.Application());

    // Work that is never completed would hang the test; it fails after this instead.
    private static Task<T> Done<T>(Task<T> task) => task.WaitAsync(TimeSpan.FromSeconds(10));

    public RevitTaskTests()
    {
        // xUnit builds a new instance for each test, so this setup runs before every test.
        RevitTask.Initialize();
        ExternalEvent.StandInApplication = _app;
    }

    public void Dispose()
    {
        // The statics are reset here because the theory and the pending test change the Raise
        // answer.
        ExternalEvent.StandInRaiseAnswer = ExternalEventRequest.Accepted;
        ExternalEvent.StandInApplication = null;
    }

    [Fact]
    public async Task Work_runs_on_the_event_and_completes_with_its_result_or_its_exception()
    {
        var boom = new InvalidTimeZoneException("boom");

        var result = RevitTask.RunAsync(app => app);
        var failed = RevitTask.RunAsync(new Action<UIApplication>(_ => throw boom)).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Same(_app, await Done(result));
        // ThrowsAsync returns the exception that was caught, and Assert.Same proves the task
        // failed with the very instance thrown, not a wrapper.
        Assert.Same(boom, await Assert.ThrowsAsync<InvalidTimeZoneException>(() => failed));
    }

    [Fact]
    public async Task A_later_raise_also_runs_work_left_queued_by_a_pending_one()
    {
        // A Pending answer runs nothing, so the first work stays queued and its task stays
        // incomplete.
        ExternalEvent.StandInRaiseAnswer = ExternalEventRequest.Pending;
        var first = RevitTask.RunAsync(_ => 1);
        Assert.False(first.IsCompleted);

        ExternalEvent.StandInRaiseAnswer = ExternalEventRequest.Accepted;
        // This raise is accepted and its handler also drains the earlier queued work, so first
        // yields 1 and second yields 2.
        var second = RevitTask.RunAsync(_ => 2);

        Assert.Equal((1, 2), (await Done(first), await Done(second)));
    }

    [Theory]
    [InlineData(ExternalEventRequest.Denied)]
    [InlineData(ExternalEventRequest.TimedOut)]
    public async Task A_refused_raise_fails_all_queued_work_which_then_never_runs(ExternalEventRequest answer)
    {
        int ran = 0;
        ExternalEvent.StandInRaiseAnswer = ExternalEventRequest.Pending;
        // Each work item increments ran when it runs, so the count shows how many items were
        // actually executed.
        var queued = RevitTask.RunAsync(_ => ++ran);
        ExternalEvent.StandInRaiseAnswer = answer;
        var refused = RevitTask.RunAsync(_ => ++ran);

        foreach (var task in new[] { queued, refused })
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Done(task));
            // StartsWith allows the message to carry more text after the fixed opening.
            Assert.StartsWith("Revit is busy and refused the request.", ex.Message);
        }
        ExternalEvent.StandInRaiseAnswer = ExternalEventRequest.Accepted;
        // Neither refused item ran, so ran is still 0 here and this work returns 1.
        Assert.Equal(1, await Done(RevitTask.RunAsync(_ => ++ran)));
    }
}
