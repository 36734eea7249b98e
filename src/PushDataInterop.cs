/*
 * Entry point the platform calls to push transformed data. Initialise stores the transform
 * definition, iterator, error action, update operation, system settings and audit controller.
 * Process then picks an import object from the transform's type option, initialises it with those
 * values and runs CreateTransactions. Any exception raised on that path is written to the trace
 * and rethrown, so the caller learns that the import failed or was aborted. The import
 * object is disposed afterwards when it implements IDisposable.
 */
using System;
using Realisable.Data.Transform;
using Realisable.JobDefinition;
using Realisable.Resources;
using Realisable.Utils;
using Realisable.Utils.DTO;
using ObviNo.Connectors;

namespace ObviNo.Connectors.DBF
{
    
    public class PushDataInterop : ITransformProcess, IDisposable
    {
        private TransformDefinition _transformDef;
        private TransactionIterator _iterator;
        private bool _testMode;
        private eTransformErrorAction _errAction;
        private eERPUpdateOperation _updateOperation;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;

        public void Initialise(TransformDefinition transformDef, TransactionIterator iterator, bool testMode,
            eTransformErrorAction errAction, eERPUpdateOperation updateOperation, SystemConnectorDTO system,
            ITransformAuditController auditController)
        {
            this._transformDef = transformDef;
            this._iterator = iterator;
            this._testMode = testMode;
            this._errAction = errAction;
            this._updateOperation = updateOperation;
            this._system = system;
            this._auditController = auditController;
        }

        public void Process()
        {
            // Declared outside the try so the finally block can still dispose an object that was
            // created before a later step failed.
            IImportProcess importObject = null;
            try
            {
                //Create our helper
                var helper = new ImportHelper(this._transformDef.TransformId, this._auditController);

                //Create our Import object
                importObject = this.CreateImportObject();

                //Initialise it
                importObject.Initialise(_transformDef.TransformId, _iterator, _updateOperation, _errAction, helper, _system,this._auditController);

                //Create the transactions
                importObject.CreateTransactions();
            }
            catch (Exception ex)
            {
                // This catches failed type conversion, unsupported import types, invalid record
                // structure and records rethrown under the Abort error action alike, traces the
                // message and rethrows.
                TraceWriter.Write("PushDataInterop.Process(EXCEPTION) - START / FINISH");
                TraceWriter.Write("PushDataInterop.Process(EXCEPTION) - {0}", ex.Message);
                throw;
            }
            finally
            {
                //Release the import object if it holds resources
                if (importObject != null && importObject is IDisposable)
                {
                    ((IDisposable)importObject).Dispose();
                    importObject = null;
                }
            }
        }

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// No resources are held, so both the explicit path and the finalizer path do nothing
        /// beyond following the standard dispose pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
        }

        ~PushDataInterop()
        {
            Dispose(false);
        }

        #endregion

        #region Helpers

        private IImportProcess CreateImportObject()
        {
            //Get the Import Type
            var importTypeString = _transformDef.Options.GetProperty<string>(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT);
            //Convert to enum
            var importType = importTypeString.ConvertTo<ImportTypeEnum>();
            // Customers maps to PushDataCustomer and SalesOrder to PushDataSalesOrder. Any other
            // converted value ends in NotImplementedException, which Process traces and rethrows.
            switch (importType)
            {
                case ImportTypeEnum.Customers:
                    {
                        return new PushDataCustomer();
                    }
                case ImportTypeEnum.SalesOrder:
                    {
                        return new PushDataSalesOrder();
                    }
                default:
                    {
                        throw new NotImplementedException(String.Format("We do not support Import Type '{0}'",
                            importType));
                    }
            }
        }
        
        #endregion
    }
}
