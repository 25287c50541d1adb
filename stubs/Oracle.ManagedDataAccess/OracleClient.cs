// Stand-in for ODP.NET (Oracle.ManagedDataAccess), which is not served here, and for the Oracle server behind it.
// Only the members that MesDataBaseClient and Query call; the SQL goes to a local SQLite database (Mono.Data.Sqlite).
// A Data Source is a SQLite file, or a name (host:port/service) that OracleConnection.DataSources maps to one.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Mono.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleConnection : IDisposable
    {
        /// <summary>
        /// The stand-in's setting: the SQLite file that each server data source (host:port/service) reaches.
        /// </summary>
        public static Dictionary<string, string> DataSources { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal SqliteConnection Sqlite;

        public OracleConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Database = builder.TryGetValue("Data Source", out object dataSource) ? (string)dataSource : string.Empty;
        }

        public string Database { get; }

        public object AccessToken { get; set; }

        public ConnectionState State => Sqlite?.State ?? ConnectionState.Closed;

        public Task OpenAsync()
        {
            string file = DataSources.TryGetValue(Database, out string mapped) ? mapped : Database;
            if (!File.Exists(file))
                throw new OracleException(12154, "TNS:could not resolve the connect identifier specified");
            Sqlite = new SqliteConnection("Data Source=" + file);
            Sqlite.Open();
            using (var cmd = new SqliteCommand("CREATE TEMP VIEW DUAL AS SELECT 'X' AS DUMMY", Sqlite))
                cmd.ExecuteNonQuery();
            return Task.CompletedTask;
        }

        // Request boundaries only matter to a pooled server session; SQLite has none. Like every call that needs
        // the session, they are refused on a connection that is not open.
        public void BeginRequest() => EnsureOpen();

        public void EndRequest() => EnsureOpen();

        private void EnsureOpen()
        {
            if (State != ConnectionState.Open)
                throw new InvalidOperationException("Connection must be open for this operation");
        }

        public OracleCommand CreateCommand() => new OracleCommand(this);

        public void Close() => Sqlite?.Close();

        public void Dispose() => Sqlite?.Dispose();

        // There is no pool: every connection opens its own SQLite file handle.
        public static void ClearAllPools()
        {
        }
    }

    public sealed class OracleCommand : IDisposable
    {
        private readonly OracleConnection _connection;

        internal OracleCommand(OracleConnection connection) => _connection = connection;

        public string CommandText { get; set; }

        public long FetchSize { get; set; }

        public long InitialLONGFetchSize { get; set; }

        public Task<int> ExecuteNonQueryAsync() => Task.FromResult(Run(cmd => IsAnonymousBlock ? -1 : cmd.ExecuteNonQuery()));

        public Task<OracleDataReader> ExecuteReaderAsync(CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(Run(cmd => new OracleDataReader(cmd.ExecuteReader())));
        }

        /// <summary>
        /// The client's session blocks (BEGIN ... END;) only set server session state, which SQLite does not have.
        /// </summary>
        private bool IsAnonymousBlock
        {
            get
            {
                string text = CommandText.Trim();
                return text.StartsWith("BEGIN", StringComparison.OrdinalIgnoreCase) && text.EndsWith("END;", StringComparison.OrdinalIgnoreCase);
            }
        }

        private T Run<T>(Func<SqliteCommand, T> action)
        {
            if (_connection.State != ConnectionState.Open)
                throw new OracleException(3114, "not connected to ORACLE");
            try
            {
                using (var cmd = new SqliteCommand(CommandText, _connection.Sqlite))
                    return action(cmd);
            }
            catch (SqliteException ex)
            {
                string message = ex.Message;
                int number = message.Contains("no such table") ? 942 : message.Contains("no such column") ? 904 : 900;
                throw new OracleException(number, message.Replace(Environment.NewLine, " "));
            }
        }

        public void Dispose()
        {
        }
    }

    public sealed class OracleDataReader : IDisposable
    {
        private readonly SqliteDataReader _reader;

        internal OracleDataReader(SqliteDataReader reader) => _reader = reader;

        public object this[string name] => _reader[name];

        public Task<bool> ReadAsync(CancellationToken ct = default) => Task.FromResult(_reader.Read());

        public int GetOrdinal(string name) => _reader.GetOrdinal(name);

        public bool IsDBNull(int i) => _reader.IsDBNull(i);

        public DateTime GetDateTime(int i) => Convert.ToDateTime(_reader.GetValue(i), CultureInfo.InvariantCulture);

        public float GetFloat(int i) => Convert.ToSingle(_reader.GetValue(i), CultureInfo.InvariantCulture);

        public void Close() => _reader.Close();

        public void Dispose() => _reader.Dispose();
    }

    public sealed class OracleException : DbException
    {
        public OracleException(int number, string message) : base($"ORA-{number:D5}: {message}") => Number = number;

        public int Number { get; }
    }
}
