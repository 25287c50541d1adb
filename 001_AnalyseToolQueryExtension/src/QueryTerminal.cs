/*
 * Opens and closes both database clients through their static methods and logs errors instead of
 * throwing them.
 */
using System;
using AnalyseToolQueryExtension.Objects;

namespace AnalyseToolQueryExtension
{
    public class QueryTerminal
    {
        private TerminalOptions _options;

        public QueryTerminal()
        {
            _options = new TerminalOptions();
        }

        public QueryTerminal(TerminalOptions options)
        {
            _options = options;
        }

        public async System.Threading.Tasks.Task ConnectAll()
        {
            // A failure in the MES connect is only logged; the ProductAnalyse connect, which logs
            // its own failures, still runs.
            try
            {
                await MesDataBaseClient.Connect();
            }
            catch (Exception e)
            {
                DebugTerminal.Send(e.Message);
            }

            await ProductAnalyseDataBaseClient.Connect();
        }

        /// <summary>
        /// Any type other than the two listed does nothing. Exceptions rethrown by the MES Connect
        /// are logged here.
        /// </summary>
        public async System.Threading.Tasks.Task Connect(ConnectionType type)
        {
            try
            {
                switch (type)
                {
                    case ConnectionType.MesDataBase:
                        await MesDataBaseClient.Connect();
                        break;
                    case ConnectionType.ProductAnalyseDataBase:
                        await ProductAnalyseDataBaseClient.Connect();
                        break;
                }
            }
            catch (Exception e)
            {
                DebugTerminal.Send(e.Message);
            }
        }

        /// <summary>
        /// Callers await it, so the disconnect has finished before they reconnect or exit.
        /// </summary>
        public async System.Threading.Tasks.Task DisconnectAll()
        {
            // MES is disconnected first. An exception from it would skip the ProductAnalyse
            // disconnect.
            try
            {
                await MesDataBaseClient.Disconnect();
                await ProductAnalyseDataBaseClient.Disconnect();
            }
            catch (Exception e)
            {
                DebugTerminal.Send(e.Message);
            }
        }
    }
}
