/*
 * Hands out one HttpClient per base URL, created on the first Get for that URL and reused
 * afterwards, with a JSON Accept header and a fixed User-Agent.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SessionManager
{
    internal static class HttpClientProvider
    {
        private static readonly ConcurrentDictionary<string, HttpClient> _clients =
            new ConcurrentDictionary<string, HttpClient>(StringComparer.OrdinalIgnoreCase);

        public static HttpClient Get(SessionOptions opt)
        {
            if (string.IsNullOrWhiteSpace(opt.BaseUrl)) throw new ArgumentNullException(nameof(opt.BaseUrl));
            var baseUri = opt.BaseUrl.EndsWith("/") ? opt.BaseUrl : opt.BaseUrl + "/";

            return _clients.GetOrAdd(baseUri, key =>
            {
                var http = new HttpClient
                {
                    BaseAddress = new Uri(key),
                };
                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.UserAgent.ParseAdd("Alleto-SessionManager/1.0");
                return http;
            });
        }
    }
}
