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

        public Task InitializeAsync() => MesDataBaseClient.Connect("Data Source=" + Databases.Mes);

        public Task DisposeAsync() => MesDataBaseClient.Disconnect();

        [Fact]
        public async Task ConnectTestsAndDisconnectsMes()
        {
            Assert.NotNull(await MesDataBaseClient.GetConnection());
            await MesDataBaseClient.Disconnect();
            Assert.Null(await MesDataBaseClient.GetConnection(rawConnection: true));
            Assert.Null(await MesDataBaseClient.GetConnection());

            await new QueryTerminal(new TerminalOptions()).Connect(ConnectionType.MesDataBase);
            Assert.Equal(Databases.MesServer, (await MesDataBaseClient.GetConnection()).Database);
        }

        [Fact]
        public async Task ConnectToUnknownServerThrowsAndClears()
        {
            var ex = await Assert.ThrowsAsync<OracleException>(() => MesDataBaseClient.Connect("Data Source=nowhere.example:1521/x"));
            Assert.Equal(12154, ex.Number);
            Assert.Null(await MesDataBaseClient.GetConnection(rawConnection: true));
        }

        [Fact]
        public async Task GetConnectionReconnectsAfterLostLink()
        {
            OracleConnection lost = await MesDataBaseClient.GetConnection(rawConnection: true);
            lost.Close();
            Assert.Null(await MesDataBaseClient.GetConnection(autoReconnect: false));

            lost = await MesDataBaseClient.GetConnection(rawConnection: true);
            lost.Close();
            OracleConnection fresh = await MesDataBaseClient.GetConnection();
            Assert.NotSame(lost, fresh);
            Assert.Equal(Databases.MesServer, fresh.Database);
            Assert.Equal("U099", (await _query.GetBeforeUnitId("U100")).Value);
        }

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
