/*
 * Keeps one shared Oracle connection in a static field and manages its life: Connect opens it and
 * sets session options, Disconnect tears it down, and GetConnection hands it out after a probe
 * query. Connect disconnects any earlier connection before replacing it, so the field holds at
 * most one connection. When the probe fails with an Oracle error that ShouldReconnect treats as a
 * lost link, GetConnection clears all pools, drops the field and calls Connect again. All methods
 * read and replace the same field.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;

namespace AnalyseToolQueryExtension
{
    public static class MesDataBaseClient
    {
        /// <summary>
        /// The one shared connection. It is null before Connect, after Disconnect, and after a
        /// failed Connect, because Connect's error path calls Disconnect.
        /// </summary>
        private static OracleConnection _connection;

        /// <summary>
        /// Used whenever Connect gets a null or empty string. Its pooling options apply to every
        /// connection built from it.
        /// </summary>
        private const string ConString =
            "User Id=<user>;Password=<password>;Data Source=mesdb.example:1521/reporting;Max Pool Size=50;Min Pool Size=5;Pooling=true;Statement Cache Size=20;Connection Timeout=60;Connection Lifetime=120;Self Tuning=false;Statement Cache Purge=true;Incr Pool Size=2;Decr Pool Size=1";

        /// <summary>
        /// Opens a fresh connection and runs the session setup block. On any failure it logs,
        /// disconnects and rethrows, so the caller sees the exception and the field is left null.
        /// </summary>
        public static async Task Connect(string customConnectionString = null)
        {
            if (_connection != null)
            {
                // The old connection is torn down first, so its cursors are closed and it is not
                // left open behind the new one.
                await Disconnect();
            }

            // An empty string falls back to ConString, the same as null.
            string cs = string.IsNullOrEmpty(customConnectionString) ? ConString : customConnectionString;
            _connection = new OracleConnection(cs);
            try
            {
                DebugTerminal.Send("MES_Connect", "MesClient database connecting...");
                await _connection.OpenAsync();
                // The setup command runs between BeginRequest and EndRequest. If it throws, the
                // EndRequest below is skipped, and Disconnect in the catch calls it instead.
                _connection.BeginRequest();
                using (OracleCommand cmd = _connection.CreateCommand())
                {
                    // CURSOR_SHARING = FORCE makes Oracle replace literals with bind variables, so
                    // statements that differ only in literal values can share a cursor. Both
                    // settings apply only to this session.
                    cmd.CommandText = @"
                BEGIN
                    EXECUTE IMMEDIATE 'ALTER SESSION SET CURSOR_SHARING = FORCE';
                    EXECUTE IMMEDIATE 'ALTER SESSION SET SESSION_CACHED_CURSORS = 20';
                END;";
                    await cmd.ExecuteNonQueryAsync();
                    DebugTerminal.Send("MES_Connect", "MesClient database connection successful.");
                }

                _connection.EndRequest();
            }
            catch (Exception ex)
            {
                DebugTerminal.Send("MES_Connect", "MesClient connection error: " + ex.Message);
                await Disconnect();
                // The exception is rethrown after cleanup, so callers such as GetConnection's
                // reconnect path can react to it.
                throw;
            }
        }

        public static async Task Disconnect()
        {
            if (_connection == null) return;
            // Ending the request and closing cursors is best effort. Errors are swallowed because
            // the link may already be down or the connection was never opened.
            try
            {
                _connection.EndRequest();
                using (OracleCommand cmd = _connection.CreateCommand())
                {
                    // Closes the session's open cursors before the connection is closed.
                    cmd.CommandText = "BEGIN DBMS_SESSION.CLOSE_ALL_CURSORS; END;";
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                _connection.Close();
                _connection.Dispose();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Nulled in finally, so even a failed Close or Dispose leaves the client seen as
                // disconnected.
                _connection = null;
            }

            DebugTerminal.Send("MES_Disconnect", "MesClient database disconnected.");
        }

        /// <summary>
        /// With rawConnection set, returns the field unchecked, which may be null. Otherwise a
        /// probe query decides. Success returns the connection, and a null field returns null
        /// without reconnecting. A non-reconnectable Oracle error returns null, and a reconnectable
        /// one rebuilds the connection when autoReconnect is true. Exceptions that are not
        /// OracleException propagate to the caller.
        /// </summary>
        public static async Task<OracleConnection> GetConnection(bool autoReconnect = true, bool rawConnection = false)
        {
            if (rawConnection) 
                return _connection; 

            try
            {
                // The null-conditional gives a null command when there is no connection, and using
                // accepts null. Control then falls through to the final return null.
                using (OracleCommand cmd = _connection?.CreateCommand())
                {
                    if (cmd != null)
                    {
                        DebugTerminal.Send("GetConnection", "MesClient database connection test...");
                        // A one-row query against DUAL serves as a cheap liveness check.
                        cmd.CommandText = "SELECT * FROM DUAL";
                        var reader = await cmd.ExecuteReaderAsync();
                        reader.Close();
                        DebugTerminal.Send("GetConnection", "MesClient database connection test successful.");
                        return _connection;
                    }
                }
            }
            catch (OracleException e)
            {
                DebugTerminal.Send("GetConnectionException",
                    "MesClient database connection error: " + e.Message);
                
                // Only errors that ShouldReconnect accepts are retried. Every other Oracle error
                // returns null.
                if (ShouldReconnect(e))
                {
                    try
                    {
                        if (!autoReconnect)
                        {
                            // With a lost link and autoReconnect false, the caller gets null and
                            // decides what to do.
                            return null;
                        }
                        DebugTerminal.Send("GetConnectionException",
                            "MesClient database connection lost. Trying to reconnect...");
                        DebugTerminal.Send("GetConnectionException", "MesClient pool clearing...");
                        // Clears the pools so Connect does not take another dead connection from
                        // them.
                        OracleConnection.ClearAllPools();
                        // The old connection is closed here directly instead of through
                        // Disconnect, so no cursor-closing command is sent over the broken link.
                        _connection?.Close();
                        _connection?.Dispose();
                        _connection = null;
                    
                        // Connect rethrows on failure. The catch below logs that, and the method
                        // then returns null.
                        await Connect(null);
                        // A second probe confirms the new connection before it is returned.
                        using (OracleCommand cmd = _connection?.CreateCommand())
                        {
                            if (cmd != null)
                            {
                                cmd.CommandText = "SELECT * FROM DUAL";
                                var reader = await cmd.ExecuteReaderAsync();
                                reader.Close();
                                DebugTerminal.Send("GetConnectionException",
                                    "MesClient database connection reconnected.");
                                return _connection;
                            }
                        }
                    }
                    catch (Exception innerEx)
                    {
                        DebugTerminal.Send("GetConnectionException",
                            "MesClient database connection error: " + innerEx.Message);
                    }
                }
                else
                {
                    return null;
                }
            }

            return null;
        }

        private static bool _autoReconnect = true;

        /// <summary>
        /// Returns true if the error number is in criticalCodes, or if the lowercased message
        /// contains "timeout", any string in criticalMessageCodes, or "02399". The text checks are
        /// substring matches, so a code missing from the numeric list can still match. For example,
        /// a number of 12537 is not in criticalCodes, but a message containing "12537" returns
        /// true.
        /// </summary>
        internal static bool ShouldReconnect(OracleException ex)
        {
            var criticalCodes = new int[]
            {
                3113,
                3114,
                12545,
                12571,
                12170,
                1012,
                2396,
                3135
            };

            var criticalMessageCodes = new string[]
            {
                "3113",
                "3114",
                "12545",
                "12571",
                "12170",
                "12537",
                "01012",
                "02396",
                "03135"
            };

            string message = ex.Message.ToLower();

            return criticalCodes.Contains(ex.Number) ||
                   message.Contains("timeout") ||
                   criticalMessageCodes.Any(code => message.Contains(code)) ||
                   message.Contains("02399");
        }
    }
}
