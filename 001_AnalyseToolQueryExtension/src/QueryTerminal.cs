using System;
using AnalyseToolQueryExtension.Objects;

namespace AnalyseToolQueryExtension
{
    /// <summary>
    /// Front end that opens and closes both static database clients together or one at a time.
    /// </summary>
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
            // Both clients share this try block, so a failure in the MES connect skips the
            // ProductAnalyse connect. The error is only logged.
            try
            {
                await MesDataBaseClient.Connect();
                await ProductAnalyseDataBaseClient.Connect();
            }
            catch (Exception e)
            {
                DebugTerminal.Send(e.Message);
            }
        }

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
        /// This is async void, so callers cannot await it and the disconnect finishes after the
        /// call returns.
        /// </summary>
        public async void DisconnectAll()
        {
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
