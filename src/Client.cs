/*
 * Reads and writes the tables of a dBASE-style database over OLE DB, keyed to one company. Connect
 * must run first. It decrypts the connection string and takes a company id and a root path from
 * the company field, and every later query depends on those values. A data dictionary is built
 * lazily from the Sydflds/Sycpath tables and cached. It maps each lowercase table name to its .dbf
 * file path and field type codes. Lookups, metadata XML and the generated INSERT/UPDATE statements
 * all resolve tables and format values through that dictionary. The sysdata rows are cached
 * separately and reloaded after GetNextSono writes to them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.OleDb;
using System.Data;
using System.Linq;
using Realisable.Utils;
using Realisable.Utils.DTO;
using Realisable.Data.Transform;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;

namespace ObviNo.Connectors.DBF
{
    /// <summary>
    /// Allows for interacting with DirectXP databases from .NET.
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Decrypted connection string; a new OleDbConnection is opened from it for every query.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Taken from the 'Coid' token. It filters the data dictionary by compid, is appended to
        /// sysid values, and is appended to each table's file name.
        /// </summary>
        private string _companyId;
        /// <summary>
        /// Taken from the 'Path' token. It replaces the path root of each table location, and
        /// BuildDataDictionary gives it a trailing backslash if it lacks one.
        /// </summary>
        private string _uncPath;

        /// <summary>
        /// A representation of a particular Pro database.
        /// </summary>
        /// <returns>List of DBFTable objects.</returns>
        private List<DBFTable> _DBFTablesList;

        /// <summary>
        /// Built on first read and then kept for the life of the Client. Calling Connect again does
        /// not clear it, so a second company would still see the first company's tables.
        /// </summary>
        public List<DBFTable> DataDictionary
        {
            get
            {
                if (_DBFTablesList == null)
                {
                    _DBFTablesList = BuildDataDictionary();
                }
                return _DBFTablesList;
            }
        }

        /// <summary>
        /// Sysdata table as a .NET DataTable
        /// </summary>
        DataTable _Sysdata;
        /// <summary>
        /// Caches every sysdata row whose sysid ends with the company id. The LIKE pattern '%{id}'
        /// matches on the suffix only, so for company "01" it matches "SO01". Setting _Sysdata to
        /// null forces the next read to query again.
        /// </summary>
        public DataTable Sysdata
        {
            get
            {
                if (_Sysdata == null)
                {
                    _Sysdata = GetTableFromQuery(String.Format("SELECT * FROM sysdata WHERE sysid like '%{0}'", _companyId));
                }
                return _Sysdata;
            }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public Client()
        {
            TraceWriter.Write("Client()");
        }

        /// <summary>
        /// Constructor creates Client for a .DBF installation based on a System Connector DTO.
        /// </summary>
        /// <param name="system">System Connector settings holding the connection string and company settings.</param>
        public Client(SystemConnectorDTO system)
        {
            Connect(system);
        }

        /// <summary>
        /// Reads the connection string and company settings from a System Connector DTO.
        /// </summary>
        public void Connect(SystemConnectorDTO connectorSettings)
        {
            TraceWriter.Write("Connect(SystemConnectorDTO)");
            Connect(connectorSettings.ConnectionString, connectorSettings.Company);
        }

        /// <summary>
        /// Both arguments must be non-empty. The company field must parse into tokens containing
        /// the keys 'Coid' and 'Path', otherwise an exception is thrown.
        /// </summary>
        public void Connect(string connectionString, string company)
        {
            TraceWriter.Write(String.Format("Connect({0}, {1}) - BEGIN", connectionString, company));
            if (String.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException("Connection String must be set for this System Connector.");
            }
            if (String.IsNullOrEmpty(company))
            {
                throw new ArgumentNullException("Company Id must be set for this System Connector.");
            }
            // Decryption runs before the company field is checked. If a later step throws, the
            // connection string has already been replaced while the company id and path keep their
            // earlier values.
            _connectionString = Encryption.DecryptString(connectionString, string.Empty);
            Dictionary<string, string> tokens = new Dictionary<string, string>();
            try
            {
                // A parse failure is rethrown as a plain Exception carrying the field text and the
                // inner message. The original exception type and stack are not kept.
                tokens = ConnectionStringParser.ParseStringIntoTokens(company);
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Unable to parse Company Id field ({0}): {1}", company, e.Message));
            }
            if (tokens.ContainsKey("Coid"))
            {
                _companyId = tokens["Coid"];
            }
            else
            {
                throw new ArgumentNullException("Company Id field does not have value for key 'Coid'");
            }
            if (tokens.ContainsKey("Path"))
            {
                _uncPath = tokens["Path"];
            }
            else
            {
                throw new ArgumentNullException("Company Id field does not have value for key 'Path'");
            }
        }

        /// <summary>
        /// Reads Sydflds and Sycpath tables to return a List of DBFTable objects.
        /// </summary>
        /// <returns>list of DBFTable objects</returns>
        private List<DBFTable> BuildDataDictionary()
        {
            // Each row of the joined query describes one field. Rows are grouped by table id into
            // DBFTable objects, and fields are added in the query's fldno order.
            TraceWriter.Write("BuildDataDictionary()");
            List<DBFTable> result = new List<DBFTable>();
            DataTable dataDictionaryTable = BuildDataDictionaryDataTable();

            if (dataDictionaryTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataDictionaryTable.Rows)
                {
                    string tableName = row["Tablid"].ToString().ToLower().Trim();
                    string tableLocation = row["cdosdbf"].ToString().Trim();
                    // The root of the stored location is the part swapped for _uncPath. For
                    // cdosdbf "C:\data\" the root is "C:\".
                    string root = Path.GetPathRoot(tableLocation);
                    string fieldName = row["Fldsid"].ToString().ToLower().Trim();
                    string fieldType = row["dtype"].ToString().Trim();

                    // This changes the field itself, so the backslash is added at most once and
                    // later rows see it already present.
                    if (!string.IsNullOrEmpty(_uncPath))
                    {
                        if (_uncPath.Substring(_uncPath.Length - 1) != "\\")
                        {
                            _uncPath = _uncPath + "\\";
                        }
                    }
                    // Worked example: location "C:\data\", _uncPath "\\srv\share\", table "arcust"
                    // and company "01" give "\\srv\share\data\arcust01.dbf". The table id is
                    // lowercased before it is appended.
                    tableLocation = String.Format("{0}{1}{2}.dbf", tableLocation.Replace(root, _uncPath), tableName, _companyId);
                    DBFField field = new DBFField(fieldName, fieldType);
                    if (result.Any(table => table.Name == tableName))
                    {
                        // Single cannot find duplicates here, because a table is added to result
                        // only in the else branch and only when no table of that name exists yet.
                        DBFTable existingTable = result.Single(table => table.Name == tableName);
                        existingTable.Fields.Add(field);
                    }
                    else
                    {
                        DBFTable table = new DBFTable() { Name = tableName, Location = tableLocation};
                        table.Fields.Add(field);
                        result.Add(table);
                    }
                }
            }
            // Sorting by name fixes the order of the data types in XmlDocumentPullMetaData. Fields
            // inside each table keep their fldno order.
            return result.OrderBy(table => table.Name).ToList();
        }

        /// <summary>
        /// Gets the columns and appropriate data types for all known tables in the .DBF installation.
        /// </summary>
        /// <returns>DataTable</returns>
        private DataTable BuildDataDictionaryDataTable()
        {
            TraceWriter.Write("BuildDataDictionaryDataTable()");
            // Results are ordered by table id and then fldno, so each table's fields arrive
            // together and in field order.
            return GetTableFromQuery(String.Format("SELECT Sycpath.tablid, fldno, fldsid, descrip, dtype, fldlen, compid, cdosdbf FROM Sydflds INNER JOIN Sycpath ON Sydflds.tablid = Sycpath.tablid WHERE compid='{0}' ORDER BY Sycpath.tablid, fldno", _companyId));
        }

        public DataTable GetARCUSTForCustno(string custno)
        {
            TraceWriter.Write(String.Format("GetARCUSTForCustno({0})", custno));
            // Clean doubles any quote in the key, so "O'Neil" becomes custno = 'O''Neil'. The
            // table name is turned into its .dbf path through the data dictionary. For a table not
            // in the dictionary the path is empty, and the statement then has no table name.
            return GetRecordForTableByFilter("arcust", String.Format("custno = '{0}'", Clean(custno)));
        }

        public DataTable GetICILOCForItem(string item)
        {
            TraceWriter.Write(String.Format("GetICILOCForItem({0})", item));
            return GetRecordForTableByFilter("iciloc", String.Format("item = '{0}'", Clean(item)));
        }

        public DataTable GetICITEMForItem(string item)
        {
            TraceWriter.Write(String.Format("GetICITEMForItem({0})", item));
            return GetRecordForTableByFilter("icitem", String.Format("item = '{0}'", Clean(item)));
        }

        /// <summary>
        /// Opens a new connection for each call and fills a fresh DataTable. Errors are logged and
        /// rethrown with their stack intact, and the using block closes the connection either way.
        /// </summary>
        private DataTable GetTableFromQuery(string query)
        {
            TraceWriter.Write(String.Format("GetTableFromQuery({0})", query));
            DataTable result = new DataTable();
            TraceWriter.Write("Attempting OleDbConnection");
            using (OleDbConnection connection = new OleDbConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    OleDbCommand command = new OleDbCommand(query, connection);
                    OleDbDataAdapter adapter = new OleDbDataAdapter(command);
                    adapter.Fill(result);
                }
                catch (Exception e)
                {
                    TraceWriter.WriteError(e.Message);
                    throw;
                }
            }
            return result;
        }
        
        /// <summary>
        /// Gets the records from a given table that match filter.
        /// </summary>
        /// <param name="table">Table name.</param>
        /// <param name="filter">Filter to use for record.</param>
        /// <returns>DataTable of matching records.</returns>
        private DataTable GetRecordForTableByFilter(string table, string filter)
        {
            TraceWriter.Write(String.Format("GetRecordForTableByFilter({0}, {1})", table, filter));
            return GetTableFromQuery(String.Format("SELECT * FROM {0} WHERE {1}", GetTableLocation(table), filter));
        }

        /// <summary>
        /// Returns an empty dictionary unless the table holds exactly one row; no rows and several
        /// rows both give an empty result.
        /// </summary>
        public Dictionary<string, string> GetDictionaryFromDataTableOnlyRow(DataTable table)
        {
            TraceWriter.Write("GetDictionaryFromDataTableOnlyRow()");
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            if (table.Rows.Count == 1)
            {
                dictionary = GetDictionaryFromDataRow(table.Rows[0]);
            }
            return dictionary;
        }

        /// <summary>
        /// Maps each column name to the row's value as a string. DBNull values become empty
        /// strings, because DBNull.ToString returns "".
        /// </summary>
        private Dictionary<string, string> GetDictionaryFromDataRow(DataRow row)
        {
            TraceWriter.Write("GetDictionaryFromDataRow()");
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (row != null && row.Table != null && row.Table.Columns != null)
            {
                foreach (var column in row.Table.Columns)
                {
                    result.Add(column.ToString(), row[column.ToString()].ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Appends the company id to the given id, so "SO" with company "01" matches sysid 'SO01'
        /// in the cached Sysdata. With no matching row, rows[0] throws IndexOutOfRangeException.
        /// With several matching rows, only the first is used.
        /// </summary>
        public Dictionary<string, string> GetSysdataDictionaryForSysid(string sysid)
        {
            TraceWriter.Write(String.Format("GetSysdataDictionaryForSysid({0})", sysid));
            DataRow[] rows = Sysdata.Select(String.Format("sysid = '{0}{1}'", Clean(sysid), _companyId));
            return GetDictionaryFromDataRow(rows[0]);
        }

        /// <summary>
        /// Returns an empty string when the table is unknown or has no location; GetTable then runs
        /// that empty command text.
        /// </summary>
        private string GetQueryForTable(string tableName)
        {
            TraceWriter.Write(String.Format("GetQueryForTable({0})", tableName));
            string result = String.Empty;
            DBFTable table = GetSingleTable(tableName);
            if (table != null && !String.IsNullOrEmpty(table.Location))
            {
                result = "SELECT * FROM " + table.Location;
            }
            return result;
        }

        /// <summary>
        /// Returns an empty string for an unknown table, which then appears as a missing table name
        /// in the statements built from it.
        /// </summary>
        private string GetTableLocation(string tableName)
        {
            TraceWriter.Write(String.Format("GetTableLocation({0})", tableName));
            string path = String.Empty;
            DBFTable table = GetSingleTable(tableName);
            if (table != null)
            {
                path = table.Location;
            }
            return path;
        }

        /// <summary>
        /// The names are sorted alphabetically, not by field number. An unknown table gives an
        /// empty list.
        /// </summary>
        private List<string> GetColumnsFromTable(string tableName)
        {
            TraceWriter.Write(String.Format("GetColumnsFromTable({0})", tableName));
            List<string> result = new List<string>();
            DBFTable table = GetSingleTable(tableName);
            if (table != null)
            {
                foreach (DBFField field in table.Fields)
                {
                    result.Add(field.Name);
                }
                result.Sort();
            }
            return result;
        }

        /// <summary>
        /// Loads every row the query returns just to count them.
        /// </summary>
        private int GetRowCountFromQuery(string query)
        {
            TraceWriter.Write(String.Format("GetRowCountFromQuery({0})", query));
            DataTable result = GetTableFromQuery(query);
            return result.Rows.Count;
        }

        /// <summary>
        /// The argument is lowercased to match the lowercase names stored by BuildDataDictionary,
        /// so "ARCUST" finds "arcust". Returns null when there is no match.
        /// </summary>
        private DBFTable GetSingleTable(string tableName)
        {
            TraceWriter.Write(String.Format("GetSingleTable({0})", tableName));
            if (DataDictionary != null)
            {
                DBFTable[] results = DataDictionary.Where(table => table.Name == tableName.ToLower()).ToArray();
                if (!isArrayNullOrEmpty(results))
                {
                    return results.First();
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike GetSingleTable, this compares the name exactly without lowercasing, so callers
        /// must pass the lowercase name. It throws when there is no match or more than one, and
        /// rethrows as a plain Exception that keeps only the message.
        /// </summary>
        private DBFTable GetDataDictionaryTable(string tableName)
        {
            DBFTable table;
            try
            {
                table = DataDictionary.Single(entry => entry.Name == tableName);
            }
            catch (Exception e)
            {
                TraceWriter.WriteError(e.Message);
                throw new Exception(e.Message);
            }
            return table;
        }

        /// <summary>
        /// Reads int1 from this company's SO sysdata row, adds one, writes the new value back and
        /// returns it. For example, int1 "1041" is stored as 1042 and 1042 is returned. It returns
        /// -1 when zero or several rows match, and 0 when the row lacks int1 or the value does not
        /// parse as an int.
        /// </summary>
        public int GetNextSono()
        {
            TraceWriter.Write("GetNextSono()");
            string sysid = "SO" + this._companyId;

            // The company id is concatenated as is, without passing through Clean.
            DataRow[] rows = Sysdata.Select("sysid = '" + sysid + "'");

            if (rows.Length == 1)
            {
                Dictionary<string, string> soSysdata = GetDictionaryFromDataRow(rows[0]);

                if (soSysdata.ContainsKey("int1"))
                {
                    int result;
                    if (int.TryParse(soSysdata["int1"], out result))
                    {
                        int lastSono = result + 1; // increment by one
                        this.ExecuteNonQuery(string.Format("UPDATE sysdata SET int1={0} WHERE sysid='{1}'", lastSono, sysid));
                        // Clears the cache so the next read of Sysdata reloads the updated int1
                        // rather than the stale value.
                        _Sysdata = null;

                        return lastSono;
                    }
                }
            }
            else
            {
                TraceWriter.WriteError("getNextSono fail.");
                // no row data returned or multiple rows returned
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Takes characters 12 through 23 (zero-based) of str2 in the SO row. Substring throws
        /// ArgumentOutOfRangeException when str2 is shorter than 24 characters. Through
        /// GetSysdataDictionaryForSysid, a missing SO row also throws.
        /// </summary>
        public string GetFOB()
        {
            string result = string.Empty;
            Dictionary<string, string> soSysdata = GetSysdataDictionaryForSysid("SO");
            if (soSysdata.ContainsKey("str2"))
            {
                return soSysdata["str2"].Substring(12, 12); // arbitrarily will only show FOB that is max 12 characters
            }
            return result;
        }

        /// <summary>
        /// Builds a MetaData element containing one DataType per dictionary table. Each DataType
        /// wraps a Record with the same name, and each Record holds one Field per column in fldno
        /// order. Every Field is given type "string" whatever its dtype code. The returned OuterXml
        /// includes the declaration.
        /// </summary>
        public string XmlDocumentPullMetaData()
        {
            TraceWriter.Write("XmlDocumentPullMetaData()");
            XmlDocument xmlDocument = new XmlDocument();
            XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDocument.AppendChild(xmldecl);
            XmlAttribute attribute;

            XmlNode metadata = xmlDocument.CreateElement("MetaData");
            xmlDocument.AppendChild(metadata);
            foreach (DBFTable table in DataDictionary)
            {
                XmlNode dataType = xmlDocument.CreateElement("DataType");
                attribute = xmlDocument.CreateAttribute("name");
                attribute.Value = table.Name;
                dataType.Attributes.Append(attribute);
                metadata.AppendChild(dataType);

                XmlNode record = xmlDocument.CreateElement("Record");
                attribute = xmlDocument.CreateAttribute("name");
                attribute.Value = table.Name;
                record.Attributes.Append(attribute);
                dataType.AppendChild(record);

                List<DBFField> fields = table.Fields;
                foreach (DBFField field in fields)
                {
                    XmlNode fieldNode = xmlDocument.CreateElement("Field");
                    attribute = xmlDocument.CreateAttribute("name");
                    attribute.Value = field.Name;
                    fieldNode.Attributes.Append(attribute);
                    attribute = xmlDocument.CreateAttribute("type");
                    attribute.Value = "string";
                    fieldNode.Attributes.Append(attribute);
                    record.AppendChild(fieldNode);
                }
            }
            return xmlDocument.OuterXml;
        }

        public string XmlDocumentPushMetaData()
        {
            TraceWriter.Write("XmlDocumentPushMetaData()");
            // Builds three Import entries: Customers, Sales Order and Items. Field lists come from
            // GetColumnsFromTable, so they are alphabetical and are empty for any table missing
            // from the dictionary.
            IManXmlDocument xmlDocument = new IManXmlDocument();
            XmlElement imports = xmlDocument.NewImportsElement();
            xmlDocument.AppendChild(imports);


            // ADD <Import id="2" seq="3" title="Customers"> child node to Imports
            XmlElement customersImport = xmlDocument.NewImportElement("2", "3", "Customers");
            imports.AppendChild(customersImport);

            // ADD <Views> child node to new customerImport node
            XmlElement customersViews = xmlDocument.NewViewsElement();
            customersImport.AppendChild(customersViews);

            // ADD <View suffix="" type="Customers" isParent="false" title="Customers"> child node to customerViews
            XmlElement customersView = xmlDocument.NewViewElement(string.Empty, "Customers", "false", "Customers");
            customersViews.AppendChild(customersView);

            // ADD all of the arcust fields to customersView
            List<string> arcust = GetColumnsFromTable("arcust");
            xmlDocument.AppendFieldElements(customersView, arcust);

            // ADD <Import id="3" seq="1" title="Sales Order"> child node to Imports
            XmlElement salesOrderImport = xmlDocument.NewImportElement("3", "1", "Sales Order");
            imports.AppendChild(salesOrderImport);

            // ADD <Views> child node to new salesOrderImport node
            XmlElement salesOrderViews = xmlDocument.NewViewsElement();
            salesOrderImport.AppendChild(salesOrderViews);

            // ADD <View suffix="" type="SalesOrder" isParent="true" title="Sales Order"> child node to salesOrderViews
            XmlElement salesOrderView = xmlDocument.NewViewElement(string.Empty, "SalesOrder", "true", "Sales Order");
            salesOrderViews.AppendChild(salesOrderView);

            // ADD neccessary fields to salesOrderView
            List<string> somast = GetColumnsFromTable("somast");
            // The Sales Order view receives the somast columns followed by the soaddr columns.
            xmlDocument.AppendFieldElements(salesOrderView, somast);
            List<string> soaddr = GetColumnsFromTable("soaddr");
            xmlDocument.AppendFieldElements(salesOrderView, soaddr);

            // ADD <View suffix="SalesOrder" type="SalesOrderDetail" isParent="false" title="Sales Order Detail"> child node to salesOrderViews
            XmlElement salesOrderDetailView = xmlDocument.NewViewElement("SalesOrder", "SalesOrderDetail", "false", "Sales Order Detail");
            salesOrderViews.AppendChild(salesOrderDetailView);

            // ADD neccessary fields to salesOrderDetailView
            List<string> sotran = GetColumnsFromTable("sotran");
            xmlDocument.AppendFieldElements(salesOrderDetailView, sotran);

            // ADD <Import id="4" seq="1" title="Items"> child node to Imports
            XmlElement itemsImport = xmlDocument.NewImportElement("4", "1", "Items");
            imports.AppendChild(itemsImport);

            // ADD <Views> child node to new itemsImport node
            XmlElement itemsViews = xmlDocument.NewViewsElement();
            itemsImport.AppendChild(itemsViews);

            // ADD <View suffix="" type="Items" isParent="false" title="Items"> child node to itemsViews
            XmlElement itemsView = xmlDocument.NewViewElement(string.Empty, "Items", "false", "Items");
            itemsViews.AppendChild(itemsView);

            // ADD all of the the neccessary fields to itemsView
            List<string> itemFields = new List<string>();
            itemFields.Add("sku");
            xmlDocument.AppendFieldElements(itemsView, itemFields);

            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Loads every row of the table through GetTable. Each row becomes a Record, and each
        /// non-blank column becomes a Field with name and value attributes.
        /// </summary>
        public string XmlDocumentTable(string tableName)
        {
            TraceWriter.Write(String.Format("XmlDocumentTable({0})", tableName));
            XmlDocument xmlDocument = new XmlDocument();
            XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDocument.AppendChild(xmldecl);

            XmlAttribute attribute;

            XmlNode records = xmlDocument.CreateElement("Records");
            attribute = xmlDocument.CreateAttribute("name");
            attribute.Value = tableName;
            records.Attributes.Append(attribute);
            xmlDocument.AppendChild(records);

            XmlNode record;
            DataTable table = GetTable(tableName);
            if (table != null)
            {
                DataColumnCollection columns = table.Columns;
                DataRowCollection rows = table.Rows;
                foreach (DataRow row in rows)
                {
                    record = xmlDocument.CreateElement("Record");
                    records.AppendChild(record);

                    foreach (DataColumn column in columns)
                    {
                        string fieldValue = row[column].ToString();
                        // Values that are empty or whitespace once trimmed are skipped, but kept
                        // values are written untrimmed. A row whose columns are all blank still
                        // produces an empty Record.
                        if (fieldValue.Trim() != "")
                        {
                            XmlNode field = xmlDocument.CreateElement("Field");
                            attribute = xmlDocument.CreateAttribute("name");
                            attribute.Value = column.ToString();
                            field.Attributes.Append(attribute);
                            attribute = xmlDocument.CreateAttribute("value");
                            attribute.Value = fieldValue;
                            field.Attributes.Append(attribute);
                            record.AppendChild(field);
                        }
                    }
                }
            }
            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Runs the SELECT * query from GetQueryForTable. The connection is opened before the try
        /// block, so an error while opening is thrown without the error trace. Errors while filling
        /// are logged and rethrown, and the finally block closes the connection if it is open.
        /// </summary>
        private DataTable GetTable(string tableName)
        {
            TraceWriter.Write(String.Format("GetTable({0})", tableName));
            string query = GetQueryForTable(tableName);
            OleDbConnection connection = new OleDbConnection(_connectionString);
            connection.Open();
            DataTable result = new DataTable();
            try
            {
                OleDbCommand command = new OleDbCommand(query, connection);
                OleDbDataAdapter adapter = new OleDbDataAdapter(command);
                adapter.Fill(result);
            }
            catch (Exception e)
            {
                TraceWriter.WriteError(e.Message);
                throw;
            }
            finally
            {
                if (connection.State.Equals(ConnectionState.Open))
                {
                    connection.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the row count reported by ExecuteNonQuery. Any exception is logged and rethrown,
        /// so callers never receive the initial -1 from a failure.
        /// </summary>
        private Int32 ExecuteNonQuery(string query)
        {
            TraceWriter.Write(String.Format("ExecuteNonQuery({0})", query));
            Int32 result = -1;
            using (OleDbConnection connection = new OleDbConnection(_connectionString))
            {
                
                try
                {
                    connection.Open();
                    OleDbCommand command = new OleDbCommand(query, connection);
                    result = command.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    TraceWriter.WriteError(e.Message);
                    throw;
                }
            }
            return result;
        }

        #region Utility Functions
        private static bool isArrayNullOrEmpty(Array pArray)
        {
            if (pArray == null || pArray.Length == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted literal: "O'Brien"
        /// becomes "O''Brien". It adds no surrounding quotes, and null is returned unchanged.
        /// </summary>
        private static string Clean(string dirty)
        {
            if (dirty != null && dirty.Contains("'"))
            {
                return dirty.Replace("'", "''"); // escape single quotes
            }
            return dirty;
        }
        #endregion

        /// <summary>
        /// Finds the table through GetDataDictionaryTable, which throws when the table name is
        /// missing or not lowercase. The field name is lowercased before comparing. An unknown
        /// field gives an empty string, which GetValueByType rejects in its default branch.
        /// </summary>
        private string GetType(string tableName, string fieldName)
        {
            TraceWriter.Write(String.Format("GetType({0}, {1})", tableName, fieldName));
            DBFTable table = GetDataDictionaryTable(tableName);
            if (table != null && table.Fields != null)
            {
                foreach (DBFField field in table.Fields)
                {
                    if (field.Name == fieldName.ToLower())
                    {
                        return field.DType;
                    }
                }
            }
            return String.Empty;
        }

        /// <summary>
        /// Produces "UPDATE &lt;path&gt; SET a = v1, b = v2 WHERE &lt;clause&gt;" with each value
        /// formatted by GetValueByType. The where clause is inserted verbatim, so callers must
        /// escape it themselves. It throws when the table is missing or nameless, or when it has no
        /// fields.
        /// </summary>
        private string BuildUpdateQuery(ProTable proTable, string whereClause)
        {
            TraceWriter.Write(String.Format("BuildUpdateQuery(ProTable, {0}", whereClause));
            StringBuilder result = new StringBuilder();
            if (proTable != null && !String.IsNullOrEmpty(proTable.Name) && proTable.FieldDictionary != null)
            {
                if (proTable.FieldDictionary.Count > 0)
                {
                    List<string> fieldValues = new List<string>();
                    result.Append(String.Format("UPDATE {0} SET ", GetTableLocation(proTable.Name)));
                    foreach (KeyValuePair<string, object> pair in proTable.FieldDictionary)
                    {
                        string fieldName = pair.Key;
                        fieldValues.Add(String.Format("{0} = {1}", fieldName, GetValueByType(proTable.Name, fieldName, proTable.GetValue(fieldName).ToString())));
                    }
                    result.Append(String.Join(", ", fieldValues.ToArray()));
                    result.Append(String.Format(" WHERE {0}", whereClause));
                    return result.ToString();
                }
                throw new Exception("No fields to update.");
            }
            throw new Exception("Internal error: Table not initialized properly.");
        }

        /// <summary>
        /// Columns and values are added in the same loop, so their order matches. With custno "C1"
        /// and balance "10.5" it gives INSERT INTO &lt;path&gt; (custno, balance) VALUES ('C1',
        /// 10.5). A null or nameless table yields an empty string instead of throwing.
        /// </summary>
        private string BuildInsertQuery(ProTable proTable)
        {
            TraceWriter.Write("BuildInsertQuery()");
            StringBuilder result = new StringBuilder();
            if (proTable != null && !String.IsNullOrEmpty(proTable.Name))
            {
                List<string> columns = new List<string>();
                List<string> values = new List<string>();

                result.Append(String.Format("INSERT INTO {0} (", GetTableLocation(proTable.Name)));
                foreach (string key in proTable.GetKeys())
                {
                    columns.Add(key);
                    values.Add(GetValueByType(proTable.Name, key, proTable.GetValue(key).ToString()));
                }

                result.Append(String.Join(", ", columns.ToArray()));
                result.Append(") VALUES (");
                result.Append(String.Join(", ", values.ToArray()));
                result.Append(")");
            }
            return result.ToString();
        }

        /// <summary>
        /// Turns a value's text into a literal for the field's type code taken from the data
        /// dictionary. Any value that does not parse for its type throws.
        /// </summary>
        private string GetValueByType(string tableName, string fieldName, string value) 
        {
            string type = GetType(tableName, fieldName);
            switch (type)
            {
                case "C": // string wrapped in single quotes
                    return String.Format("'{0}'", Clean(value));
                case "D": // date wrapped in curly braces
                    DateTime resultD;
                    if (DateTime.TryParse(value, out resultD))
                    {
                        // The braces are escaped as {{ and }}, and the date is written in the
                        // invariant culture's general format, month/day/year then time. The
                        // earlier TryParse uses the current culture.
                        return String.Format(CultureInfo.InvariantCulture, "{{{0}}}", resultD);
                    }
                    else
                    {
                        throw new Exception(String.Format("Unable to parse '{0}' to DateTime.", value));
                    }
                case "Y": // decimal unquoted
                case "N":
                    decimal resultN;
                    // The value is validated with the current culture, but the original text is
                    // emitted. For example, with a culture using a comma separator, "1234,5" is
                    // emitted as 1234.5.
                    if (decimal.TryParse(value, out resultN))
                    {
                        // The SQL takes a decimal point, whatever the culture's decimal separator.
                        return value.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                    }
                    else
                    {
                        throw new Exception(String.Format("Unable to parse '{0}' to Decimal.", value));
                    }
                case "L":
                    bool resultL;
                    // bool.TryParse also accepts text with surrounding spaces, but only exactly
                    // "true" or "false" (any case) maps to .T. or .F. A padded value such as "
                    // true " therefore reaches the inner throw.
                    if (bool.TryParse(value, out resultL))
                    {
                        if (value.ToLower() == "true")
                        {
                            return ".T.";
                        }
                        if (value.ToLower() == "false")
                        {
                            return ".F.";
                        }
                        throw new Exception(String.Format("Unable to parse '{0}' to Boolean.", value));
                    }
                    else
                    {
                        throw new Exception(String.Format("Unable to parse '{0}' to Boolean.", value));
                    }
                case "M":
                // Memo and general fields are written as quoted, escaped strings, the same as
                // character fields.
                case "G":
                    return String.Format("'{0}'", Clean(value));
                case "B": // double unquoted
                    double resultB;
                    if (double.TryParse(value, out resultB))
                    {
                        return value.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                    }
                    else
                    {
                        throw new Exception(String.Format("Unable to parse '{0}' to Double.", value));
                    }
                default:
                    // Also reached when GetType returns an empty string because the field is not
                    // in the data dictionary.
                    throw new Exception(String.Format("Unable to determine field type: '{0}'", type));
            }
        }

        /// <summary>
        /// Returns true when at least one row was updated; a custno that matches no row gives
        /// false.
        /// </summary>
        public bool UpdateARCUST(ProTable arcust, string custno)
        {
            TraceWriter.Write(String.Format("UpdateARCUST(ProTable, {0})", custno));
            string query = BuildUpdateQuery(arcust, String.Format("custno = '{0}'", Clean(custno)));
            return ExecuteNonQuery(query) > 0;
        }

        /// <summary>
        /// Returns true when the insert reports at least one affected row.
        /// </summary>
        public bool Insert(ProTable proTable)
        {
            TraceWriter.Write("Insert(ProTable)");
            string query = BuildInsertQuery(proTable);
            return ExecuteNonQuery(query) > 0;
        }

        /// <summary>
        /// Populates the given ProTable with default blank values for the given Pro table's fields.
        /// </summary>
        /// <param name="table">Passed by reference so values can persist outside Method.</param>
        public void PopulateProTableWithDefaults(ref ProTable table)
        {
            // For each dictionary field, sets a blank of its type. C, M and G get "". D gets the
            // current time. N, Y and B get 0, and L gets false. Other codes are left untouched.
            // These values later pass through ToString and GetValueByType; for example, false
            // becomes "False" and then .F. The table name must be lowercase, or
            // GetDataDictionaryTable throws.
            if (table != null && !String.IsNullOrEmpty(table.Name))
            {
                DBFTable dataDictionaryTable = GetDataDictionaryTable(table.Name);
                if (dataDictionaryTable != null && dataDictionaryTable.Fields != null)
                {
                    List<DBFField> fields = dataDictionaryTable.Fields;
                    foreach (DBFField field in fields)
                    {
                        if (field.DType == "C")
                        {
                            table.SetValue(field.Name, "");
                            continue;
                        }
                        if (field.DType == "D")
                        {
                            table.SetValue(field.Name, DateTime.Now);
                            continue;
                        }
                        if (field.DType == "N")
                        {
                            table.SetValue(field.Name, 0);
                            continue;
                        }
                        if (field.DType == "Y")
                        {
                            table.SetValue(field.Name, 0);
                            continue;
                        }
                        if (field.DType == "L")
                        {
                            table.SetValue(field.Name, false);
                            continue;
                        }
                        if (field.DType == "B")
                        {
                            table.SetValue(field.Name, 0);
                            continue;
                        }
                        if (field.DType == "M")
                        {
                            table.SetValue(field.Name, "");
                            continue;
                        }
                        if (field.DType == "G")
                        {
                            table.SetValue(field.Name, "");
                        }
                    } // foreach
                } // check table
            } // check given table
        }

        /// <summary>
        /// Copies only the transaction fields that are both present and set, and only for columns
        /// in the data dictionary. Column names are lowercase, so they must match the transaction's
        /// field names in that form. Values already on the table for other columns are kept.
        /// </summary>
        public void PopulateProTableFromTransaction(ref ProTable table, Transaction transaction)
        {
            TraceWriter.Write("PopulateProTableFromTransaction()");
            if (table != null && !String.IsNullOrEmpty(table.Name))
            {
                List<string> columns = GetColumnsFromTable(table.Name); 
                foreach (string column in columns)
                {
                    if(transaction.HasField(column) && transaction.IsFieldSet(column))
                    {
                        table.SetValue(column, transaction.GetValue(column));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Name is the lowercased table id. Location is the full .dbf path built in
    /// BuildDataDictionary, and Fields lists the fields in fldno order.
    /// </summary>
    public class DBFTable
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public List<DBFField> Fields { get; set; }

        public DBFTable()
        {
            // Fields always starts as an empty list, so callers can add to it without a null
            // check.
            Fields = new List<DBFField>();
        }

        /// <summary>
        /// For example: "arcust - \\srv\share\data\arcust01.dbf - 42 fields".
        /// </summary>
        public override string ToString()
        {
            return String.Format("{0} - {1} - {2} fields", this.Name, this.Location, this.Fields.Count);
        }
    }
}
