/*
 * xUnit tests drive the Session client against a SessionApiServer that serves the "data" folder
 * beside the test binaries on a free loopback port. xUnit builds a new SessionTests for every
 * test, so each test gets its own server, started in the constructor and disposed afterwards. Most
 * tests call Open for a signed-in session and check token details, version listings, downloads and
 * error cases. The retry theory uses its own HttpListener instead, which answers every request the
 * same way and counts them, so the number of attempts Session makes can be seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SessionApi;
using Xunit;

namespace SessionManager.Tests
{
    public class SessionTests : IDisposable
    {
        private static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        /// <summary>
        /// The port is chosen while the field initializer runs, before the constructor body calls
        /// Start.
        /// </summary>
        private readonly SessionApiServer _server = new SessionApiServer(FreePort(), DataDir);

        public SessionTests() => _server.Start();

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port; the listener is stopped right away
        /// so the server can bind that port itself.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The default app "7" is the application whose three versions
        /// GetVersionsHonoursGroupAndLimit expects.
        /// </summary>
        private async Task<Session> Open(string appId = "7")
        {
            var session = new Session(new SessionOptions { BaseUrl = _server.BaseUrl, AppId = appId, Version = "2.0" });
            await session.OpenAsync("jdoe", "John Doe", "CORP", "pc-01");
            return session;
        }

        [Fact]
        public async Task OpenAsyncGetsNewTokenAndSessionEachTime()
        {
            // Two separate opens must not share a token or a session id.
            Session a = await Open(), b = await Open();
            Assert.False(string.IsNullOrEmpty(a.Token));
            Assert.False(string.IsNullOrEmpty(a.SessionId));
            Assert.NotEqual(a.Token, b.Token);
            Assert.NotEqual(a.SessionId, b.SessionId);
            Assert.Equal("pc-01", a.Host);
        }

        [Fact]
        public async Task TestTokenAnswersTheSession()
        {
            Session s = await Open();
            ApiTokenInfo info = await s.TestTokenAsync();
            Assert.Equal(s.Token, info.Token);
            Assert.Equal(s.SessionId, info.SessonId);
            // Comparing tuples checks all five echoed fields in one assertion and shows every
            // value if it fails.
            Assert.Equal(("7", "jdoe", "John Doe", "CORP", "pc-01"), (info.ApplicationId, info.User, info.DisplayName, info.Domain, info.Host));
            Assert.False(string.IsNullOrEmpty(info.Created));
        }

        [Fact]
        public async Task GetVersionsHonoursGroupAndLimit()
        {
            Session s = await Open();
            GetVersionsResponse all = await s.GetVersionsAsync();
            Assert.Equal(7, all.ApplicationId);
            Assert.Equal(3, all.LatestId);
            // Versions come newest first, so Versions[0] is id 3 and Versions[1] is id 2. Only id
            // 2 has HasMd set, which matches the markdown test.
            Assert.Equal(new[] { 3, 2, 1 }, all.Versions.ConvertAll(v => v.Id));
            Assert.Equal(2, all.VersionGroups["STABLE"].Items.Count);
            Assert.Equal(1, all.Versions[1].HasMd);
            Assert.Equal(0, all.Versions[0].HasMd);

            // Asking for "stable" with limit 1 returns only id 2. The group key comes back as
            // "stable", as passed, even though the unfiltered key is "STABLE".
            GetVersionsResponse stable = await s.GetVersionsAsync("stable", 1);
            Assert.Equal(2, Assert.Single(stable.Versions).Id);
            Assert.Equal(new[] { "stable" }, stable.VersionGroups.Keys);

            // An explicit appId overrides the session's app; app "8" has one version and no
            // groups.
            GetVersionsResponse ungrouped = await s.GetVersionsAsync(appId: "8");
            Assert.Single(ungrouped.Versions);
            Assert.Empty(ungrouped.VersionGroups);
        }

        [Fact]
        public async Task DownloadVersionFileReportsProgress()
        {
            Session s = await Open();
            // The GUID folder does not exist yet, so reading the file afterwards shows the
            // download created its directory.
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "demo.txt");
            var reports = new List<DownloadProgressInfo>();
            // SyncProgress records reports synchronously. Progress<T> would post them to a context
            // or the thread pool, so the last report might not be in the list yet.
            await s.DownloadVersionFileAsync(2, target, progress: new SyncProgress(reports.Add));
            string source = Path.Combine(DataDir, "files", "demo-1.1.0.txt");
            Assert.Equal(File.ReadAllText(source), File.ReadAllText(target));
            // The final report must carry the full byte count and 100 percent.
            Assert.Equal(new FileInfo(source).Length, reports[reports.Count - 1].TotalBytes);
            Assert.Equal(100, reports[reports.Count - 1].Percent);

            // A bare file name saves into the working folder.
            string previous = Directory.GetCurrentDirectory();
            // The working directory is shared by the whole process, so it is restored in finally
            // even when the assertion fails.
            Directory.SetCurrentDirectory(Path.GetDirectoryName(target));
            try
            {
                await s.DownloadVersionFileAsync(2, "notes-2.txt");
                Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(target), "notes-2.txt")));
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }

        [Fact]
        public async Task GetVersionMarkdownReturnsNotesOrApiError()
        {
            Session s = await Open();
            Assert.Contains("Export is faster.", await s.GetVersionMarkdownAsync(2));
            await Assert.ThrowsAsync<ApiException>(() => s.GetVersionMarkdownAsync(3));
        }

        [Fact]
        public async Task JsonAnswerToDownloadIsErrorAndLeavesNoFile()
        {
            Session s = await Open();
            string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
            // Id 99 gets a JSON answer instead of file content; the call must throw and leave no
            // file behind.
            await Assert.ThrowsAsync<InvalidOperationException>(() => s.DownloadVersionFileAsync(99, target));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public async Task CallBeforeOpenThrows()
        {
            var s = new Session(new SessionOptions { BaseUrl = _server.BaseUrl, AppId = "7", Version = "2.0" });
            // Without OpenAsync the session has no token, so any API call throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => s.GetVersionsAsync());
        }

        [Theory]
        [InlineData(200, "{\"error\":\"denied\"}", 1)]
        [InlineData(503, "busy", 3)]
        [InlineData(429, "slow down", 3)]
        [InlineData(404, "missing", 1)]
        public async Task RetriesOnlyTransientStatuses(int status, string body, int expectedRequests)
        {
            int requests = 0;
            var listener = new HttpListener();
            string url = $"http://127.0.0.1:{FreePort()}/";
            listener.Prefixes.Add(url);
            listener.Start();
            // The loop answers each request with the fixed status and body, and it ends when
            // GetContextAsync throws after the listener is closed.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
                    // The count is changed on the background task and read by the test, hence
                    // Interlocked.
                    Interlocked.Increment(ref requests);
                    ctx.Response.StatusCode = status;
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                // A 1 ms backoff base keeps retries fast. A 503 or 429 is tried three times and
                // ends in HttpRequestException. A 200 with an error body, or a 404, gets one try
                // and ApiException.
                var s = new Session(new SessionOptions { BaseUrl = url, AppId = "7", Version = "2.0", MaxRetries = 3, BackoffBaseMs = 1 });
                Exception ex = await Assert.ThrowsAnyAsync<Exception>(() => s.OpenAsync("jdoe"));
                Assert.IsType(status == 200 || status == 404 ? typeof(ApiException) : typeof(HttpRequestException), ex);
                Assert.Equal(expectedRequests, requests);
            }
            finally
            {
                listener.Close();
            }
        }

        [Theory]
        [InlineData("{\"a\":{\"Items\":[]},\"A\":{\"Items\":[{\"Id\":5}]}}", 1)]
        [InlineData("[]", 0)]
        [InlineData("null", 0)]
        public void VersionGroupsAcceptObjectEmptyArrayOrNull(string groups, int count)
        {
            // VersionGroups must accept an object, an empty array or null, and null becomes an
            // empty collection. Keys that differ only in case ("a" and "A") count as one entry.
            // Updated is read after VersionGroups, so it shows parsing continued.
            var r = JsonConvert.DeserializeObject<GetVersionsResponse>("{\"ApplicationId\":1,\"VersionGroups\":" + groups + ",\"Updated\":\"x\"}");
            Assert.Equal(count, r.VersionGroups.Count);
            Assert.Equal("x", r.Updated);
        }

        /// <summary>
        /// Calls the callback straight away on the reporting thread, so reports stay in order and
        /// none arrive late.
        /// </summary>
        private sealed class SyncProgress : IProgress<DownloadProgressInfo>
        {
            private readonly Action<DownloadProgressInfo> _report;
            public SyncProgress(Action<DownloadProgressInfo> report) => _report = report;
            public void Report(DownloadProgressInfo value) => _report(value);
        }
    }
}
