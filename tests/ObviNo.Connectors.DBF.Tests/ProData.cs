/*
 * Builds a throwaway SQLite database per test and drives one push run against it. Create runs the
 * pro.sql script into a new temp file and returns a system DTO whose connection string carries
 * that file path. Query opens the same file from that string and returns a result table. Push
 * wraps the given transaction fragments in a Transactions root, selects the import type through a
 * transform option, and runs one push pass that writes events to the audit log.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Xml;
using Microsoft.Data.Sqlite;
using Realisable.Data.Transform;
using Realisable.JobDefinition;
using Realisable.Resources;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors.DBF.Tests
{
    /// <summary>
    /// A fresh stand-in ERP database made from pro.sql for each test, and the host's part of a run.
    /// </summary>
    internal static class ProData
    {
        public static SystemConnectorDTO Create()
        {
            // A new GUID name per call keeps each test's data apart from every other test.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
            using (var connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                var command = connection.CreateCommand();
                // pro.sql is read from the test output folder, and its whole text runs as one
                // batch through ExecuteNonQuery.
                command.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pro.sql"));
                command.ExecuteNonQuery();
            }
            return new SystemConnectorDTO { SystemId = 1, ConnectionString = "Provider=VFPOLEDB.1;Data Source=" + file, Company = @"Coid=01;Path=C:\PRO\DATA\" };
        }

        public static DataTable Query(SystemConnectorDTO system, string sql)
        {
            var table = new DataTable();
            // Only the Data Source key is read back, so the Provider part is dropped;
            // "Provider=VFPOLEDB.1;Data Source=/tmp/x.db" opens "Data Source=/tmp/x.db".
            using (var connection = new SqliteConnection("Data Source=" + new DbConnectionStringBuilder { ConnectionString = system.ConnectionString }["Data Source"]))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                // Load must finish inside the using block, because the reader needs the connection
                // still open.
                table.Load(command.ExecuteReader());
            }
            return table;
        }

        public static TransformAuditLog Push(SystemConnectorDTO system, string importType, eTransformErrorAction errorAction, string transactions, TransformAuditLog auditLog = null)
        {
            var transformDefinition = new TransformDefinition { TransformId = "test" };
            transformDefinition.Options[GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT] = importType;
            var document = new XmlDocument();
            document.LoadXml("<Transactions>" + transactions + "</Transactions>");
            // A caller-supplied log keeps its events readable even when Process throws and nothing
            // is returned.
            auditLog = auditLog ?? new TransformAuditLog();
            var process = new PushDataInterop();
            process.Initialise(transformDefinition, new TransactionIterator(document), false, errorAction, default(eERPUpdateOperation), system, auditLog);
            process.Process();
            return auditLog;
        }
    }
}
