/*
 * Contract for an import step: Initialise receives the run's settings, helpers and connection
 * details, then CreateTransactions processes the transactions.
 */
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors.DBF
{
    interface IImportProcess
    {
        void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController);

        void CreateTransactions();
    }
}
