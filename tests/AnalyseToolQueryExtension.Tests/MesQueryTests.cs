/*
 * Exercises MesDataBaseClient and the MES-side Query methods against the SQLite sample database,
 * reached through the Oracle client by its registered server name. Every test instance connects
 * the static client in InitializeAsync and disconnects it in DisposeAsync. This lets a test close,
 * replace or break the connection without affecting the next test, as long as tests run one at a
 * time. Query results come back as objects or Value/Values wrappers. A missing row shows up as an
 * empty string. A failing query gives null while DebugTerminal.IgnoreThrow is true, and rethrows
 * when it is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AnalyseToolQueryExtension.Objects;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace AnalyseToolQueryExtension.Tests
{
    public class MesQueryTests : IAsyncLifetime
    {
        private readonly Query _query = new Query();

        /// <summary>
        /// Runs before every test, including tests that go on to swap the connection for a
        /// different source.
        /// </summary>
        public Task InitializeAsync() => MesDataBaseClient.Connect("Data Source=" + Databases.Mes);

        public Task DisposeAsync() => MesDataBaseClient.Disconnect();

        [Fact]
        public async Task ConnectTestsAndDisconnectsMes()
        {
            Assert.NotNull(await MesDataBaseClient.GetConnection());
            await MesDataBaseClient.Disconnect();
            // After an explicit Disconnect there is nothing to reopen, so even the default
            // auto-reconnecting call returns null. Compare the closed-link case in
            // GetConnectionReconnectsAfterLostLink.
            Assert.Null(await MesDataBaseClient.GetConnection(rawConnection: true));
            Assert.Null(await MesDataBaseClient.GetConnection());

            // QueryTerminal connects from its own settings. The assertion shows that these resolve
            // to the registered MES server name, which the connection reports as Database.
            await new QueryTerminal(new TerminalOptions()).Connect(ConnectionType.MesDataBase);
            Assert.Equal(Databases.MesServer, (await MesDataBaseClient.GetConnection()).Database);
        }

        [Fact]
        public async Task ConnectToUnknownServerThrowsAndClears()
        {
            // An unregistered data source fails with the error number asserted next, and the
            // failed attempt leaves no raw connection behind.
            var ex = await Assert.ThrowsAsync<OracleException>(() => MesDataBaseClient.Connect("Data Source=nowhere.example:1521/x"));
            Assert.Equal(12154, ex.Number);
            Assert.Null(await MesDataBaseClient.GetConnection(rawConnection: true));
        }

        [Fact]
        public async Task GetConnectionReconnectsAfterLostLink()
        {
            // Closing the raw connection simulates a dropped link. With autoReconnect false, the
            // client reports null instead of reopening.
            OracleConnection lost = await MesDataBaseClient.GetConnection(rawConnection: true);
            lost.Close();
            Assert.Null(await MesDataBaseClient.GetConnection(autoReconnect: false));

            lost = await MesDataBaseClient.GetConnection(rawConnection: true);
            lost.Close();
            // The default call replaces the closed connection with a new object, and the query
            // after it shows the new connection works.
            OracleConnection fresh = await MesDataBaseClient.GetConnection();
            Assert.NotSame(lost, fresh);
            Assert.Equal(Databases.MesServer, fresh.Database);
            Assert.Equal("U099", (await _query.GetBeforeUnitId("U100")).Value);
        }

        [Fact]
        public async Task UnitChainBeforeAndAfter()
        {
            Assert.Equal("U099", (await _query.GetBeforeUnitId("U100")).Value);
            // The second argument changes the lookup. U099 still leads to U101, while U101 itself
            // gives an empty Value, which is how a missing neighbour is reported.
            Assert.Equal("U101", (await _query.GetAfterUnitId("U100", "U099")).Value);
            Assert.Equal("U101", (await _query.GetAfterUnitId("U100")).Value);
            Assert.Equal("", (await _query.GetAfterUnitId("U100", "U101")).Value);
        }

        [Fact]
        public async Task WipInfoAndLock()
        {
            WipInfo wip = await _query.GetWipInfo("U300");
            // LockId holds the unit's lock number, while OrderLockId already holds the order
            // lock's text, not a number.
            Assert.Equal(("JOB-1", "12", "MAT-A", "Assembly", "Order hold", false), (wip.Order, wip.LockId, wip.Material, wip.StationDescription, wip.OrderLockId, wip.IsHistory));
            Assert.Equal(UnitResult.CheckIn, wip.Result);
            Assert.Equal(new DateTime(2026, 1, 7, 10, 0, 0), wip.Updated);
            Assert.Null(wip.OrderTerminated);
            Assert.Equal(UnitResult.Pass, (await _query.GetWipInfo("U100")).Result);
            // An unknown unit still returns a WipInfo, with an empty UnitId. Null is kept for
            // failed queries.
            Assert.Equal("", (await _query.GetWipInfo("U999")).UnitId);

            // Lock number 13 is the lock number OrderInfo reports for JOB-1, which is why its text
            // matches wip.OrderLockId above.
            LockInfo lockInfo = await _query.GetWipLockInfo("13");
            Assert.Equal(("Order hold", "op2", "Waiting for parts", "op3", "Parts arrived"), (lockInfo.LockId, lockInfo.LockOperator, lockInfo.LockComment, lockInfo.UnlockOperator, lockInfo.UnlockComment));
            Assert.Equal(new DateTime(2026, 1, 3, 9, 0, 0), lockInfo.LockDeleted);
        }

        [Fact]
        public async Task MamaInfo()
        {
            MamaInfo mama = await _query.GetMamaInfo("U200");
            Assert.Equal(("U200", "MAMA_ID", "MAT-B", "21", "Returned by customer"), (mama.UnitId, mama.UnitIdType, mama.Material, mama.LockId, mama.LockComment));
        }

        [Fact]
        public async Task EvaRunsTestsAndText()
        {
            List<EvaInfo> runs = (await _query.GetEvaInfo("U100")).Values;
            // Runs come back with 1002 ahead of 1001, so runs[0] is the failed run that the
            // following lines read.
            Assert.Equal(new[] { ("1002", UnitResult.Fail), ("1001", UnitResult.Pass) }, runs.Select(r => (r.RunKey, r.Result)));
            Assert.Equal(("TP-FT", "3", "TSW", "4.1", "ATE", "JOB-1", "1"), (runs[0].TestPlan, runs[0].TestPlanVersion, runs[0].TestSoftware, runs[0].TestSoftwareVersion, runs[0].TestSoftwareType, runs[0].Order, runs[0].RunSeq));
            // History runs come from a separate query and are not mixed into GetEvaInfo's list.
            EvaInfo old = Assert.Single((await _query.GetEvaInfoHistory("U100")).Values);
            Assert.Equal(("900", "2", UnitResult.Pass), (old.RunKey, old.TestPlanVersion, old.Result));

            List<EvaTestRunInfo> tests = (await _query.GetEvaTestRunInfo("U100", "1002", "1")).Values;
            Assert.Equal(new[] { "T-VCC", "T-CUR" }, tests.Select(t => t.Id));
            // The fail variant takes the same unit, run key and sequence, but keeps only the
            // failing test, so T-VCC drops out.
            EvaTestRunInfo failed = Assert.Single((await _query.GetEvaFailTestRunInfo("U100", "1002", "1")).Values);
            Assert.Equal(("T-CUR", "Idle current", UnitResult.Fail, "A", "over limit"), (failed.Id, failed.Description, failed.Result, failed.Attribute, failed.TextInfo));
            // Floats are compared exactly, so the sample values must match these single-precision
            // literals.
            Assert.Equal((0.31f, 0.1f, 0.25f), (failed.Value, failed.MinValue, failed.MaxValue));
            Assert.Equal("Operator: op1; fixture F-2", (await _query.GetEvaGlobalTextInfo("U100", "1002", "1")).Value);
        }

        [Fact]
        public async Task WipMaterialNameAndBuilds()
        {
            Assert.Equal("Housing", (await _query.GetWipMaterialName("MAT-B")).Value);
            // An unknown material gives an empty Value rather than null.
            Assert.Equal("", (await _query.GetWipMaterialName("MAT-X")).Value);

            List<BuildInfo> builds = (await _query.GetBuildInfo("U100")).Values;
            Assert.Equal(new[] { (BuildType.Part, "P-1", "Screw"), (BuildType.Semi, "U200", "Housing") }, builds.Select(b => (b.Type, b.UnitId, b.Description)));
            // Removed is null for a part still built in and set for one taken out.
            Assert.Null(builds[0].Removed);
            Assert.Equal(new DateTime(2026, 1, 6, 10, 0, 0), builds[1].Removed);
        }

        [Fact]
        public async Task Carriers()
        {
            CarrierSubUnitInfo current = await _query.GetCarrierSubUnitInfo("U100");
            // A null Deleted marks the unit's current carrier position.
            Assert.Equal(("CAR-1", "MAG", "1", null), (current.CarrierId, current.CarrierIdType, current.Position, current.Deleted));

            CarrierInfo carrier = Assert.Single((await _query.GetCarriersInfo("U100")).Values);
            Assert.Equal(("MAGAZINE-20", "QA hold", 20, 1, 57, false), (carrier.CarrierType, carrier.LockId, carrier.MaxCapacity, carrier.ActualCapacity, carrier.UseCount, carrier.HasDeleted));
            Assert.True(carrier.IsTemporary);
            // U098 was removed from CAR-1, as the last assertion shows, which is why its carrier
            // reports HasDeleted.
            Assert.True(Assert.Single((await _query.GetCarriersInfo("U098")).Values).HasDeleted);

            // The flag chooses between units still on the carrier (false) and removed units
            // (true).
            Assert.Equal("U100", Assert.Single((await _query.GetCarrierSubUnitsInfo("CAR-1", false)).Values).UnitId);
            CarrierSubUnitInfo removed = Assert.Single((await _query.GetCarrierSubUnitsInfo("CAR-1", true)).Values);
            Assert.Equal(("U098", "SERIAL", new DateTime(2026, 1, 5, 11, 0, 0)), (removed.UnitId, removed.UnitIdType, removed.Deleted));
        }

        [Fact]
        public async Task OrderInfo()
        {
            OrderInfo order = await _query.GetOrderInfo("JOB-1");
            Assert.Equal(("ORD-4711", "FERT", "BOARDS", "PP-A", true, "13"), (order.OrderNumber, order.MaterialType, order.MaterialGroup, order.PPlan, order.PPlanComplete, order.LockId));
            Assert.Equal((100, 35, 98), (order.QtyTotal, order.QtyYield, order.QtyYieldTarget));
            Assert.Equal(new DateTime(2026, 1, 20, 18, 0, 0), order.TargetEnd);
            // ProcessEnd stays null for an order that has not finished.
            Assert.Null(order.ProcessEnd);
        }

        [Fact]
        public async Task OrderOperationFlowFillsSuccessors()
        {
            List<OrderStep> steps = (await _query.GetOrderOperationFlow("JOB-1")).Values;
            // Steps come back ordered by StepIndex.
            Assert.Equal(new int?[] { 10, 20, 30 }, steps.Select(s => s.StepIndex));
            Assert.Equal(("Assembly", "OP-ASSY", false, 40), (steps[0].StepName, steps[0].StepId, steps[0].IsOptionalStep, steps[0].QtyCheckIn));
            Assert.True(steps[2].IsOptionalStep);
            // Each step's Flow lists its successors. Step 10 goes to 20 on yield and to 30 on both
            // yield and fail.
            Assert.Equal(new[] { (20, OrderStepFlowType.Yield), (30, OrderStepFlowType.YieldAndFail) }, steps[0].Flow.Select(f => (f.NextStep, f.FlowType)));
            Assert.Equal(new[] { (30, OrderStepFlowType.Fail) }, steps[1].Flow.Select(f => (f.NextStep, f.FlowType)));
            // Optional step 30 leads back to step 20.
            Assert.Equal(20, Assert.Single(steps[2].Flow).NextStep);
        }

        [Fact]
        public async Task QueryErrorGivesNullOrIsRethrown()
        {
            // An empty temporary file opens as a SQLite database with no tables, so every MES
            // query fails.
            await MesDataBaseClient.Connect("Data Source=" + System.IO.Path.GetTempFileName());
            Assert.Null(await _query.GetWipInfo("U100"));
            // IgnoreThrow is static and shared by all tests, so the finally block puts it back to
            // true even if the assertion fails.
            DebugTerminal.IgnoreThrow = false;
            try
            {
                Assert.Equal(942, (await Assert.ThrowsAsync<OracleException>(() => _query.GetWipInfo("U100"))).Number);
            }
            finally
            {
                DebugTerminal.IgnoreThrow = true;
            }
        }

        /// <summary>
        /// Under number 900 only the message differs, so these rows cover the cases told apart by
        /// the message text. The last row is a query error that must not trigger a reconnect.
        /// </summary>
        [Theory]
        [InlineData(3113, "end-of-file on communication channel", true)]
        [InlineData(1012, "not logged on", true)]
        [InlineData(900, "TNS:connection closed (ORA-12537)", true)]
        [InlineData(900, "connect Timeout occurred", true)]
        [InlineData(900, "exceeded maximum connect time (ORA-02399)", true)]
        [InlineData(942, "table or view does not exist", false)]
        public void ShouldReconnectOnLostLinkCodesOnly(int number, string message, bool expected) =>
            Assert.Equal(expected, MesDataBaseClient.ShouldReconnect(new OracleException(number, message)));
    }
}
