/*
 * Builds throwaway SQLite database files by running a schema script and then a sample-rows script,
 * one for the MES side and one served over TDS for the product-analysis side. The first use of Mes
 * or ProductAnalyse runs the field initializers in order, then the static constructor. That
 * constructor maps MesServer to the MES file and starts the TDS server. All test classes share
 * these databases and the static clients built on them, so parallel test runs are turned off for
 * the assembly.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;
using Oracle.ManagedDataAccess.Client;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnalyseToolQueryExtension.Tests
{
    // Makes SQLite databases from 001's schema scripts and the sample rows, and points the MES server name at one.
    public static class Databases
    {
        public const string MesServer = "mesdb.example:1521/reporting";

        public static string Create(string schema, string rows)
        {
            // Each call gets a new GUID-based file name, so every call yields a separate, empty
            // database before the scripts run.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            using (var connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                // The schema script runs before the rows script because the rows insert into the
                // tables it creates. Both paths resolve against the test binary's folder, so the
                // scripts must be copied to the output.
                foreach (string script in new[] { Path.Combine("src", "Resources", schema), Path.Combine("sample-data", rows) })
                    using (var cmd = new SqliteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script)), connection))
                        cmd.ExecuteNonQuery();
            }
            return file;
        }

        public static readonly string Mes = Create("MesDatabase.sql", "MesSampleRows.sql");

        // On port 1433, where the ConString's sqlserver.example reaches it (README: the hosts entry).
        public static readonly TdsServer.TdsServer ProductAnalyse = new TdsServer.TdsServer(1433, Create("ProductAnalyseDatabase.sql", "ProductAnalyseSampleRows.sql"));

        /// <summary>
        /// Initial Catalog is what ProductAnalyseTests later reads back from
        /// SqlConnection.Database.
        /// </summary>
        public static string SqlServer(int port) => $"Data Source=127.0.0.1,{port};Initial Catalog=ProductionAnalyze;User ID=u;Password=p;Encrypt=false";

        static Databases()
        {
            OracleConnection.DataSources[MesServer] = Mes;
            ProductAnalyse.Start();
        }
    }
}
