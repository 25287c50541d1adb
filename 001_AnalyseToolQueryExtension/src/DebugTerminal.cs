using System;
using System.Diagnostics;

namespace AnalyseToolQueryExtension
{
    ///<summary> Utility for convenient formatted interaction with the user </summary>
    /// <notes> Just print :) </notes>
    public static class DebugTerminal
    {
        private static bool listenerAdded;

        /// <summary> Prints message to console as is (only IsEnabled is required) </summary>
        /// <param name="message"> Contents </param> 
        public static void Send(string message)
        {
            if (!IsEnabled) return;

            // With TimeVisible set, "query done" becomes, for example, "[14:03:05.120] - query
            // done".
            string text = TimeVisible ? $"[{DateTime.Now:HH:mm:ss.fff}] - {message}" : message;

            // The console echo listener is registered once per process, on the first Send made
            // while IsEnabled is true.
            if (!listenerAdded)
            {
                System.Diagnostics.Debug.Listeners
                    .Add(new DebugListener((s) => {  Console.WriteLine(s); }));
                listenerAdded = true;
            }
                
            if (ConsoleWrite)
                Console.WriteLine(text);
            else Debug.WriteLine(text);
        }

        /// <summary> Prints a formatted String to terminal </summary>
        /// <param name="sender"> Who is the author of this message  </param>
        /// <param name="message"> Query description </param>
        /// <notes> Also simply an Output facility tuned for this program. Not required </notes>
        public static void Send(string sender, string message) => Send("[" + sender + "]: " + message);


        #region editor_section

        /// <summary> Is LoggerSystem enabled？ </summary>
        public static bool IsEnabled { get; set; } = false;

        /// <summary> Console write instead of debug </summary>
        public static bool ConsoleWrite { get; set; } = false;

        /// <summary> Is time label added to final message？ </summary>
        public static bool TimeVisible { get; set; } = false;

        public static bool IgnoreThrow { get; set; } = true;

        public static bool ThrowInfo { get; set; } = false;
        #endregion

        public class DebugListener : TraceListener
        {
            /// <summary>
            /// Keeps the delegate out of the debugger's variable views.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private Action<string> _writeAction = null;

            public DebugListener(Action<string> writeAction) => _writeAction = writeAction;

            public override void Write(string message)
            {
                // A null message is passed on as an empty string.
                _writeAction.Invoke(message ?? "");
            }

            public override void WriteLine(string message)
            {
                // The added newline plus Console.WriteLine's own gives a blank line after each
                // echoed debug line.
                _writeAction.Invoke(message + Environment.NewLine);
            }
        }
    }
}
