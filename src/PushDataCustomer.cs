/*
 * Imports customer records into the arcust table. Initialise stores the job context and connects
 * the Client, so it must run before CreateTransactions. CreateTransactions walks the iterator,
 * checks that the first transaction is a Customers record, raises the process audit event and
 * hands each transaction to CreateEntry. CreateEntry looks up the customer number and either
 * updates the existing row or inserts a new one built on default values, then raises the matching
 * audit event. On failure it logs the error and rethrows or moves on according to the configured
 * error action.
 */
using System;
using System.Linq;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;
using ObviNo.Connectors;
using System.Data;
using Realisable.JobDefinition;

namespace ObviNo.Connectors.DBF
{
    class PushDataCustomer : IImportProcess
    {
        const string CUSTOMER_RECORD_ID = "Customers";
        private string _transformId;
        private TransactionIterator _iterator;
        private eERPUpdateOperation _updateOperation;
        private eTransformErrorAction _errorAction;
        private ImportHelper _helper;
        private SystemConnectorDTO _systemConnector;
        /// <summary>
        /// Connected in Logon, and every lookup, update and insert made for this import goes
        /// through this one instance.
        /// </summary>
        private Client _client = new Client();
        private ITransformAuditController _auditController;

        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction,
            ImportHelper helper, SystemConnectorDTO systemConnector, ITransformAuditController auditController)
        {
            this._transformId = transformId;
            this._iterator = iterator;
            this._updateOperation = updateOperation;
            this._errorAction = errorAction;
            this._helper = helper;
            this._systemConnector = systemConnector;
            this._auditController = auditController;

            Logon(systemConnector);
        }

        public void CreateTransactions()
        {
            // Leave if there are no records
            if (_iterator.EOF) return;

            // count serves only to run the structure check on the first transaction, so later
            // transactions are not compared with the record id.
            var count = 0;
            while (_iterator.Read())
            {
                //Get the transaction
                var transaction = _iterator.Item();

                //Do we have the right kind of import file?
                if (count == 0)
                {
                    // NOTE: The transaction id always equals the Record Id which in turn is the ExportFilename!
                    if (transaction.TransactionId != CUSTOMER_RECORD_ID)
                    {
                        // This throw sits outside CreateEntry's try, so it ends the import
                        // whatever the configured error action, before any record is written.
                        throw new Exception(String.Format(
                            "Invalid Data Structure. The Customer Import does not contain a [{1}] record.",
                            transaction.TransactionId, CUSTOMER_RECORD_ID));
                    }
                }

                //Get a handle to the helper on/process event
                _helper.AuditController.OnProcess(_transformId, transaction);

                //Create the entry
                CreateEntry(transaction);

                count++;
            }
        }

        private void CreateEntry(Transaction transaction)
        {
            try
            {
                // Transactions without a set custno are skipped silently: no row is written, no
                // insert or update audit event is raised and no error is logged.
                if (transaction.HasField("custno") && transaction.IsFieldSet("custno"))
                {
                    var custno = transaction.GetValue("custno").ToString();
                    var entry = new ProTable("arcust");

                    // One lookup per transaction decides the path: a custno with any matching row
                    // is updated, and otherwise a new row is inserted.
                    if (DoesCustnoExist(custno))
                    {
                        //Existing record

                        //Copy all the values from the transaction into the 'entry'
                        _client.PopulateProTableFromTransaction(ref entry, transaction);

                        //Execute our update query
                        var isSuccessful = _client.UpdateARCUST(entry, custno);
                        // A false result is turned into an exception, so it passes through the
                        // same error-action handling below as any thrown failure.
                        if (isSuccessful)
                        {
                            _helper.AuditController.OnUpdate(_transformId, transaction);
                        }
                        else
                        {
                            throw new Exception(String.Format("ARCUST update query failed for Custno '{0}'.", custno));
                        }
                    }
                    else
                    {
                        //New record

                        //Populate the 'entry' with default values
                        _client.PopulateProTableWithDefaults(ref entry);

                        //Copy all the values from the transaction into the 'entry'
                        _client.PopulateProTableFromTransaction(ref entry, transaction);

                        //Execute our Insert query
                        var isSuccessful = _client.Insert(entry);
                        // The entry received its defaults first and the transaction's values
                        // second, so the transaction's values are copied onto an entry that
                        // already holds the defaults.
                        if (isSuccessful)
                        {
                            _helper.AuditController.OnInsert(_transformId, transaction);
                        }
                        else
                        {
                            throw new Exception("ARCUST Insert query failed.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Abort logs and rethrows, stopping CreateTransactions at this record. Resave and
                // Continue log and let the loop go on to the next transaction. Any other action
                // value swallows the exception without logging.
                switch (_errorAction)
                {
                    case eTransformErrorAction.Abort:
                        // Rethrow the exception
                        _helper.LogError(transaction, ex,
                            "Error whilst processing Customer record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.Resave:
                        _helper.LogError(transaction, ex,
                            "Error whilst processing Customer record. The entry will be attempt resave.");
                        break;
                    case eTransformErrorAction.Continue:
                        _helper.LogError(transaction, ex,
                            "Error whilst processing Customer record. The entry will be discarded.");
                        // Continue means eat the exception!
                        break;
                }
            }
        }

        /// <summary>Logon using the passed system connector settings</summary>
        /// <param name="system">Logon information needed to create a connection</param>
        private void Logon(SystemConnectorDTO system)
        {
            _client.Connect(system);
        }

        private bool DoesCustnoExist(string custno)
        {
            TraceWriter.Write(String.Format("DoesCustnoExist({0})", custno));

            var arcusts = _client.GetARCUSTForCustno(custno);

            // Returns true when the query yields at least one arcust row for this custno, and the
            // row data itself is not used.
            return arcusts.Rows.Count > 0;
        }
    }
}
