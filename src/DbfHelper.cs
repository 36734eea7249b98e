/*
 * Reads and writes DBF tables over OleDb for one company, using a data dictionary that the
 * database itself holds. Connect must run first. It stores the decrypted connection string, plus
 * the company id and base path parsed from the company setting, and does not touch the database.
 * The first read of DataDictionary joins the two dictionary tables into a name-sorted list of
 * tables, each with a file location and typed fields. That list drives location lookup, column
 * lists, the XML metadata and the type-aware value formatting used to build INSERT and UPDATE
 * statements. Sysdata caches the company's sysdata rows, and every query opens and closes its own
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Realisable.Utils;
using System.Diagnostics;
using System.Data;
using System.Data.OleDb;
using System.Xml;
using Realisable.Utils.DTO;
using System.Globalization;

namespace ObviNo.Connectors.DBF
{
    public class DbfHelper
    {
        /// <summary>
        /// Decrypted OleDb connection string; each query opens a new connection with it.
        /// </summary>
        private string _connectionString;
        private string _companyText;
        /// <summary>
        /// Value of the Coid token. It is appended to table names to form file names and to sysid
        /// prefixes to form sysid keys, e.g. prefix "SO" with id "01" gives "SO01".
        /// </summary>
        private string _companyId;
        /// <summary>
        /// Base path from the Path token. It replaces the root of each dictionary path, and it
        /// gains a trailing backslash the first time the dictionary is built.
        /// </summary>
        private string _uncPath;

        private List<DBFTable> _DBFTablesList;
        private DataTable _Sysdata;

        /// <summary>
        /// Built from the database on first read and cached for the instance's lifetime. Connect
        /// does not clear it, so it reflects whichever company was connected when it was first
        /// read.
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
        /// Lazy cache of each sysdata row whose sysid ends in the company id. GetNextSono sets it
        /// back to null after writing, so the next read reloads it.
        /// </summary>
        public DataTable Sysdata
        {
            get
            {
                if (_Sysdata == null)
                {
                    _Sysdata = GetTableFromQuery(string.Format("SELECT * FROM sysdata WHERE sysid like '%{0}'", clean(_companyId)));
                }
                return _Sysdata;
            }
        }

        public DbfHelper()
        { }

        /// <summary>
        /// Delegates with the settings' still-encrypted connection string and the raw company text.
        /// </summary>
        public void Connect(SystemConnectorDTO connectorSettings)
        {
            TraceWriter.Write("Connect(SystemConnectorDTO) - BEGIN");
            this.Connect(connectorSettings.ConnectionString, connectorSettings.Company);
        }

        /// <summary>
        /// Validates and stores connection details only; nothing connects until a query runs.
        /// Throws if either argument is null or empty, if the company text can't be tokenised, or
        /// if it lacks a Coid or a Path token.
        /// </summary>
        public void Connect(string connectionString, string company)
        {
            TraceWriter.Write("Connect({0}, {1}) - BEGIN", connectionString, company);

            if (String.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException("Connection String must be set for this System Connector.");
            }
            else if (String.IsNullOrEmpty(company))
            {
                throw new ArgumentNullException("Company Id must be set for this System Connector.");
            }
            else
            {
                _connectionString = Encryption.DecryptString(connectionString, string.Empty);
                _companyText = company;

                // Parse company to retrieve company id
                Dictionary<string, string> tokens = new Dictionary<string, string>();
                try
                {
                    // The company text is a key/value string; a parse failure is rethrown with the
                    // offending text included in the message.
                    tokens = ConnectionStringParser.ParseStringIntoTokens(company);
                }
                catch (Exception exception)
                {
                    throw new Exception(String.Format("Unable to parse Company Id field ({0}): {1}", company, exception.Message));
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
        }

        /// <summary>
        /// Turns the joined dictionary rows, one per field, into DBFTable objects. The first row
        /// seen for a table fixes its name and file location, and every row adds one field. Rows
        /// arrive ordered by table id and field number, so fields keep their numbered order. If the
        /// query returns no rows, an error is logged and an empty list is returned.
        /// </summary>
        private List<DBFTable> BuildDataDictionary()
        {
            TraceWriter.Write("BuildDataDictionary()");
            List<DBFTable> DBFTablesCollection = new List<DBFTable>();
            
            DataTable datadictionary = BuildDataDictionaryDataTable();
            if (datadictionary.Rows.Count > 0)
            {
                foreach (DataRow row in datadictionary.Rows)
                {
                    // Names are lower-cased and trimmed; GetSingleTable lower-cases its input so
                    // that it matches these names.
                    string tableName = row["Tablid"].ToString().ToLower().Trim();
                    string fullPath = row["cdosdbf"].ToString().Trim();
                    string root = Path.GetPathRoot(fullPath);

                    // Makes sure the base path ends in a backslash so the rest of the path can
                    // follow it; after the first row this check finds it already does.
                    if (!string.IsNullOrEmpty(_uncPath))
                    {
                        if (_uncPath.Substring(_uncPath.Length - 1) != "\\")
                        {
                            _uncPath = _uncPath + "\\";
                        }
                    }
                    // Swaps the dictionary path's root for the base path, then appends the table
                    // name, the company id and the extension. Example: cdosdbf "C:\pro\data\",
                    // base "D:\base", table "arcust" and id "01" give
                    // "D:\base\pro\data\arcust01.dbf". Replace swaps every occurrence of the root
                    // text.
                    fullPath = string.Format("{0}{1}{2}.dbf", fullPath.Replace(root, _uncPath), tableName, _companyId);

                    string fieldName = row["Fldsid"].ToString().ToLower().Trim();
                    string fieldType = row["dtype"].ToString().Trim();

                    DBFField dbfField = new DBFField(fieldName, fieldType);

                    // For later rows of a known table, the location computed above is discarded
                    // and only the field is added.
                    if (DBFTablesCollection.Any(table => table.Name == tableName))
                    {
                        DBFTable dbftable = DBFTablesCollection.Single(table => table.Name == tableName);
                        dbftable.Fields.Add(dbfField);
                    }
                    else
                    {
                        DBFTable table = new DBFTable { Name = tableName, Location = fullPath };
                        table.Fields.Add(dbfField);
                        DBFTablesCollection.Add(table);
                    }
                }
            }
            else
            {
                TraceWriter.WriteError("DataDictionary not created successfully.");
            }

            // Sorting by name sets the order of GetDataDictionaryXML and so of the metadata built
            // from it.
            DBFTablesCollection = DBFTablesCollection.OrderBy(table => table.Name).ToList<DBFTable>();
            TraceWriter.Write("BuildDataDictionary() - END");
            TraceWriter.Write("DataDictionary contains {0} records.", DBFTablesCollection.Count);
            return DBFTablesCollection;
        }

        /// <summary>
        /// Joins the two dictionary tables on tablid for this company, one row per field, ordered
        /// by table id then field number; BuildDataDictionary depends on that order.
        /// </summary>
        private DataTable BuildDataDictionaryDataTable()
        {
            TraceWriter.Write("BuildDataDictionaryDataTable()");
            return GetTableFromQuery(String.Format(
                "SELECT Sycpath.tablid, fldno, fldsid, descrip, dtype, fldlen, compid, cdosdbf " +
                "FROM Sydflds INNER JOIN Sycpath ON Sydflds.tablid = Sycpath.tablid " +
                "WHERE compid='{0}' ORDER BY Sycpath.tablid, fldno",
                clean(_companyId)));
        }

        /// <summary>
        /// Selects from the arcust file, located through the data dictionary, by customer number;
        /// clean escapes the number. All matching rows are returned, possibly none.
        /// </summary>
        public DataTable GetARCUSTForCustno(string custno)
        {
            TraceWriter.Write("GetARCUSTForCustno({0})", custno);
            return GetRecordForTableByFilter("arcust", String.Format("custno = '{0}'", clean(custno)));
        }

        /// <summary>
        /// Same pattern as GetARCUSTForCustno, applied to the iciloc file.
        /// </summary>
        public DataTable GetICILOCForItem(string item)
        {
            TraceWriter.Write("GetICILOCForItem({0})", item);
            return GetRecordForTableByFilter("iciloc", String.Format("item = '{0}'", clean(item)));
        }

        public DataTable GetICITEMForItem(string item)
        {
            TraceWriter.Write("GetICITEMForItem({0})", item);
            return GetRecordForTableByFilter("icitem", String.Format("item = '{0}'", clean(item)));
        }

        /// <summary>
        /// Fills a new DataTable on a fresh connection, which the using block disposes. Any
        /// failure, from opening or from the query, is logged and rethrown unchanged.
        /// </summary>
        public DataTable GetTableFromQuery(string query)
        {
            TraceWriter.Write("GetTableFromQuery({0})", query);

            DataTable result = new DataTable();

            TraceWriter.Write("Attempting OleDbConnection");
            using (var connection = new OleDbConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    OleDbCommand command = new OleDbCommand(query, connection);
                    OleDbDataAdapter adapter = new OleDbDataAdapter(command);
                    adapter.Fill(result);
                }
                catch (Exception exception)
                {
                    TraceWriter.WriteError(exception.Message);
                    throw;
                }
            }

            TraceWriter.Write("GetTableFromQuery({0}) - END", query);
            return result;
        }

        /// <summary>
        /// The table name resolves to its .dbf path through the data dictionary, and an unknown
        /// name gives an empty location. The filter is inserted as given, so callers escape their
        /// own values.
        /// </summary>
        private DataTable GetRecordForTableByFilter(string table, string filter)
        {
            TraceWriter.Write("GetRecordForTableByFilter({0}, {1})", table, filter);
            return GetTableFromQuery(String.Format(
                "SELECT * FROM {0} WHERE {1}",
                GetTableLocation(table), filter));
        }

        /// <summary>
        /// Converts the row only if the table holds exactly one. Zero or several rows both give an
        /// empty dictionary, so callers can't tell those cases apart.
        /// </summary>
        public Dictionary<string, string> GetDictionaryFromDataTableOnlyRow(DataTable table)
        {
            TraceWriter.Write("GetDictionaryFromDataTableOnlyRow()");
            Dictionary<string, string> result = new Dictionary<string, string>();
            if (table.Rows.Count == 1)
            {
                result = GetDictionaryFromDataRow(table.Rows[0]);
            }
            return result;
        }

        /// <summary>
        /// Maps each column name to its value as a string; DBNull becomes an empty string.
        /// </summary>
        public Dictionary<string, string> GetDictionaryFromDataRow(DataRow row)
        {
            TraceWriter.Write("GetDictionaryFromDataRow()");
            Dictionary<string, string> rowdictionary = new Dictionary<string, string>();
            foreach (var column in row.Table.Columns)
            {
                rowdictionary.Add(column.ToString(), row[column.ToString()].ToString());
            }
            return rowdictionary;
        }

        /// <summary>
        /// Looks up sysid plus company id in the cached Sysdata, not in the database: "SO" with id
        /// "01" matches "SO01". With no match, rows[0] throws IndexOutOfRangeException; with
        /// several, the first is used.
        /// </summary>
        public Dictionary<string, string> GetSysdataDictionaryForSysid(string sysid)
        {
            TraceWriter.Write("GetSysdataDictionaryForSysid({0}", sysid);
            DataRow[] rows = this.Sysdata.Select(String.Format("sysid = '{0}{1}'", clean(sysid), clean(_companyId)));
            return GetDictionaryFromDataRow(rows[0]);
        }

        /// <summary>
        /// Returns "SELECT * FROM &lt;path&gt;" for a known table, or an empty string when the
        /// table is unknown or has no location.
        /// </summary>
        public string GetQueryForTable(string tableName)
        {
            TraceWriter.Write("GetQueryForTable({0})", tableName);
            string result = string.Empty;
            DBFTable table = GetSingleTable(tableName);
            if (table != null && !string.IsNullOrEmpty(table.Location))
            {
                result = "SELECT * FROM " + table.Location;
            }
            TraceWriter.Write("GetQueryForTable({0}) - END", tableName);
            return result;
        }

        /// <summary>
        /// Returns the table's .dbf path, matched case-insensitively through GetSingleTable, or an
        /// empty string when it isn't in the dictionary.
        /// </summary>
        public string GetTableLocation(string tableName)
        {
            TraceWriter.Write("GetTableLocation({0})", tableName);
            DBFTable DBFTABLE = GetSingleTable(tableName);
            if (DBFTABLE != null)
            {
                return DBFTABLE.Location;
            }
            TraceWriter.Write("GetTableLocation({0}) - END", tableName);
            return "";
        }

        /// <summary>
        /// Lists the field names in alphabetical order, not field-number order, or returns an empty
        /// list for an unknown table.
        /// </summary>
        public List<string> GetColumnsFromTable(string tableName)
        {
            TraceWriter.Write("GetColumnsFromTable({0})", tableName);

            DBFTable table = GetSingleTable(tableName);

            if (table != null)
            {
                List<string> result = new List<string>();
                foreach (DBFField column in table.Fields)
                {
                    result.Add(column.Name);
                }
                result.Sort();
                return result;
            }

            TraceWriter.Write("GetColumnsFromTable({0}) - END", tableName);
            return new List<string>();
        }

        /// <summary>
        /// Counts rows by fetching all of them through GetTableFromQuery.
        /// </summary>
        public int GetRowCountFromQuery(string query)
        {
            TraceWriter.Write("GetRowCountFromQuery({0})", query);
            DataTable result = GetTableFromQuery(query);

            TraceWriter.Write("GetRowCountFromQuery({0}) - END", query);
            return result.Rows.Count;
        }

        /// <summary>
        /// Lower-cases the requested name to match the stored names and returns the first match, or
        /// null when there is none.
        /// </summary>
        public DBFTable GetSingleTable(string tableName)
        {
            TraceWriter.Write("GetSingleTable({0})", tableName);

            TraceWriter.Write("Testing validity of DBFTables");
            if (DataDictionary != null)
            {
                TraceWriter.Write("Not null...");
                DBFTable[] DBFTables =
                    DataDictionary.Where<DBFTable>(table => table.Name == tableName.ToLower()).ToArray<DBFTable>();
                TraceWriter.Write("Executed WHERE...");

                TraceWriter.Write("Testing validity of tables");
                if (!isArrayNullOrEmpty(DBFTables))
                {
                    TraceWriter.Write("Valid");
                    return DBFTables[0];
                }

                TraceWriter.Write("DBFTable[] == null");
            }
            else
            {
                TraceWriter.Write("DBFTables == null");
            }

            TraceWriter.Write("GetSingleTable({0}) - END", tableName);
            return null;
        }

        /// <summary>
        /// Unlike GetSingleTable, this compares the name exactly, without lower-casing, and throws
        /// instead of returning null. Single fails on no match, and the error is rethrown as a
        /// plain Exception that keeps only the message.
        /// </summary>
        public DBFTable GetTable(string tableName)
        {
            TraceWriter.Write("GetTable({0})", tableName);

            DBFTable result;
            try
            {
                result = DataDictionary.Single<DBFTable>(table => table.Name == tableName);
            }
            catch (Exception exception)
            {
                TraceWriter.WriteError(exception.Message);
                throw new Exception(exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Reserves the next sales order number. It reads int1 from the sysdata row for "SO" plus
        /// company id, writes int1 + 1 back and returns it: a stored 1041 is written and returned
        /// as 1042. Returns -1 unless exactly one such row exists, and 0 when int1 is missing or
        /// not an integer. The UPDATE's row count is not checked.
        /// </summary>
        public int GetNextSono()
        {
            TraceWriter.Write("GetNextSono()");

            string sysid = "SO" + _companyId;
            DataRow[] sysdatas = Sysdata.Select("sysid = '" + clean(sysid) + "'");

            if (sysdatas.Length == 1)
            {
                int result;
                Dictionary<string, string> sysdata = GetDictionaryFromDataRow(sysdatas[0]);
                if (sysdata.ContainsKey("int1"))
                {
                    if (Int32.TryParse(sysdata["int1"], out result))
                    {
                        int nextSonum = result + 1;
                        // Update database
                        ExecuteNonQuery(String.Format("UPDATE sysdata SET int1={0} WHERE sysid='{1}'", nextSonum, clean(sysid)));
                        // Drops the cached Sysdata so the next call reads the number just written.
                        _Sysdata = null;
                        return nextSonum;
                    }
                }
            }
            else
            {
                TraceWriter.WriteError("getNextSono fail.");
                return -1;
            }

            TraceWriter.Write("GetNextSono() - END");
            return 0;
        }

        /// <summary>
        /// Returns the 12 characters starting at index 12 of str2 in the "SO" sysdata row, or an
        /// empty string when there is no str2 column. Throws if that row is missing or if str2 is
        /// shorter than 24 characters.
        /// </summary>
        public string GetFOB()
        {
            TraceWriter.Write("GetFOB()");
            string result = String.Empty;
            Dictionary<string, string> sysdata = GetSysdataDictionaryForSysid("SO");
            if (sysdata.ContainsKey("str2"))
            {
                return sysdata["str2"].Substring(12, 12);
            }
            TraceWriter.Write("GetFOB() - END");
            return result;
        }

        /// <summary>
        /// Builds the import definition document with three imports. Sales Order has a SalesOrder
        /// view with somast and soaddr columns and a SalesOrderDetail view with sotran columns.
        /// Customers takes the arcust columns, and Items has only the sku field. Each import gets
        /// its own VIEWS node. Column lists come from the data dictionary, so an unknown table
        /// contributes no fields.
        /// </summary>
        public string xmlDocumentPush()
        {
            IManXmlDocument doc = new IManXmlDocument();

            XmlElement importsNode = doc.NewElement("IMPORTS", "", "", "");
            doc.AppendChild(importsNode);

            XmlElement salesOrderImport = doc.NewImportElement("3", "1", "Sales Order");
            importsNode.AppendChild(salesOrderImport);
            // Node for views
            XmlElement viewsNode = doc.CreateElement("VIEWS");
            salesOrderImport.AppendChild(viewsNode);

            XmlElement salesOrderView = doc.NewViewElement("", "SalesOrder", "true", "Sales Order");
            viewsNode.AppendChild(salesOrderView);
            // Append columns from som_mast
            List<string> columnsFromSOMast = GetColumnsFromTable("somast");
            doc.AppendFieldElements(salesOrderView, columnsFromSOMast);
            List<string> columnsFromSOAddress = GetColumnsFromTable("soaddr");
            doc.AppendFieldElements(salesOrderView, columnsFromSOAddress);

            XmlElement salesOrderDetailView = doc.NewViewElement("SalesOrder", "SalesOrderDetail", "false", "Sales Order Detail");
            viewsNode.AppendChild(salesOrderDetailView);
            List<string> columnsFromSOTran = GetColumnsFromTable("sotran");
            doc.AppendFieldElements(salesOrderDetailView, columnsFromSOTran);

            XmlElement customerImport = doc.NewImportElement("2", "3", "Customers");
            importsNode.AppendChild(customerImport);
            viewsNode = doc.CreateElement("VIEWS");
            customerImport.AppendChild(viewsNode);
            XmlElement customerView = doc.NewViewElement("", "Customers", "false", "Customers");
            viewsNode.AppendChild(customerView);
            // Append columns from Customers
            List<string> customerCols = GetColumnsFromTable("arcust");
            doc.AppendFieldElements(customerView, customerCols);

            XmlElement itemImport = doc.NewImportElement("4", "1", "Items");
            importsNode.AppendChild(itemImport);
            viewsNode = doc.CreateElement("VIEWS");
            itemImport.AppendChild(viewsNode);
            XmlElement itemView = doc.NewViewElement("", "Items", "false", "Items");
            viewsNode.AppendChild(itemView);
            // Append columns from Items
            List<string> itemCols = new List<string>();
            itemCols.Add("sku");
            doc.AppendFieldElements(itemView, itemCols);

            return doc.OuterXml;
        }

        /// <summary>
        /// Exports every row of a table as Records/Record/Field elements with name and value
        /// attributes. Values that are empty or only whitespace are left out, so records can carry
        /// different field sets.
        /// </summary>
        public string xmlDocumentTable(string tableName)
        {
            TraceWriter.Write("XmlDocumentTable({0})", tableName);
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration declaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(declaration);

            XmlAttribute attribute;

            // Root
            XmlNode xmlNodeRoot = xmlDoc.CreateElement("Records");
            attribute = xmlDoc.CreateAttribute("name");
            attribute.Value = tableName;
            xmlNodeRoot.Attributes.Append(attribute);
            xmlDoc.AppendChild(xmlNodeRoot);

            XmlNode recordNode, fieldNode;

            // Connect and query...
            OleDbConnection connection = new OleDbConnection(_connectionString);

            DataTable table = new DataTable();
            // The query comes from the data dictionary; an unknown table yields an empty query
            // string.
            string query = GetQueryForTable(tableName);
            TraceWriter.Write("QUERY: '{0}'", query);

            OleDbCommand command = new OleDbCommand(query, connection);
            OleDbDataAdapter adapter = new OleDbDataAdapter(command);
            try
            {
                connection.Open();
                adapter.Fill(table);
            }
            finally
            {
                // Closes the connection even if the fill throws; the exception still propagates to
                // the caller.
                if (connection.State.Equals(ConnectionState.Open))
                {
                    connection.Close();
                }
            }

            var columns = table.Columns;
            var rows = table.Rows;
            // Process data table into XML.
            foreach (DataRow tableRow in rows)
            {
                recordNode = xmlDoc.CreateElement("Record");
                xmlNodeRoot.AppendChild(recordNode);
                foreach (DataColumn column in columns)
                {
                    string value = tableRow[column].ToString();
                    if (value.Trim() != "")
                    {
                        fieldNode = xmlDoc.CreateElement("Field");

                        attribute = xmlDoc.CreateAttribute("name");
                        attribute.Value = column.ToString();
                        fieldNode.Attributes.Append(attribute);

                        attribute = xmlDoc.CreateAttribute("value");
                        attribute.Value = value;
                        fieldNode.Attributes.Append(attribute);

                        recordNode.AppendChild(fieldNode);
                    }
                }
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Describes every dictionary table as a DataType containing one Record of the same name,
        /// with one Field per column in field-number order. Every field is typed "string" whatever
        /// its dtype. PullDataExtender loads this XML as its metadata.
        /// </summary>
        public string GetDataDictionaryXML()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration declaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(declaration);

            XmlAttribute attribute;

            // Root
            XmlNode xmlNodeRoot = xmlDoc.CreateElement("MetaData");
            xmlDoc.AppendChild(xmlNodeRoot);

            XmlNode dataTypeNode, recordNode, fieldNode;

            foreach (DBFTable table in DataDictionary)
            {
                // Data type node
                dataTypeNode = xmlDoc.CreateElement("DataType");
                attribute = xmlDoc.CreateAttribute("name");
                attribute.Value = table.Name;
                dataTypeNode.Attributes.Append(attribute);
                xmlNodeRoot.AppendChild(dataTypeNode);

                // Record node
                recordNode = xmlDoc.CreateElement("Record");
                attribute = xmlDoc.CreateAttribute("name");
                attribute.Value = table.Name;
                recordNode.Attributes.Append(attribute);
                dataTypeNode.AppendChild(recordNode);

                List<DBFField> fields = table.Fields;
                foreach (DBFField field in fields)
                {
                    fieldNode = xmlDoc.CreateElement("Field");

                    attribute = xmlDoc.CreateAttribute("name");
                    attribute.Value = field.Name;
                    fieldNode.Attributes.Append(attribute);

                    attribute = xmlDoc.CreateAttribute("type");
                    attribute.Value = "string";
                    fieldNode.Attributes.Append(attribute);

                    recordNode.AppendChild(fieldNode);
                }
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Runs a non-SELECT command on its own connection and returns the row count the provider
        /// reports. Failures are logged and rethrown.
        /// </summary>
        public int ExecuteNonQuery(string query)
        {
            TraceWriter.Write("ExecuteNonQuery({0})", query);
            int result = -1;

            using (OleDbConnection connection = new OleDbConnection(_connectionString))
            {
                try
                {
                    connection.Open();
                    OleDbCommand command = new OleDbCommand(query, connection);
                    result = command.ExecuteNonQuery();
                }
                catch (Exception exception)
                {
                    TraceWriter.WriteError(exception.Message);
                    throw;
                }
            }

            TraceWriter.Write("ExecuteNonQuery({0}) - END", query);
            return result;
        }

        private static bool isArrayNullOrEmpty(Array pArray)
        {
            if (pArray == null || pArray.Length == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '…' SQL literal, e.g. it's
        /// becomes it''s; null comes back as null.
        /// </summary>
        private static string clean(string dirty)
        {
            if (dirty != null && dirty.Contains("'"))
            {
                return dirty.Replace("'", "''");
            }
            else
            {
                return dirty;
            }
        }

        /// <summary>
        /// True when at least one arcust row has this customer number.
        /// </summary>
        public bool DoesCustnoExist(string custno)
        {
            TraceWriter.Write("DoesCustnoExist({0})", custno);

            DataTable table = GetARCUSTForCustno(custno);

            TraceWriter.Write("DoesCustnoExist({0}) - END", custno);
            return (table.Rows.Count > 0);
        }

        /// <summary>
        /// Returns the field's dtype code, or an empty string when the field isn't in the table.
        /// The field name is lower-cased to match the dictionary, but the table lookup through
        /// GetTable is exact and throws for an unknown name.
        /// </summary>
        public string GetType(string tableName, string fieldName)
        {
            DBFTable table = GetTable(tableName);
            if (table != null && table.Fields != null)
            {
                foreach (var column in table.Fields)
                {
                    if (column.Name == fieldName.ToLower())
                    {
                        return column.DType;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds "UPDATE &lt;path&gt; SET f1 = v1, f2 = v2 WHERE &lt;whereClause&gt;", formatting
        /// each value by its dictionary type. whereClause is appended as given. Throws if the table
        /// is null, unnamed or has no field dictionary, or if that dictionary is empty.
        /// </summary>
        public string BuildUpdateQuery(ProTable proTable, string whereClause)
        {
            TraceWriter.Write("BuildUpdateQuery(ProTable, {0}", whereClause);

            StringBuilder result = new StringBuilder();

            if (proTable != null && !string.IsNullOrEmpty(proTable.Name) && proTable.FieldDictionary != null)
            {
                if (proTable.FieldDictionary.Count > 0)
                {
                    List<string> fieldList = new List<string>();
                    result.Append(string.Format("UPDATE {0} SET ", GetTableLocation(proTable.Name)));
                    foreach (KeyValuePair<string, Object> entry in proTable.FieldDictionary)
                    {
                        string fieldName = entry.Key;

                        // GetValueByType throws for a field the dictionary doesn't know or a value
                        // that won't parse, so one bad field fails the whole statement.
                        fieldList.Add(string.Format("{0} = {1}", fieldName, GetValueByType(proTable.Name, fieldName, proTable.GetValue(fieldName).ToString())));
                    }

                    result.Append(String.Join(", ", fieldList.ToArray()));
                    result.Append(String.Format(" WHERE {0}", whereClause));

                    return result.ToString();
                }
                else
                {
                    throw new Exception("No fields to update.");
                }
            }
            else
            {
                throw new Exception("Internal error: Table not initialized properly.");
            }
        }

        /// <summary>
        /// Builds "INSERT INTO &lt;path&gt; (k1, k2) VALUES (v1, v2)" in the order GetKeys returns
        /// the keys. Names and values stay aligned because both lists are filled in the same pass.
        /// A null or unnamed table gives an empty string.
        /// </summary>
        public string BuildInsertQuery(ProTable proTable)
        {
            TraceWriter.Write("BuildInsertQuery()");
            StringBuilder result = new StringBuilder();
            if (proTable != null && !string.IsNullOrEmpty(proTable.Name))
            {
                List<string> fieldNames = new List<string>();
                List<string> fieldValues = new List<string>();
                result.Append(string.Format("INSERT INTO {0} (", GetTableLocation(proTable.Name)));

                foreach (string key in proTable.GetKeys())
                {
                    fieldNames.Add(key);
                    fieldValues.Add(GetValueByType(proTable.Name, key, proTable.GetValue(key).ToString()));
                }

                result.Append(String.Join(", ", fieldNames.ToArray()));
                result.Append(") VALUES (");
                result.Append(String.Join(", ", fieldValues.ToArray()));
                result.Append(")");
            }

            TraceWriter.Write("BuildInsertQuery() - {0}", result.ToString());
            return result.ToString();
        }

        /// <summary>
        /// Renders a value as a SQL literal chosen by the field's dtype code. C, M and G become
        /// quoted, escaped text, and D becomes a braced date. N, Y and B become numbers with a '.'
        /// decimal point, and L becomes .T. or .F. Any other code throws, including the empty code
        /// GetType returns for an unknown field. A value that doesn't parse for its type also
        /// throws.
        /// </summary>
        private string GetValueByType(string tableName, string fieldName, string value)
        {
            TraceWriter.Write("GetValueByType({0}, {1}, {2})", tableName, fieldName, value);
            string type = GetType(tableName, fieldName);
            TraceWriter.Write("Type: {0}", type);

            switch (type)
            {
                case "C": //string
                case "M":
                case "G":
                    return string.Format("'{0}'", clean(value));
                case "D": //datetime
                    DateTime dateValue;
                    if (DateTime.TryParse(value, out dateValue))
                    {
                        // Formats with the invariant culture, which puts the date in
                        // month/day/year order with a 24-hour time, then wraps the result in
                        // braces.
                        return "{" + dateValue.ToString(CultureInfo.InvariantCulture) + "}";
                    }
                    else
                    {
                        throw new Exception(string.Format("Unable to parse '{0}' to DateTime.", value));
                    }
                case "N":
                case "Y":
                    decimal result;
                    // Parsing only validates; the original text, not the parsed decimal, is what
                    // goes into the statement.
                    if (decimal.TryParse(value, out result))
                    {
                        // The SQL takes a decimal point, whatever the culture's decimal separator.
                        return value.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                    }
                    else
                    {
                        throw new Exception(string.Format("Unable to parse '{0}' to Decimal.", value));
                    }
                case "L":
                    bool boolResult;
                    // Only "true" and "false", in any letter case, come out as .T. and .F.; text
                    // that bool.TryParse accepts with extra whitespace reaches the inner else and
                    // throws.
                    if (bool.TryParse(value, out boolResult))
                    {
                        if (value.ToLower() == "true")
                        {
                            return ".T.";
                        }
                        else if (value.ToLower() == "false")
                        {
                            return ".F.";
                        }
                        else
                        {
                            throw new Exception(string.Format("Unable to parse '{0}' to Boolean.", value));
                        }
                    }
                    else
                    {
                        throw new Exception(string.Format("Unable to parse '{0}' to Boolean.", value));
                    }
                case "B":
                    double doubleResult;
                    // NaN and infinity parse as doubles but have no numeric literal, so they are
                    // rejected along with unparsable text.
                    if (double.TryParse(value, out doubleResult) && !double.IsNaN(doubleResult) && !double.IsInfinity(doubleResult))
                    {
                        return value.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                    }
                    else
                    {
                        throw new Exception(string.Format("Unable to parse '{0}' to Double.", value));
                    }
                default:
                    throw new Exception(string.Format("Unable to determine field type: '{0}'", type));
            }
        }

        /// <summary>
        /// Updates the arcust rows with this customer number; returns true if at least one row
        /// changed.
        /// </summary>
        public bool UpdateARCUST(ProTable arcust, string custno)
        {
            TraceWriter.Write("UpdateARCUST(ProTable, {0})", custno);
            string query = BuildUpdateQuery(arcust, String.Format("custno = '{0}'", clean(custno)));

            TraceWriter.Write("Constructed query: {0}", query);
            return this.ExecuteNonQuery(query) > 0;
        }

        /// <summary>
        /// True if the provider reports at least one inserted row.
        /// </summary>
        public bool Insert(ProTable proTable)
        {
            TraceWriter.Write("Insert(ProTable)");
            string query = BuildInsertQuery(proTable);

            TraceWriter.Write("Constructed query: {0}", query);
            return this.ExecuteNonQuery(query) > 0;
        }

        /// <summary>
        /// Changes the table in place, giving each dictionary field a default for its dtype. C, M
        /// and G get empty text, D gets the current local time, N, Y and B get 0, and L gets false.
        /// Fields with any other code keep their values. GetTable throws if the name isn't found
        /// exactly as given.
        /// </summary>
        public void PopulateProTableWithDefaults(ref ProTable table)
        {
            if (table != null && !string.IsNullOrEmpty(table.Name))
            {
                DBFTable dataDictionaryTable = GetTable(table.Name);

                // Initialize values to defaults
                if (dataDictionaryTable != null && dataDictionaryTable.Fields != null)
                {
                    foreach (DBFField column in dataDictionaryTable.Fields)
                    {
                        if (column.DType == "C")
                        {
                            table.SetValue(column.Name, string.Empty);
                        }
                        else if (column.DType == "D")
                        {
                            table.SetValue(column.Name, DateTime.Now);
                        }
                        else if (column.DType == "N")
                        {
                            table.SetValue(column.Name, 0);
                        }
                        else if (column.DType == "Y")
                        {
                            table.SetValue(column.Name, 0);
                        }
                        else if (column.DType == "L")
                        {
                            table.SetValue(column.Name, false);
                        }
                        else if (column.DType == "B")
                        {
                            table.SetValue(column.Name, 0);
                        }
                        else if (column.DType == "M")
                        {
                            table.SetValue(column.Name, string.Empty);
                        }
                        else if (column.DType == "G")
                        {
                            table.SetValue(column.Name, string.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies values for the table's dictionary columns that the transaction both has and has
        /// set. Other fields keep their current values, for example defaults set earlier. An
        /// unknown table copies nothing.
        /// </summary>
        public void PopulateProTableFromTransaction(ref ProTable table, Realisable.Data.Transform.Transaction transaction)
        {
            TraceWriter.Write("PopulateProTableFromTransaction()");

            if (table != null && !string.IsNullOrEmpty(table.Name))
            {
                List<string> columns = this.GetColumnsFromTable(table.Name);
                foreach (string field in columns)
                {
                    if (transaction.HasField(field) && transaction.IsFieldSet(field))
                    {
                        table.SetValue(field, transaction.GetValue(field));
                    }
                }
            }
        }
    }
}
