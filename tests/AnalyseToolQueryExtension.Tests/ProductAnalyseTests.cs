/*
 * Tests ProductAnalyseDataBaseClient over TDS against the local server from Databases, plus the
 * Query methods that combine analysis records with MES data. Both static clients are connected
 * before each test and disconnected after it. GetUnitInfo can therefore merge the MES WIP, MAMA,
 * EVA and carrier rows with analysis records. Several tests replace one connection partway
 * through. The next InitializeAsync restores both connections, so nothing carries over.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AnalyseToolQueryExtension.Objects;
using Xunit;

namespace AnalyseToolQueryExtension.Tests
{
    public class ProductAnalyseTests : IAsyncLifetime
    {
        private readonly Query _query = new Query();

        public async Task InitializeAsync()
        {
            await MesDataBaseClient.Connect("Data Source=" + Databases.Mes);
            await ProductAnalyseDataBaseClient.Connect(Databases.SqlServer(Databases.ProductAnalyse.Port));
        }

        public async Task DisposeAsync()
        {
            await MesDataBaseClient.Disconnect();
            await ProductAnalyseDataBaseClient.Disconnect();
        }

        [Fact]
        public async Task ClientConnectsReconnectsAndDisconnects()
        {
            SqlConnection open = await ProductAnalyseDataBaseClient.GetConnection();
            Assert.Equal(ConnectionState.Open, open.State);
            Assert.Equal("ProductionAnalyze", open.Database);
            // Closing the returned connection simulates a dropped link. Only the default
            // auto-reconnecting call opens a new one.
            open.Close();
            Assert.Null(await ProductAnalyseDataBaseClient.GetConnection(autoReconnect: false));
            Assert.Equal(ConnectionState.Open, (await ProductAnalyseDataBaseClient.GetConnection()).State);

            await ProductAnalyseDataBaseClient.Disconnect();
            // After Disconnect even a non-reconnecting request returns null.
            Assert.Null(await ProductAnalyseDataBaseClient.GetConnection(autoReconnect: false));

            SqlConnection.ClearAllPools(); // closes the pooled sockets; the stand-in takes the next connection
            await ProductAnalyseDataBaseClient.Connect(Databases.SqlServer(Databases.ProductAnalyse.Port));
            Assert.Equal(ConnectionState.Open, (await ProductAnalyseDataBaseClient.GetConnection(false)).State);
        }

        [Fact]
        public async Task QueryTerminalConnectsAndDisconnectsBoth()
        {
            // A default QueryTerminal connects from its own settings. It reaches the TDS server
            // only because that server listens on port 1433, as Databases arranges.
            var terminal = new QueryTerminal();
            await terminal.DisconnectAll();
            Assert.Null(await MesDataBaseClient.GetConnection(rawConnection: true));
            Assert.Null(await ProductAnalyseDataBaseClient.GetConnection(rawConnection: true));

            // ConnectAll connects both clients, undoing the DisconnectAll above.
            await terminal.ConnectAll();
            Assert.Equal(Databases.MesServer, (await MesDataBaseClient.GetConnection()).Database);
            Assert.Equal(ConnectionState.Open, (await ProductAnalyseDataBaseClient.GetConnection(false)).State);

            await ProductAnalyseDataBaseClient.Disconnect();
            await terminal.Connect(ConnectionType.ProductAnalyseDataBase);
            Assert.Equal(ConnectionState.Open, (await ProductAnalyseDataBaseClient.GetConnection(false)).State);
        }

        [Fact]
        public async Task MaterialNamesAndRecords()
        {
            Assert.Equal("Control board, rev. 2", (await _query.GetProductAnalyseMaterialName("MAT-A")).Value);
            // MAT-B exists only in the MES data, so the analysis lookup returns an empty Value.
            Assert.Equal("", (await _query.GetProductAnalyseMaterialName("MAT-B")).Value);

            var records = (await _query.GetProductAnalyseInfo("U100")).Values;
            Assert.Equal(2, records.Count);
            Assert.Equal(("Anna Smith", "ST-20", "Idle current too high", "Ben Jones", "DONE", "ANALYZED", "Replaced C12"),
                (records[0].RecordUser, records[0].RecordStation, records[0].RecordFault, records[0].AnalyzeUser, records[0].AnalyzeStatus, records[0].AnalyzeState, records[0].AnalyzeDescription));
            Assert.Equal((new DateTime(2026, 1, 8, 10, 5, 0), new DateTime(2026, 1, 9, 8, 30, 0)), (records[0].RecordDate, records[0].AnalyzeDate));
            // A record not yet analysed has empty strings for text fields but null for the
            // analysis date.
            Assert.Equal(("", null), (records[1].AnalyzeUser, records[1].AnalyzeDate));
        }

        [Fact]
        public async Task UnitInfoFromWipOnly()
        {
            UnitInfo unit = await _query.GetUnitInfo("U100");
            // For a unit found only in WIP, Description comes from the analysis material name of
            // its WIP material.
            Assert.Equal((UnitLocation.Wip, "MAT-A", "SERIAL", "JOB-1", "Control board, rev. 2"), (unit.Location, unit.Material, unit.UnitIdType, unit.Order, unit.Description));
            Assert.Equal(("U099", "U101"), (unit.BeforeUnitId, unit.AfterUnitId));
            Assert.Null(unit.LockInfo);
            Assert.Equal(2, unit.BuildInfos.Count);
            // FailRuns is filled only for failed EVA runs and stays null for passing ones.
            Assert.Equal("T-CUR", Assert.Single(unit.EvaInfo.Single(e => e.Result == UnitResult.Fail).FailRuns).Id);
            Assert.Null(unit.EvaInfo.Single(e => e.Result == UnitResult.Pass).FailRuns);
            Assert.Equal("CAR-1", unit.CarrierUnitInfo.CarrierId);
            Assert.Equal(2, unit.ProductAnalyzeInfo.Count);
            // A unit found only in WIP history reports WipHistory as its location.
            Assert.Equal(UnitLocation.WipHistory, (await _query.GetUnitInfo("U400")).Location);
        }

        [Fact]
        public async Task UnitInfoIsPartialWhenMesQueriesFail()
        {
            // An empty file gives a MES database with no tables, so every MES part of GetUnitInfo
            // fails. The result is still returned, with only the analysis records filled.
            await MesDataBaseClient.Connect("Data Source=" + Path.GetTempFileName());
            UnitInfo unit = await _query.GetUnitInfo("U100");
            Assert.Equal(("U100", UnitLocation.None, null, null, null), (unit.UnitId, unit.Location, unit.WipInfo, unit.EvaInfo, unit.CarrierUnitInfo));
            Assert.Equal(2, unit.ProductAnalyzeInfo.Count);
        }

        [Fact]
        public async Task UnitInfoFromMamaOnlyAndFromBoth()
        {
            UnitInfo mama = await _query.GetUnitInfo("U200");
            Assert.Equal((UnitLocation.Mama, "MAT-B", "MAMA_ID", "Housing"), (mama.Location, mama.Material, mama.UnitIdType, mama.Description));
            Assert.Equal(("21", "Returned by customer"), (mama.LockInfo.LockId, mama.LockInfo.LockComment));

            UnitInfo both = await _query.GetUnitInfo("U300");
            // A unit present in both WIP and MAMA gets WipMama. Its text fields are joined as
            // "(WIP) … | (MAMA) …".
            Assert.Equal(UnitLocation.WipMama, both.Location);
            Assert.Equal("(WIP) Control board, rev. 2 | (MAMA) Housing", both.Description);
            Assert.Equal("(WIP) MAT-A | (MAMA) MAT-B", both.Material);
            // The lock comment is likewise two texts joined with " | ".
            Assert.Equal(("QA hold", "Check solder joints | Rework"), (both.LockInfo.LockId, both.LockInfo.LockComment));
            // With working MES queries and no runs, EvaInfo is an empty list rather than null.
            Assert.Empty(both.EvaInfo);

            // An empty unit id returns no UnitInfo at all.
            Assert.Null(await _query.GetUnitInfo(""));
        }

        [Fact]
        public async Task SqlErrorGivesNullOrIsRethrown()
        {
            // Port 0 lets the server pick a free port, read back from Port. The empty file has no
            // tables, so the analysis query fails.
            using (var empty = new TdsServer.TdsServer(0, Path.GetTempFileName()))
            {
                empty.Start();
                await ProductAnalyseDataBaseClient.Connect(Databases.SqlServer(empty.Port));
                Assert.Null(await _query.GetProductAnalyseInfo("U100"));
                DebugTerminal.IgnoreThrow = false;
                try
                {
                    Assert.Equal(208, (await Assert.ThrowsAsync<SqlException>(() => _query.GetProductAnalyseInfo("U100"))).Number);
                }
                finally
                {
                    DebugTerminal.IgnoreThrow = true;
                }
            }
        }
    }
}
