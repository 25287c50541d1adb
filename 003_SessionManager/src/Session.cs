/*
 * Client for a JSON-over-HTTP session API: every call posts a JSON body with a Rule field to
 * session_api.php on a client shared per base URL. OpenAsync must run first, because it stores the
 * Token that EnsureToken demands and that each later request carries. The JSON and text calls go
 * through ExecuteWithRetry, which retries timeouts, 429/5xx responses, HttpRequestException and
 * IOException with capped exponential backoff, while ApiException and other errors end the call at
 * once. DownloadVersionFileAsync instead sends one request and streams the body to disk, reporting
 * progress per chunk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SessionManager
{
    public class Session
    {
        private readonly SessionOptions _opt;
        /// <summary>
        /// This client is shared with every Session whose options have the same base URL.
        /// </summary>
        private readonly HttpClient _http;

        /// <summary>
        /// Set by OpenAsync; null until it succeeds.
        /// </summary>
        public string SessionId { get; private set; }
        public string Token { get; private set; }
        public string UserName { get; private set; }
        public string UserDisplayName { get; private set; }
        public string Domain { get; private set; }
        public string Host { get; private set; }
        /// <summary>
        /// AppId and Version come from the options and are sent on GetToken; the other calls take a
        /// separate appId argument.
        /// </summary>
        public string AppId => _opt.AppId;
        public string Version => _opt.Version;

        public Session(SessionOptions options)
        {
            _opt = options ?? throw new ArgumentNullException(nameof(options));
            // AppId and Version are checked here; BaseUrl is checked inside
            // HttpClientProvider.Get.
            if (string.IsNullOrWhiteSpace(_opt.AppId)) throw new ArgumentNullException(nameof(_opt.AppId));
            if (string.IsNullOrWhiteSpace(_opt.Version)) throw new ArgumentNullException(nameof(_opt.Version));
            _http = HttpClientProvider.Get(_opt);

            // Removing before adding makes an option value replace any header of that name already
            // on the client instead of adding a second value.
            foreach (var kv in _opt.DefaultHeaders)
            {
                _http.DefaultRequestHeaders.Remove(kv.Key);
                _http.DefaultRequestHeaders.TryAddWithoutValidation(kv.Key, kv.Value);
            }
        }

        public async Task OpenAsync(string user, string displayName = null, string domain = null, string host = null, CancellationToken ct = default)
        {
            // A null or blank host falls back to the machine name, which is also what Host stores.
            host = string.IsNullOrWhiteSpace(host) ? Environment.MachineName : host;

            // Null user, display name and domain are sent as empty strings, but the properties set
            // below keep the caller's nulls.
            var body = new { Rule = "GetToken", AppId, Version, User = user ?? "", DisplayName = displayName ?? "", Domain = domain ?? "", Host = host };
            var resp = await PostJsonWithRetry<ApiTokenResponse>("session_api.php", body, ct).ConfigureAwait(false);

            // State is set only after the request succeeds; a failure leaves any earlier token in
            // place.
            Token = resp.Token;
            SessionId = resp.SessonId;
            UserName = user;
            UserDisplayName = displayName;
            Domain = domain;
            Host = host;
        }

        public async Task<ApiTokenInfo> TestTokenAsync(CancellationToken ct = default)
        {
            EnsureToken();
            // Returns the server's details for the current token; an error reply surfaces as
            // ApiException.
            var body = new { Rule = "TestToken", Token };
            return await PostJsonWithRetry<ApiTokenInfo>("session_api.php", body, ct).ConfigureAwait(false);
        }

        public async Task<GetVersionsResponse> GetVersionsAsync(string groupId = "", int? limit = null, string appId = "", CancellationToken ct = default)
        {
            EnsureToken();
            // Built as a dictionary, and every key is sent whether its value is empty or not.
            var payload = new Dictionary<string, object>
            {
                ["Rule"] = "GetVersions",
                ["Token"] = Token,
                ["AppId"] = appId ?? ""
            };
            // Null and empty groupId both send an empty string.
            payload["GroupId"] = string.IsNullOrEmpty(groupId) ? "" : groupId;
            // Limit goes as a string; null, 0 or negative send an empty string, while limit 25
            // sends "25".
            payload["Limit"] = limit.HasValue && limit.Value > 0 ? limit.Value.ToString() : "";

            return await PostJsonWithRetry<GetVersionsResponse>("session_api.php", payload, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Letölt egy verziót. Opcionális <paramref name="progress"/> értesíti a letöltés előrehaladásáról.
        /// </summary>
        public async Task DownloadVersionFileAsync(
            int versionId,
            string savePath,
            string appId = "",
            CancellationToken ct = default,
            IProgress<DownloadProgressInfo> progress = null)
        {
            // The guards run before any I/O, so a missing token or bad argument throws without a
            // request being made.
            EnsureToken();
            if (versionId <= 0) throw new ArgumentOutOfRangeException(nameof(versionId));
            if (string.IsNullOrWhiteSpace(savePath)) throw new ArgumentNullException(nameof(savePath));

            var body = new { Rule = "GetVersionFile", Token, AppId = appId ?? "", Id = versionId.ToString() };
            var reqJson = JsonConvert.SerializeObject(body);

            // Sent once, without ExecuteWithRetry or RequestTimeout; ResponseHeadersRead returns
            // after the headers so the body is streamed rather than buffered.
            using (var content = new StringContent(reqJson, Encoding.UTF8, "application/json"))
            using (var request = new HttpRequestMessage(HttpMethod.Post, "session_api.php") { Content = content })
            using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                var status = (int)response.StatusCode;
                var ctype = response.Content.Headers.ContentType?.MediaType ?? "";

                // A failed status is logged with a shortened body and thrown as
                // HttpRequestException carrying the full body.
                if (!response.IsSuccessStatusCode)
                {
                    var errText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _opt?.Logger?.Error($"Download HTTP error {status} ({response.ReasonPhrase}), ctype={ctype}. Body: {Preview(errText)}");
                    throw new HttpRequestException($"Download failed: {status} {response.ReasonPhrase} | {errText}");
                }

                // A success status with a JSON content type is taken as the server's error
                // message, not as file data.
                if (ctype.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var err = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _opt?.Logger?.Error("Download returned JSON instead of file. Body: " + Preview(err));
                    throw new InvalidOperationException("Server error: " + err);
                }

                // Méret, ha van
                long? total = response.Content.Headers.ContentLength;

                // A bare file name has no directory part; its full path puts it into the working
                // folder.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(savePath)));
                // sw times the current rate window and lastBytes marks the byte count at its
                // start.
                var sw = Stopwatch.StartNew();
                long lastBytes = 0;

                using (var httpStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var file = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true))
                {
                    // The chunk size matches the file stream buffer; each read may return fewer
                    // bytes.
                    var buffer = new byte[8192];
                    long received = 0;
                    int read;

                    // The loop ends when the stream returns 0 bytes; ct cancels a pending read or
                    // write.
                    while ((read = await httpStream.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await file.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                        received += read;

                        // A report goes out after every chunk written, so callers may receive many
                        // reports per second.
                        if (progress != null)
                        {
                            double? rate = null;
                            var elapsed = sw.Elapsed.TotalSeconds;
                            // The rate covers the bytes since the window began: 600,000 bytes over
                            // 0.6 s gives 1,000,000 B/s, and then the window restarts.
                            if (elapsed >= 0.5) // ~2x/sec
                            {
                                rate = (received - lastBytes) / elapsed; // B/s
                                sw.Restart();
                                lastBytes = received;
                            }

                            progress.Report(new DownloadProgressInfo
                            {
                                BytesReceived = received,
                                TotalBytes = total,
                                RateBytesPerSec = rate
                            });
                        }
                    }
                }
            }
        }

        public async Task<string> GetVersionMarkdownAsync(int versionId, string appId = "", CancellationToken ct = default)
        {
            EnsureToken();
            if (versionId <= 0) throw new ArgumentOutOfRangeException(nameof(versionId));
            var body = new { Rule = "GetVersionInfoFile", Token, AppId = appId ?? "", Id = versionId.ToString() };
            // The body comes back as text; a JSON content type is treated as an error and raises
            // ApiException with that body.
            return await PostTextWithRetry("session_api.php", body, expectJsonErrorOnFailure: true, ct).ConfigureAwait(false);
        }

        // ---------- private helpers ----------

        private void EnsureToken()
        {
            // Every public call except OpenAsync starts here, so calling them before a successful
            // OpenAsync throws InvalidOperationException.
            if (string.IsNullOrWhiteSpace(Token))
                throw new InvalidOperationException("A token még nincs megszerezve. Előbb hívd meg az OpenAsync()-ot.");
        }

        /// <summary>
        /// Each attempt serializes the body again and posts it under its own timeout, linked to ct
        /// so that either one can cancel it.
        /// </summary>
        private async Task<T> PostJsonWithRetry<T>(string relativeUrl, object body, CancellationToken ct)
        {
            return await ExecuteWithRetry(async attempt =>
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // When this timer expires it raises TaskCanceledException while ct stays
                    // uncancelled, which ExecuteWithRetry treats as a retryable timeout.
                    cts.CancelAfter(_opt.RequestTimeout);
                    var json = JsonConvert.SerializeObject(body);
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (var resp = await _http.PostAsync(relativeUrl, content, cts.Token).ConfigureAwait(false))
                    {
                        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (!resp.IsSuccessStatusCode)
                        {
                            // 429 and 5xx become HttpRequestException and are retried; other
                            // failing codes become ApiException with the body and stop at once.
                            if (IsTransientStatus(resp.StatusCode))
                                throw new HttpRequestException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                            throw new ApiException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} | {text}");
                        }

                        // Only replies that start with an object are probed; an "error" key,
                        // matched case-sensitively, turns a 200 reply into ApiException.
                        if (!string.IsNullOrWhiteSpace(text) && text.TrimStart().StartsWith("{"))
                        {
                            var probe = JsonConvert.DeserializeObject<Dictionary<string, object>>(text);
                            if (probe != null && probe.ContainsKey("error"))
                                throw new ApiException(Convert.ToString(probe["error"]));
                        }

                        // Fields absent from the reply keep their default values.
                        return JsonConvert.DeserializeObject<T>(text);
                    }
                }
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Same request and status handling as PostJsonWithRetry, but it returns the raw body and
        /// skips the error probe.
        /// </summary>
        private async Task<string> PostTextWithRetry(string relativeUrl, object body, bool expectJsonErrorOnFailure, CancellationToken ct)
        {
            return await ExecuteWithRetry(async attempt =>
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(_opt.RequestTimeout);
                    var reqJson = JsonConvert.SerializeObject(body);
                    using (var content = new StringContent(reqJson, Encoding.UTF8, "application/json"))
                    using (var request = new HttpRequestMessage(HttpMethod.Post, relativeUrl) { Content = content })
                    using (var resp = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                    {
                        var payload = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!resp.IsSuccessStatusCode)
                        {
                            if (IsTransientStatus(resp.StatusCode))
                                throw new HttpRequestException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                            throw new ApiException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} | {payload}");
                        }

                        var ctype = resp.Content.Headers.ContentType?.MediaType ?? "";
                        // With the flag set, any JSON reply counts as an error whose body becomes
                        // the ApiException message.
                        if (expectJsonErrorOnFailure && ctype.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) >= 0)
                            throw new ApiException(payload);

                        return payload;
                    }
                }
            }, ct).ConfigureAwait(false);
        }

        private async Task SendAndSaveBinaryWithRetry(string relativeUrl, object body, string savePath, CancellationToken ct)
        {
            await ExecuteWithRetry(async attempt =>
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(_opt.RequestTimeout);
                    var reqJson = JsonConvert.SerializeObject(body);
                    using (var content = new StringContent(reqJson, Encoding.UTF8, "application/json"))
                    using (var request = new HttpRequestMessage(HttpMethod.Post, relativeUrl) { Content = content })
                    using (var resp = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                    {
                        var ctype = resp.Content.Headers.ContentType?.MediaType ?? "";
                        if (!resp.IsSuccessStatusCode)
                        {
                            var err = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (IsTransientStatus(resp.StatusCode))
                                throw new HttpRequestException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                            throw new ApiException($"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase} | {err}");
                        }

                        if (ctype.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var err = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            throw new ApiException(err);
                        }

                        Directory.CreateDirectory(Path.GetDirectoryName(savePath) ?? ".");
                        using (var httpStream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var file = new FileStream(savePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, useAsync: true))
                        {
                            await httpStream.CopyToAsync(file, 8192, cts.Token).ConfigureAwait(false);
                        }
                    }
                }

                return 0;
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// action receives the 1-based attempt number; attempts is MaxRetries clamped to at least
        /// 1, so 0 still makes one try.
        /// </summary>
        private async Task<T> ExecuteWithRetry<T>(Func<int, Task<T>> action, CancellationToken ct)
        {
            var attempts = Math.Max(1, _opt.MaxRetries);
            Exception last = null;

            for (int i = 1; i <= attempts; i++)
            {
                try
                {
                    return await action(i).ConfigureAwait(false);
                }
                catch (ApiException apiEx)
                {
                    // ApiException is logged and rethrown the first time it occurs.
                    _opt.Logger.Error("API error (no retry): " + apiEx.ApiError, apiEx);
                    throw;
                }
                // Only a timeout is retried; the caller's own cancellation ends the call at once.
                catch (TaskCanceledException tcx) when (!ct.IsCancellationRequested)
                {
                    last = tcx;
                    _opt.Logger.Warn($"Timeout (attempt {i}/{attempts})");
                }
                catch (HttpRequestException hrex)
                {
                    last = hrex;
                    _opt.Logger.Warn($"HTTP error (attempt {i}/{attempts}): {hrex.Message}");
                }
                catch (IOException ioex)
                {
                    last = ioex;
                    _opt.Logger.Warn($"I/O error (attempt {i}/{attempts}): {ioex.Message}");
                }
                catch (Exception ex)
                {
                    // When ct itself was cancelled, the TaskCanceledException skips the filtered
                    // clause and lands here, as do JSON parse errors, so both end the call.
                    last = ex;
                    _opt.Logger.Error("Non-transient error (no retry).", ex);
                    throw;
                }

                // There is no wait after the final attempt; with the defaults, attempts 1 and 2
                // are followed by a delay and attempt 3 is not.
                if (i < attempts)
                {
                    var delay = BackoffDelay(i, _opt.BackoffBaseMs);
                    // Cancelling ct during the wait throws from Task.Delay and ends the loop.
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }
            }

            _opt.Logger.Error("Retry attempts exhausted.", last);
            // Rethrows the exception from the last attempt.
            throw last ?? new Exception("Retry attempts exhausted.");
        }

        private static bool IsTransientStatus(HttpStatusCode code)
        {
            var s = (int)code;
            // 429 and 500–599 count as transient; 400 or 404, for example, do not.
            return s == 429 || (s >= 500 && s <= 599);
        }

        /// <summary>
        /// Doubles per attempt from baseMs and adds 0–119 ms jitter, capped at 4000 ms: with 400,
        /// attempts 1–4 give about 400, 800, 1600 and 3200 ms, and attempt 5 would be 6400, cut to
        /// 4000.
        /// </summary>
        private static TimeSpan BackoffDelay(int attempt, int baseMs)
        {
            // A fresh Random is seeded from the tick count mixed with the attempt number.
            var rnd = new Random(Environment.TickCount * 397 ^ attempt);
            var jitter = rnd.Next(0, 120);
            var exp = (int)(Math.Pow(2, attempt - 1) * baseMs) + jitter;
            return TimeSpan.FromMilliseconds(Math.Min(exp, 4000));
        }

        /// <summary>
        /// Shortens bodies for logs: text over 400 characters keeps the first 400 plus an ellipsis,
        /// and null or empty gives an empty string.
        /// </summary>
        internal static string Preview(string s)
            => string.IsNullOrEmpty(s) ? "" : (s.Length > 400 ? s.Substring(0, 400) + " …" : s);
    }
}
