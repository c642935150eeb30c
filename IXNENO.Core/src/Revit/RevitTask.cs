/*
 * Callers on any thread wrap their delegate in a WorkItem, push it onto one shared concurrent
 * queue and raise a single ExternalEvent. When Revit later calls Handler.Execute on its API
 * thread, the handler drains the whole queue and completes each item's TaskCompletionSource with
 * the result or the exception. Initialize has to run before any RunAsync call; until then RunAsync
 * throws instead of queuing. The typed RunAsync is the only path: the Action overload just wraps
 * its delegate.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using IXNENO.Core.Logging;

namespace IXNENO.Core.Revit;

/// <summary>
/// Runs work on Revit's API thread and gives back the result, so the rest of IXNENO never calls the API
/// directly. This is the one mechanism Revit sanctions for touching the API from a thread other than
/// the one it handed us when our external command started.
///
/// A modeless window (<see cref="SingleWindow{TWindow}"/>) is the common case: its buttons are live while
/// Revit is idle, the click lands on the dispatcher, and the code behind it has no API context - the
/// "wrong thread" crash this exists to break.
///
/// Two calls are safe from any thread: <see cref="RunAsync{T}(Func{UIApplication,T})"/> and
/// <see cref="RunAsync(Action{UIApplication})"/>. Both marshal onto Revit's thread, run the work there,
/// and complete the returned Task with continuations run asynchronously, so awaiting straight back
/// onto the dispatcher is safe.
///
/// Call <see cref="Initialize"/> once at start-up. A failure to create the ExternalEvent then surfaces
/// at launch rather than as a stack of "API context is not available" reports at random points.
/// </summary>
public static class RevitTask
{
    /// <summary>
    /// Shared by all callers and the handler. One Raise can serve many items, because Execute
    /// empties the queue rather than taking one.
    /// </summary>
    private static readonly ConcurrentQueue<IWorkItem> Queue = new();
    /// <summary>
    /// Assigned only in Initialize, and never reset afterwards.
    /// </summary>
    private static ExternalEvent? _event;

    /// <summary>True once the ExternalEvent exists. <see cref="RunAsync{T}(Func{UIApplication,T})"/> before this throws.</summary>
    public static bool IsInitialized => _event != null;

    /// <summary>
    /// Create the ExternalEvent. Call once from <c>IExternalApplication.OnStartup</c>. It must be
    /// created then, on Revit's main thread.
    /// Calling it again is a no-op.
    /// </summary>
    public static void Initialize()
    {
        if (_event != null) return;
        _event = ExternalEvent.Create(new Handler());
    }

    /// <summary>
    /// Run <paramref name="work"/> on Revit's API thread and return what it produced.
    ///
    /// Safe to await from anywhere. The UI code behind a button needs no API knowledge and never
    /// touches a raw <see cref="ExternalEvent"/>. Exceptions propagate to the
    /// awaiter as-is, so an Autodesk operation-cancelled still reads as a cancellation.
    ///
    /// If Revit cannot dispatch right now - it is busy opening or saving - the returned Task faults
    /// with an <see cref="InvalidOperationException"/> naming that, rather than hanging forever.
    /// </summary>
    public static Task<T> RunAsync<T>(Func<UIApplication, T> work)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));
        if (_event == null)
            throw new InvalidOperationException(
                "RevitTask.Initialize() was not called during start-up.");

        // Enqueued before Raise, so a handler that runs straight away already finds the item.
        var item = new WorkItem<T>(work);
        Queue.Enqueue(item);

        var request = _event.Raise();
        // On Denied or TimedOut, every queued item is failed, not only this one, including items
        // other callers queued while relying on an earlier Raise. Any other result leaves the
        // items queued for Execute.
        if (request == ExternalEventRequest.Denied || request == ExternalEventRequest.TimedOut)
        {
            Log.Warn($"RevitTask: ExternalEvent.Raise returned {request}.");
            var ex = new InvalidOperationException(
                "Revit is busy and refused the request. Finish the current Revit operation (press Esc) and try again.");
            while (Queue.TryDequeue(out var dropped)) dropped.Fail(ex);
        }
        // Completes only when Handler runs the item or the refusal branch above fails it.
        return item.Completion.Task;
    }

    /// <summary>
    /// Run <paramref name="work"/> on Revit's API thread. Exceptions inside the delegate propagate to
    /// the awaiter, as with <see cref="RunAsync{T}(Func{UIApplication,T})"/>.
    /// </summary>
    public static Task RunAsync(Action<UIApplication> work)
    {
        if (work == null) throw new ArgumentNullException(nameof(work));
        // Wrapped as a Func returning true, so both overloads share one queue and one completion
        // path.
        return RunAsync(app => { work(app); return true; });
    }

    private interface IWorkItem
    {
        void Run(UIApplication app);
        void Fail(Exception ex);
    }

    private sealed class WorkItem<T> : IWorkItem
    {
        private readonly Func<UIApplication, T> _work;
        /// <summary>
        /// Continuations run asynchronously, so code awaiting this task does not run inline on
        /// Revit's thread inside Execute and hold up the rest of the drain loop.
        /// </summary>
        public readonly TaskCompletionSource<T> Completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public WorkItem(Func<UIApplication, T> work) => _work = work;

        public void Run(UIApplication app)
        {
            // TrySet rather than Set, so a second completion of the same item is ignored instead
            // of throwing.
            try { Completion.TrySetResult(_work(app)); }
            catch (Exception ex) { Completion.TrySetException(ex); }
        }

        public void Fail(Exception ex) => Completion.TrySetException(ex);
    }

    private sealed class Handler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            // Keeps dequeuing until the queue is empty, so items enqueued while earlier ones run
            // are also handled in this call.
            while (Queue.TryDequeue(out var item))
                item.Run(app);
        }
        public string GetName() => "IXNENO.RevitTask";
    }
}
