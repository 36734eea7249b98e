/*
 * Imports sales orders from a transform's transaction iterator into the somast, soaddr, socomm and
 * sotran tables through a Client connection. Initialise stores the run settings and connects, so
 * it must come before CreateTransactions. CreateTransactions loads system defaults once, checks
 * that the first record is a SalesOrder header, and passes each header to CreateEntry. CreateEntry
 * inserts the header rows under a new sono and then steps the iterator into the header's
 * SalesOrderDetail children, calling CreateDetailEntry for each. The fields _newSono,
 * _arcust_gllink and lineNum carry per-order state from the header to its lines. Errors are
 * logged, then rethrown or swallowed according to the configured error action.
 */
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ObviNo.Connectors.DBF
{
    class PushDataSalesOrder: IImportProcess, IDisposable
    {
        /// <summary>
        /// Transaction ids of the order header records and of their detail children in the
        /// iterator.
        /// </summary>
        const string SALES_ORDER_HDR = "SalesOrder";
        const string SALES_ORDER_DTL = "SalesOrderDetail";

        // Initialisation and transform variables
        private string _transformId;
        private eTransformErrorAction _errAction;
        private eERPUpdateOperation _updateOperation;
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;

        // SYSDATA info KVP
        private Dictionary<string, string> sysdataICDic;
        private Dictionary<string, string> sysdataARDic;

        // Prefdef and default info
        private string _stkloc;
        private string _decprc;
        private string _shiptyp;
        private string _deflink;
        private string _deflink3;
        /// <summary>
        /// Starts each order as the default link prefix and is replaced by the customer's gllink
        /// when ARCUST has one; every detail line of that order uses it as glsale.
        /// </summary>
        private string _arcust_gllink;
        /// <summary>
        /// Default glasst for detail lines; a line replaces it only when its item location has a
        /// non-empty gllink.
        /// </summary>
        private string _iciloc_gllink;
        private string _glarec;


        // For transaction and soheader
        private string _custno;
        /// <summary>
        /// Padded sono of the order being processed, written into the header row, its child rows
        /// and back onto the transactions.
        /// </summary>
        private string _newSono;
        /// <summary>
        /// Detail line counter for the current order, reset to 0 by CreateEntry and incremented
        /// before each detail is built.
        /// </summary>
        private int lineNum;

        /// <summary>
        /// Logon connects the _client field here, so CreateTransactions works only after this call.
        /// </summary>
        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            TraceWriter.Write("Initialize()");

            _auditController = auditController;
            _transformId = transformId;
            _iterator = iterator;
            _errAction = errorAction;
            _updateOperation = updateOperation;
            _wrapper = wrapper;
            _system = system;

            Logon(system);
        }

        public void CreateTransactions()
        {
            TraceWriter.Write("CreateTransactions()");
            // An empty iterator returns before any system data is read, so no defaults are loaded
            // and nothing is inserted.
            if (!_iterator.EOF)
            {
                int counter = 0;

                // Load default information
                sysdataICDic = _client.GetSysdataDictionaryForSysid("IC");
                sysdataARDic = _client.GetSysdataDictionaryForSysid("AR");
                // Values are cut from fixed character positions, so str1 needs at least 6
                // characters, str3 at least 7, str6 at least 15 and the AR link at least 45; a
                // shorter value or a missing key throws here.
                _stkloc = sysdataICDic["str1"].Substring(0, 6);
                _decprc = sysdataICDic["str3"].Substring(6, 1);
                _shiptyp = sysdataICDic["str6"].Substring(0, 15);
                _deflink = sysdataARDic["link"].Substring(39, 6);
                // A blank link falls back to "DEFDEF", so the three-character prefix below becomes
                // "DEF".
                if (_deflink.Trim().Length == 0)
                {
                    _deflink = "DEFDEF";
                }
                // The first three characters of the link become the default for the customer
                // gllink, the item location gllink and the header glarec.
                _deflink3 = _deflink.Substring(0, 3);
                _arcust_gllink = _deflink3;
                _iciloc_gllink = _deflink3;

                _glarec = _deflink3;

                while (_iterator.Read())
                {
                    Transaction t = _iterator.Item();
                    // Only the first record's id is checked; later records are passed to
                    // CreateEntry without this check.
                    if (counter == 0)
                    {
                        if (t.TransactionId != SALES_ORDER_HDR)
                        {
                            throw new Exception(string.Format("Invalid Data Structure. The Sales Invoice Import does not contain a [{1}] record.", t.TransactionId, SALES_ORDER_HDR));
                        }
                    }
                    // OnProcess is reported before the order is built, so the audit records the
                    // attempt even when CreateEntry fails.
                    _wrapper.AuditController.OnProcess(_transformId, t);
                    CreateEntry(t);

                    counter++;
                }
            }
        }

        private void CreateEntry(Transaction transaction)
        {
            TraceWriter.Write("CreateEntry()");
            try
            {
                // Both values are reset per order, so line numbers restart at 1 and a customer
                // without gllink does not inherit the previous customer's link.
                lineNum = 0;
                _arcust_gllink = _deflink3;
                ProTable somast = new ProTable("somast");

                // get custno to check if user has record on system
                if (transaction.HasField("custno") && transaction.IsFieldSet("custno"))
                {
                    // Assign values neccessary for sonos at this point
                    // Get custno from transaction
                    _custno = transaction.GetValue("custno").ToString();

                    // Get new sono
                    _newSono = string.Format("{0,10}", _client.GetNextSono());
                    // Defaults are applied first, then the fixed values below, then the customer's
                    // ARCUST values, and the transaction's own fields are applied last.
                    _client.PopulateProTableWithDefaults(ref somast);
                    somast.SetValue("sono", _newSono);
                    somast.SetValue("custno", _custno);
                    somast.SetValue("fob", _client.GetFOB());
                    somast.SetValue("defloc", _stkloc);
                    somast.SetValue("glarec", _glarec);

                    ProTable soaddr = new ProTable("soaddr");
                    _client.PopulateProTableWithDefaults(ref soaddr);
                    _client.PopulateProTableFromTransaction(ref soaddr, transaction);
                    soaddr.SetValue("sono", _newSono);

                    ProTable socomm = new ProTable("socomm");
                    _client.PopulateProTableWithDefaults(ref socomm);
                    socomm.SetValue("sono", _newSono);

                    // need to get some info
                    DataTable dt = _client.GetARCUSTForCustno(_custno);
                    // Exactly one ARCUST row is required; zero or several rows throw, and nothing
                    // has been inserted at that point.
                    if (dt.Rows.Count == 1)
                    {
                        Dictionary<string, string> dictionaryForARCUST = _client.GetDictionaryFromDataTableOnlyRow(dt);

                        if (dictionaryForARCUST.ContainsKey("pterms"))
                        {
                            somast.SetValue("pterms", dictionaryForARCUST["pterms"]);
                        }
                        if (dictionaryForARCUST.ContainsKey("pdisc"))
                        {
                            somast.SetValue("pdisc", dictionaryForARCUST["pdisc"]);
                        }
                        if (dictionaryForARCUST.ContainsKey("pdays"))
                        {
                            somast.SetValue("pdays", dictionaryForARCUST["pdays"]);
                        }
                        if (dictionaryForARCUST.ContainsKey("pnet"))
                        {
                            somast.SetValue("pnet", dictionaryForARCUST["pnet"]);
                        }
                        if (dictionaryForARCUST.ContainsKey("disc"))
                        {
                            somast.SetValue("disc", dictionaryForARCUST["disc"]);
                        }
                        if (dictionaryForARCUST.ContainsKey("terr"))
                        {
                            somast.SetValue("terr", dictionaryForARCUST["terr"]);
                        }
                        // This also replaces the default used for each line's glsale; it is reset
                        // for each order, so a later customer with no gllink gets the default.
                        if (dictionaryForARCUST.ContainsKey("gllink"))
                        {
                            _arcust_gllink = dictionaryForARCUST["gllink"];
                            somast.SetValue("glarec", _arcust_gllink);
                        }
                        if (dictionaryForARCUST.ContainsKey("salesmn"))
                        {
                            somast.SetValue("salesmn", dictionaryForARCUST["salesmn"]);
                        }
                    }
                    else
                    {
                        TraceWriter.WriteError("No ARCUST record for that guid");
                        throw new Exception(string.Format("Unable to find custno {0} in system.", _custno));
                    }
                    // This runs after the customer values, so fields it maps from the transaction
                    // are applied last.
                    _client.PopulateProTableFromTransaction(ref somast, transaction);

                    // insert sales order header
                    if (_client.Insert(somast) && _client.Insert(soaddr) && _client.Insert(socomm))
                    {
                        if (transaction.HasField("sono"))
                        {
                            // The new sono is written back onto the header transaction so it is
                            // included in what OnInsert reports.
                            transaction.SetFieldValue("sono", _newSono, true);
                        }
                    }
                    else
                    {
                        throw new Exception("SOMAST insert failed.");
                    }
                }
                else
                {
                    throw new Exception("'Custno' field not set.");
                }

                // Now process the child records (SALES_ORDER_DTL)
                if (_iterator.HasChild(SALES_ORDER_DTL))
                {
                    // The iterator is moved down to the detail level, Read walks the children, and
                    // MoveParent returns to the header so the outer loop in CreateTransactions
                    // resumes with the next header.
                    if (_iterator.MoveChild(SALES_ORDER_DTL))
                    {

                        while (_iterator.Read())
                        {
                            CreateDetailEntry(somast, _iterator.Item());
                        }
                        _iterator.MoveParent();
                    }
                }
                // Log the results
                _wrapper.AuditController.OnInsert(_transformId, transaction);
            }
            catch (Exception ex)
            {
                _wrapper.LogError(transaction, ex.Message);
                // Abort rethrows with the original stack and ends CreateTransactions; Skip and
                // UseDefault only log and let the loop move on to the next order.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                        throw;
                    case eTransformErrorAction.Skip:
                        break;
                    case eTransformErrorAction.UseDefault:
                    default:
                        break;
                }
            }
            finally
            {
                // When an exception leaves the iterator on a detail record, this returns it to the
                // header level so the outer Read continues among headers.
                if (_iterator.Item().TransactionId != SALES_ORDER_HDR)
                {
                    _iterator.MoveParent();
                }
            }
        }

        private void CreateDetailEntry(ProTable somast, Transaction transaction)
        {
            TraceWriter.Write("CreateDetailEntry()");
            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                
                // The counter advances before any lookup or insert, so a failed or item-less
                // detail still uses up a line number.
                lineNum++;

                ProTable sotran = new ProTable("sotran");
                _client.PopulateProTableWithDefaults(ref sotran);
                // set values neccessary to link records
                sotran.SetValue("sono", somast.GetValue("sono"));
                sotran.SetValue("custno", somast.GetValue("custno"));
                sotran.SetValue("disc", somast.GetValue("disc"));
                sotran.SetValue("taxrate", somast.GetValue("taxrate"));
                sotran.SetValue("ordate", somast.GetValue("ordate"));
                sotran.SetValue("terr", somast.GetValue("terr"));
                sotran.SetValue("salesmn", somast.GetValue("salesmn"));
                sotran.SetValue("sostat", somast.GetValue("sostat"));
                sotran.SetValue("sotype", somast.GetValue("sotype"));
                sotran.SetValue("adduser", somast.GetValue("adduser"));
                sotran.SetValue("adddate", somast.GetValue("adddate"));
                sotran.SetValue("addtime", somast.GetValue("addtime"));
                sotran.SetValue("lckstat", somast.GetValue("lckstat"));
                sotran.SetValue("lckuser", somast.GetValue("lckuser"));
                sotran.SetValue("lckdate", somast.GetValue("lckdate"));
                sotran.SetValue("lcktime", somast.GetValue("lcktime"));
                sotran.SetValue("currid", somast.GetValue("currid"));
                sotran.SetValue("exchrat", somast.GetValue("exchrat"));
                sotran.SetValue("prnpktk", somast.GetValue("prnpktk"));
                sotran.SetValue("websono", somast.GetValue("websono"));
                sotran.SetValue("currhist", somast.GetValue("currhist"));
                sotran.SetValue("transeq", string.Format("{0,4}", lineNum));
                sotran.SetValue("tranlineno", string.Format("{0,4}", lineNum));

                sotran.SetValue("glsale", _arcust_gllink);
                sotran.SetValue("glasst", _iciloc_gllink);

                string icSunmsid = "";
                string icStkumid = "";
	            // -1 stays as the factor when the stock and selling units differ and ICITEM has no
	            // sumfact.
	            decimal sotranumfact = -1;
	            decimal icSunmfact = -1;

                // A detail without a set item field is neither inserted nor reported as failed.
                if (transaction.HasField("item") && transaction.IsFieldSet("item"))
                {
                    string item = transaction.GetValue("item").ToString();
                    DataTable dt = _client.GetICITEMForItem(item);
                    // Exactly one ICITEM row is needed; otherwise stkcode, umeasur and umfact keep
                    // the values set by PopulateProTableWithDefaults.
                    if (dt != null && dt.Rows != null && dt.Rows.Count == 1)
                    {
                        Dictionary<string, string> dictionaryForICITEM = _client.GetDictionaryFromDataTableOnlyRow(dt);

                        if (dictionaryForICITEM.Count > 0)
                        {
                            if (dictionaryForICITEM.ContainsKey("stkcode"))
                            {
                                sotran.SetValue("stkcode", dictionaryForICITEM["stkcode"]);
                            }
                            if (dictionaryForICITEM.ContainsKey("sunmsid"))
                            {
                                icSunmsid = dictionaryForICITEM["sunmsid"];
                                sotran.SetValue("umeasur", icSunmsid);
                            }

                            if (dictionaryForICITEM.ContainsKey("stkumid"))
                            {
                                icStkumid = dictionaryForICITEM["stkumid"];
                            }

                            // If neither unit key is present, both stay empty and compare equal,
                            // so the factor is 1; with stkumid "EA", sunmsid "CS" and sumfact
                            // "12", the factor is 12.
                            if (icStkumid == icSunmsid)
                            {
					            sotranumfact = 1.0M;
				            }
                            else
                            {
                                if (dictionaryForICITEM.ContainsKey("sumfact"))
                                {
                                    // decimal.TryParse sets the result to 0 when parsing fails, so
                                    // an unreadable sumfact gives a factor of 0 rather than -1.
                                    decimal.TryParse(dictionaryForICITEM["sumfact"], out icSunmfact);
                                }
                                sotranumfact = icSunmfact;
                            }
                            sotran.SetValue("umfact", sotranumfact);
                        }
                    }
                    // need to check if there is an item location entry for this item and if gllink is set, used that
                    DataTable dtICILOC = _client.GetICILOCForItem(item);
                    if (dtICILOC != null && dtICILOC.Rows != null && dtICILOC.Rows.Count == 1)
                    {
                        Dictionary<string, string> dictionaryForICILOC = _client.GetDictionaryFromDataTableOnlyRow(dtICILOC);

                        if (dictionaryForICILOC.Count > 0)
                        {
                            if (dictionaryForICILOC.ContainsKey("gllink"))
                            {
                                // An empty gllink leaves glasst at the default prefix.
                                if (dictionaryForICILOC["gllink"] != "")
                                {
                                    sotran.SetValue("glasst", dictionaryForICILOC["gllink"]);
                                }
                            }
                        }
                    }
                    

                    _client.PopulateProTableFromTransaction(ref sotran, transaction);

                    if (_client.Insert(sotran))
                    {
                        // OnInsert for a line is reported only when the transaction has a sono
                        // field; the header reports OnInsert either way.
                        if (transaction.HasField("sono"))
                        {
                            transaction.SetFieldValue("sono", _newSono, true);
                            _wrapper.AuditController.OnInsert(_transformId, transaction);
                        }
                    }
                    else
                    {
                        throw new Exception("SOTRAN insert failed.");
                    }
                }
            }
            catch (Exception ex)
            {
                _wrapper.LogError(transaction, ex, "Error whilst processing Sales Invoice detail. The detail record will be discarded.");
                // Abort and UseDefault rethrow into CreateEntry's catch, where UseDefault is
                // swallowed, so the remaining lines of that order are skipped; Skip drops only
                // this line and continues.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                    case eTransformErrorAction.UseDefault:
                        throw;
                    case eTransformErrorAction.Skip:
                        break;
                }
            }
        }

        private void Logon(SystemConnectorDTO system)
        {
            // Connects the shared client used by every later lookup and insert.
            _client.Connect(system);
        }

        private void DisposeObj(IDisposable obj)
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = null;
            }
        }
        #region Implementing IDisposable

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) below.
            Dispose(true);
            // Suppressing finalization means the finalizer's Dispose(false) runs only for
            // instances that were never disposed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Created with the object and connected in Initialise through Logon.
        /// </summary>
        Client _client = new Client();
        #endregion



        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
        }

        #region Destructor
        ~PushDataSalesOrder()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }
        #endregion Destructor
    }

    public enum ImportTypeEnum
    {
        Customers = 2,
        SalesOrder = 3
    };
}
