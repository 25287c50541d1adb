/*
 * Sink for Info, Warn and Error messages from the session code.
 */
using System;

namespace SessionManager
{
    public interface ISessionLogger
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception ex = null);
    }
 }
