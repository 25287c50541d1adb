/*
 * Keeps one shared SQL Server connection in a static field, with Connect, Disconnect and
 * GetConnection. Unlike the Oracle client, Connect only logs a failure and does not rethrow, which
 * leaves the field holding an unopened connection. GetConnection decides from the connection State
 * instead of a probe query, and reconnects when it is not Open and autoReconnect allows. Warning
 * CS4014 is turned off for the file and turned back on at its end.
 */
using System;
using System.Data;
using System.Threading.Tasks;

#pragma warning disable CS4014

using System.Data.SqlClient;

namespace AnalyseToolQueryExtension
{
    public static class ProductAnalyseDataBaseClient
    {
        /// <summary>
        /// The shared connection. After a failed Connect it is still non-null, with a State that is
        /// not Open.
        /// </summary>
        private static SqlConnection _connection;

        /// <summary>
        /// MultipleActiveResultSets=True lets several readers stay open at once on this one shared
        /// connection.
        /// </summary>
        private const string ConString =
            "Data Source=sqlserver.example;Initial Catalog=ProductionAnalyze;Persist Security Info=False;User ID=<user>;Password=<password>;TrustServerCertificate=False;MultipleActiveResultSets=True";

        

        public static async Task Connect(string customConnectionString = null)
        {
            if (_connection != null)
            {
                await Disconnect();
            }

            string cs = string.IsNullOrEmpty(customConnectionString) ? ConString : customConnectionString;
            _connection = new SqlConnection(cs);
            try
            {
                DebugTerminal.Send("ProductAnalyze database connecting...");
                await _connection.OpenAsync();
                DebugTerminal.Send("ProductAnalyze database connection successful.");
            }
            catch (Exception ex)
            {
                // The failure is not rethrown, so callers learn of it only through the
                // connection's State.
                DebugTerminal.Send("ProductAnalyze connection error: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. If Close or Dispose throws, the field
        /// is not nulled and keeps the old connection.
        /// </summary>
        public static Task Disconnect()
        {
            try
            {
                if (_connection == null) return Task.CompletedTask;
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
            catch (Exception e)
            {
                DebugTerminal.Send(e.Message);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// With rawConnection set, returns the field unchecked. A null field with autoReconnect
        /// connects first, and a null field without it returns null. An Open connection is returned
        /// as it is. Otherwise a reconnect is tried when autoReconnect is true, and null is
        /// returned when it is false.
        /// </summary>
        public static async Task<SqlConnection> GetConnection(bool autoReconnect = true, bool rawConnection = false)
        {
            if (rawConnection) return _connection;
            // The non-short-circuit & gives the same result here as &&, since both operands are
            // plain booleans.
            if (_connection == null & autoReconnect) await Connect();
            if (_connection == null && !autoReconnect) return null;
            try
            {
                if (_connection?.State == ConnectionState.Open)
                {
                    return _connection;
                }
                if (autoReconnect)
                {
                    DebugTerminal.Send("ProductAnalyze database connection lost. Trying to reconnect...");
                    await Connect();
                    // Returned without checking State again, so it may be unopened if Connect
                    // failed.
                    return _connection;
                }
                DebugTerminal.Send("ProductAnalyze database connection lost.");
                return null;
            }
            catch (Exception e)
            {
                DebugTerminal.Send( e.Message);
                if (autoReconnect)
                {
                    DebugTerminal.Send("ProductAnalyze database connection lost. Trying to reconnect...");
                    await Disconnect();
                    await Connect();
                    // Logged whether or not Connect actually succeeded.
                    DebugTerminal.Send("ProductAnalyze database connection reconnected.");
                    return _connection;
                }
            }

            return null;
        }
    }
}

#pragma warning restore CS4014
