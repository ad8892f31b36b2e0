// Stand-in for Revit's API (RevitAPI.dll): transactions with real undo, failure handling types, attributes, exceptions.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }

    /// <summary>Changes are recorded in the document's undo log; RollBack (or Dispose while started) undoes back to Start.</summary>
    public class Transaction : IDisposable
    {
        readonly Document doc; int mark; TransactionStatus status; FailureHandlingOptions options = new FailureHandlingOptions();
        public Transaction(Document document, string name) { doc = document; Name = name; }
        public string Name { get; }
        public TransactionStatus Start()
        {
            if (doc.tx != null) throw new InvalidOperationException("A transaction is already started in this document.");
            if (doc.IsReadOnly || doc.linked) throw new InvalidOperationException("The document cannot be modified.");
            mark = doc.log.Count; doc.tx = this;
            return status = TransactionStatus.Started;
        }
        /// <summary>
        /// Commit always returns Committed here because no failures are ever posted; in Revit,
        /// failure handling during a commit can end with the transaction rolled back.
        /// </summary>
        public TransactionStatus Commit()
        {
            Started();
            if (doc.subs > 0) throw new InvalidOperationException("A sub-transaction is still started.");
            doc.tx = null;
            if (doc.groups == 0) doc.log.Clear();
            return status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            Started();
            doc.Undo(mark); doc.tx = null; doc.subs = 0;
            return status = TransactionStatus.RolledBack;
        }
        public TransactionStatus GetStatus() => status;
        public FailureHandlingOptions GetFailureHandlingOptions() => options;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { this.options = options; }
        public void Dispose() { if (status == TransactionStatus.Started && doc.tx == this) RollBack(); }
        void Started() { if (status != TransactionStatus.Started || doc.tx != this) throw new InvalidOperationException("The transaction has not been started."); }
    }

    public class SubTransaction : IDisposable
    {
        readonly Document doc; int mark; Transaction owner; TransactionStatus status;
        public SubTransaction(Document document) { doc = document; }
        public TransactionStatus Start()
        {
            if (doc.tx == null) throw new InvalidOperationException("A sub-transaction needs a started transaction.");
            if (status == TransactionStatus.Started) throw new InvalidOperationException("The sub-transaction is already started.");
            mark = doc.log.Count; owner = doc.tx; doc.subs++;
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() { Started(); doc.subs--; return status = TransactionStatus.Committed; }
        public TransactionStatus RollBack() { Started(); doc.Undo(mark); doc.subs--; return status = TransactionStatus.RolledBack; }
        public TransactionStatus GetStatus() => status;
        public void Dispose() { if (status == TransactionStatus.Started) { if (doc.tx == owner) RollBack(); else status = TransactionStatus.RolledBack; } }
        void Started() { if (status != TransactionStatus.Started || doc.tx != owner) throw new InvalidOperationException("The sub-transaction has not been started."); }
    }

    /// <summary>RollBack undoes the transactions committed inside the group; Assimilate keeps them.</summary>
    public class TransactionGroup : IDisposable
    {
        readonly Document doc; int mark; TransactionStatus status;
        public TransactionGroup(Document document, string name) { doc = document; Name = name; }
        public string Name { get; }
        public TransactionStatus Start()
        {
            if (doc.tx != null) throw new InvalidOperationException("A transaction group cannot start inside a transaction.");
            if (status == TransactionStatus.Started) throw new InvalidOperationException("The group is already started.");
            mark = doc.log.Count; doc.groups++;
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Assimilate()
        {
            Started();
            if (doc.tx != null) throw new InvalidOperationException("A transaction inside the group is still started.");
            // Assimilate only keeps the group's changes here, while Revit also merges the group's
            // transactions into a single undo step.
            if (--doc.groups == 0) doc.log.Clear();
            return status = TransactionStatus.Committed;
        }
        public TransactionStatus RollBack()
        {
            Started();
            doc.tx?.RollBack(); doc.Undo(mark); doc.groups--;
            return status = TransactionStatus.RolledBack;
        }
        public TransactionStatus GetStatus() => status;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
        void Started() { if (status != TransactionStatus.Started) throw new InvalidOperationException("The group has not been started."); }
    }

    public class FailureHandlingOptions
    {
        /// <summary>
        /// clearAfterRollback is stored but nothing here reads it, while Revit uses it to decide
        /// whether failures are cleared after a rollback.
        /// </summary>
        internal bool clearAfterRollback; internal IFailuresPreprocessor preprocessor;
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { this.clearAfterRollback = clearAfterRollback; return this; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { this.preprocessor = preprocessor; return this; }
    }
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }
    /// <summary>The stand-in posts no failures, so a preprocessor is never called.</summary>
    public interface IFailuresPreprocessor { FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor); }
    public class FailuresAccessor
    {
        readonly List<FailureMessageAccessor> messages = new List<FailureMessageAccessor>();
        internal FailuresAccessor() { }
        public IList<FailureMessageAccessor> GetFailureMessages() => messages;
    }
    public class FailureMessageAccessor
    {
        readonly FailureSeverity severity; readonly string text;
        internal FailureMessageAccessor(FailureSeverity s, string t) { severity = s; text = t; }
        public FailureSeverity GetSeverity() => severity;
        public string GetDescriptionText() => text;
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }
    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : Exception { public ApplicationException(string message) : base(message) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string message = "An argument is not valid.") : base(message) { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string message = "The operation was cancelled.") : base(message) { } }
}
