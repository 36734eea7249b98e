using System;
using ObviNo.Connectors.DBF;
using Realisable.Data.Transform;

namespace ObviNo.Connectors
{
    /// <summary>
    /// Shared by the import objects of one push run: holds the run's audit controller and reports
    /// each failed transaction to it.
    /// </summary>
    public class ImportHelper
    {
        private string _transformId;

        public ImportHelper(string transformId, ITransformAuditController auditController)
        {
            _transformId = transformId;
            AuditController = auditController;
        }

        public ITransformAuditController AuditController { get; private set; }

        public void LogError(Transaction transaction, Exception exception, string message)
        {
            LogError(transaction, String.Format("{0} {1}", message, exception.Message));
        }

        public void LogError(Transaction transaction, string message)
        {
            TraceWriter.WriteError(message);
            AuditController.OnError(_transformId, transaction, message);
        }
    }
}
