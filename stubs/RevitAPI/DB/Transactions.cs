// Stand-in for Revit: Transaction and failure handling (FailureHandlingOptions, IFailuresPreprocessor, FailuresAccessor, FailureMessage).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit also has the statuses Pending, Error and Proceed; this stub has only these four, and
    /// its transactions end only as Committed or RolledBack.
    /// </summary>
    public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3 }
    public enum FailureSeverity { Warning = 1, Error = 2, DocumentCorruption = 3 }
    /// <summary>
    /// Revit also has ProceedWithCommit and WaitForUserInput. A preprocessor here can only let
    /// Commit go on or roll the transaction back.
    /// </summary>
    public enum FailureProcessingResult { Continue = 0, ProceedWithRollBack = 1 }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class Transaction : APIObject
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions _options = new FailureHandlingOptions();
        private (Dictionary<long, Element>, Dictionary<XYZ[], ElementId>) _snapshot;
        private string _name;

        public Transaction(Document document, string name)
        {
            _doc = document ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("document");
            _name = name;
        }

        public TransactionStatus Start()
        {
            if (_status != TransactionStatus.Uninitialized)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
            if (string.IsNullOrEmpty(_name))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has no name.");
            if (_doc.OpenTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Another transaction is already open in the document.");
            _snapshot = _doc.Snapshot();
            _doc.PendingFailures.Clear();
            _doc.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => Commit(_options);

        public TransactionStatus Commit(FailureHandlingOptions options)
        {
            RequireStarted();
            var failures = _doc.PendingFailures;
            if (failures.Count > 0 && options.GetFailuresPreprocessor() is IFailuresPreprocessor pre)
            {
                var accessor = new FailuresAccessor(failures);
                if (pre.PreprocessFailures(accessor) == FailureProcessingResult.ProceedWithRollBack) return Undo();
            }
            // Nobody is here to resolve an error in a dialog, so any error left rolls the transaction back.
            if (failures.Any(f => f.GetSeverity() >= FailureSeverity.Error)) return Undo();
            failures.Clear();
            _doc.OpenTransaction = null;
            return _status = TransactionStatus.Committed;
        }

        private TransactionStatus Undo()
        {
            _doc.Restore(_snapshot);
            _doc.PendingFailures.Clear();
            _doc.OpenTransaction = null;
            return _status = TransactionStatus.RolledBack;
        }

        private void RequireStarted()
        {
            if (_status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started or has already ended.");
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => _options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) =>
            _options = options ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException("options");

        /// <summary>As in Revit, disposing of a transaction still open rolls it back.</summary>
        public override void Dispose()
        {
            if (_status == TransactionStatus.Started) Undo();
        }
    }

    public class FailureHandlingOptions : APIObject
    {
        private IFailuresPreprocessor _preprocessor;
        internal FailureHandlingOptions() { }

        public bool GetClearAfterRollback() => ClearAfterRollback;
        public bool GetForcedModalHandling() => ForcedModalHandling;
        public IFailuresPreprocessor GetFailuresPreprocessor() => _preprocessor;

        /// <summary>
        /// Both flags are only stored and returned. Commit and Undo never read them, so unlike
        /// Revit, they change nothing about how failures are handled or cleared.
        /// </summary>
        private bool ClearAfterRollback, ForcedModalHandling = true;

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { _preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
        public FailureHandlingOptions SetForcedModalHandling(bool forcedModalHandling) { ForcedModalHandling = forcedModalHandling; return this; }
    }

    public class FailuresAccessor : APIObject
    {
        private readonly List<FailureMessage> _failures;
        internal FailuresAccessor(List<FailureMessage> failures) { _failures = failures; }

        public IList<FailureMessageAccessor> GetFailureMessages() => _failures.Select(f => new FailureMessageAccessor(f)).ToList();

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("failure");
            if (failure.GetSeverity() != FailureSeverity.Warning)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.", "failure");
            _failures.Remove(failure.Message);
        }
    }

    public class FailureMessageAccessor : APIObject
    {
        internal readonly FailureMessage Message;
        internal FailureMessageAccessor(FailureMessage message) { Message = message; }
        public string GetDescriptionText() => Message.GetDescriptionText();
        public FailureSeverity GetSeverity() => Message.GetSeverity();
    }

    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    /// <summary>Registered failure definitions: what severity and text each FailureDefinitionId stands for.</summary>
    public class FailureDefinition : APIObject
    {
        private static readonly Dictionary<Guid, FailureDefinition> Registry = new();
        private FailureDefinition(FailureSeverity severity, string messageString)
        {
            Severity = severity; Description = messageString;
        }

        /// <summary>
        /// Registration works at any time in this stub. Revit accepts new failure definitions only
        /// while the application is starting up.
        /// </summary>
        public static FailureDefinition CreateFailureDefinition(FailureDefinitionId id, FailureSeverity severity, string messageString)
        {
            if (id == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("id");
            lock (Registry)
            {
                if (Registry.ContainsKey(id.Guid))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("A failure definition with this id is already registered.", "id");
                return Registry[id.Guid] = new FailureDefinition(severity, messageString ?? "");
            }
        }

        internal static FailureDefinition Find(FailureDefinitionId id)
        {
            lock (Registry) return id != null && Registry.TryGetValue(id.Guid, out var d) ? d : null;
        }

        internal FailureSeverity Severity { get; }
        internal string Description { get; }
    }

    public class FailureMessage : APIObject
    {
        private readonly FailureDefinition _definition;

        public FailureMessage(FailureDefinitionId id)
        {
            _definition = FailureDefinition.Find(id)
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The failure definition id is not registered.", "id");
        }

        public FailureSeverity GetSeverity() => _definition.Severity;
        public string GetDescriptionText() => _definition.Description;
    }
}
