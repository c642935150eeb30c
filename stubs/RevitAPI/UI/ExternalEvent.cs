// Stand-in for Revit: ExternalEvent, which here runs its handler at once, on the caller's thread, when raised.
using System;

namespace Autodesk.Revit.UI
{
    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private bool _disposed;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        /// <summary>
        /// Stand-in only: the UIApplication handlers run against. When null, the UIApplication constructed
        /// most recently is used; when there is none, Raise answers Pending and runs nothing.
        /// </summary>
        public static UIApplication StandInApplication { get; set; }

        /// <summary>
        /// Stand-in only: what Raise answers. Accepted (default) runs the handler; Denied, TimedOut or
        /// Pending answer that without running it, as a busy Revit would.
        /// </summary>
        public static ExternalEventRequest StandInRaiseAnswer { get; set; } = ExternalEventRequest.Accepted;

        internal static UIApplication LastCreatedUIApplication;

        public static ExternalEvent Create(IExternalEventHandler handler) =>
            new ExternalEvent(handler ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("handler"));

        public ExternalEventRequest Raise()
        {
            if (_disposed) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The external event has been disposed of.");
            if (StandInRaiseAnswer != ExternalEventRequest.Accepted) return StandInRaiseAnswer;
            var app = StandInApplication ?? LastCreatedUIApplication;
            if (app == null) return ExternalEventRequest.Pending;
            _handler.Execute(app);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => _disposed = true;
    }
}
