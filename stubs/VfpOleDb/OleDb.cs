/*
 * Stand-in for the FoxPro OLE DB provider, a Windows COM component that can't be had off Windows,
 * where Mono's own System.Data.OleDb is not implemented either. Compiled into the connector off
 * Windows, these classes take the place of System.Data's and hand the connector's SQL on to the
 * SQLite database that the connection string's Data Source names (see stubs/ProData/pro.sql).
 * Only the members the connector calls are here.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    internal class OleDbConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        public OleDbConnection(string connectionString)
        {
            var settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
            var sqlite = new SqliteConnectionStringBuilder { DataSource = (string)settings["Data Source"], Mode = SqliteOpenMode.ReadWrite };
            Connection = new SqliteConnection(sqlite.ToString());
        }

        public ConnectionState State
        {
            get { return Connection.State; }
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    internal class OleDbCommand
    {
        internal readonly SqliteCommand Command;

        public OleDbCommand(string query, OleDbConnection connection)
        {
            Command = connection.Connection.CreateCommand();
            Command.CommandText = ToSqlite(query);
        }

        public int ExecuteNonQuery()
        {
            return Command.ExecuteNonQuery();
        }

        /// <summary>
        /// Rewrites only what SQLite cannot read, and never inside a quoted string: a table named
        /// by its .dbf path becomes the file's base name, a {date} literal (read as the provider's
        /// American dates are) a quoted 'yyyy-MM-dd HH:mm:ss', and .T. and .F. become 1 and 0.
        /// </summary>
        internal static string ToSqlite(string query)
        {
            string[] parts = Regex.Split(query, "('[^']*')");
            for (int i = 0; i < parts.Length; i += 2)
            {
                parts[i] = Regex.Replace(parts[i], @"[^\s,()]+\.dbf\b", table => Path.GetFileNameWithoutExtension(table.Value.Replace('\\', '/')), RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"\.T\.", "1", RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"\.F\.", "0", RegexOptions.IgnoreCase);
                parts[i] = Regex.Replace(parts[i], @"\{([^}]*)\}", date => DateTime.Parse(date.Groups[1].Value, CultureInfo.InvariantCulture).ToString("\\'yyyy-MM-dd HH:mm:ss\\'", CultureInfo.InvariantCulture));
            }
            return String.Concat(parts);
        }
    }

    internal class OleDbDataAdapter
    {
        private readonly OleDbCommand _command;

        public OleDbDataAdapter(OleDbCommand command)
        {
            _command = command;
        }

        public int Fill(DataTable table)
        {
            // As System.Data's OleDbCommand does, an empty query is refused, not run as nothing.
            if (String.IsNullOrEmpty(_command.Command.CommandText))
            {
                throw new InvalidOperationException("Fill: CommandText property has not been initialized");
            }
            using (var reader = _command.Command.ExecuteReader())
            {
                table.Load(reader);
            }
            return table.Rows.Count;
        }
    }
}
