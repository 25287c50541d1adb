/*
 * Settings for a Session, read in its constructor and by its retry and logging code, plus two
 * ISessionLogger implementations and the exception type that marks errors not to be retried.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace SessionManager
{
    public sealed class SessionOptions
    {
        public string BaseUrl { get; set; } = "https://www.alleto.example/";
        public string AppId { get; set; }                                 // KÖTELEZŐ
        public string Version { get; set; }                               // KÖTELEZŐ
        /// <summary>
        /// Applied per attempt, so one call can take up to MaxRetries times this plus backoff.
        /// </summary>
        public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Counts total attempts, not extra ones; values below 1 give one attempt.
        /// </summary>
        public int MaxRetries { get; set; } = 3;
        /// <summary>
        /// The delay after the first failed attempt, doubled for each later one.
        /// </summary>
        public int BackoffBaseMs { get; set; } = 400;

        public ISessionLogger Logger { get; set; } = new NullSessionLogger();

        /// <summary>
        /// Copied onto the shared HttpClient in the Session constructor; later changes here are not
        /// applied.
        /// </summary>
        public Dictionary<string, string> DefaultHeaders { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class NullSessionLogger : ISessionLogger
    {
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message, Exception ex = null) { }
    }

    public sealed class DelegatingLogger : ISessionLogger
    {
        private readonly Action<string> _info;
        private readonly Action<string> _warn;
        private readonly Action<string, Exception> _error;

        /// <summary>
        /// Any callback left null becomes a no-op, so every method can be called.
        /// </summary>
        public DelegatingLogger(Action<string> info = null, Action<string> warn = null, Action<string, Exception> error = null)
        {
            _info = info ?? (_ => { });
            _warn = warn ?? (_ => { });
            _error = error ?? ((m, e) => { });
        }

        public void Info(string message) => _info(message);
        public void Warn(string message) => _warn(message);
        public void Error(string message, Exception ex = null) => _error(message, ex);
    }

    public class ApiException : Exception
    {
        public string ApiError { get; }
        public ApiException(string apiError) : base(apiError) => ApiError = apiError;
    }
}
