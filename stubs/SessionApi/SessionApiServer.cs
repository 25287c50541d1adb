// Stand-in for the session API (session_api.php), which cannot be had here: a small HTTP server on 127.0.0.1
// written from SessionManager's calls and Responses.cs. It issues tokens, remembers sessions in memory and serves
// versions, files and release notes from a data folder (versions.json plus the files it names).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SessionApi
{
    public sealed class SessionApiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataDir;
        private readonly ConcurrentDictionary<string, JObject> _sessions = new ConcurrentDictionary<string, JObject>();

        public SessionApiServer(int port, string dataDir)
        {
            _dataDir = dataDir;
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
        }

        public string BaseUrl { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        public void Dispose() => _listener.Close();

        private void Handle(HttpListenerContext ctx)
        {
            var resp = ctx.Response;
            try
            {
                if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath.TrimEnd('/') != "/session_api.php")
                {
                    resp.StatusCode = 404;
                    return;
                }
                JObject req;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    req = JObject.Parse(reader.ReadToEnd());
                string rule = (string)req["Rule"];
                if (rule == "GetToken")
                {
                    Json(resp, GetToken(req));
                    return;
                }
                if (!_sessions.TryGetValue((string)req["Token"] ?? "", out JObject session))
                {
                    Json(resp, Error("Invalid token"));
                    return;
                }
                session["Updated"] = Now();
                string appId = string.IsNullOrEmpty((string)req["AppId"]) ? (string)session["ApplicationId"] : (string)req["AppId"];
                switch (rule)
                {
                    case "TestToken":
                        Json(resp, session);
                        break;
                    case "GetVersions":
                        Json(resp, GetVersions(appId, (string)req["GroupId"], (string)req["Limit"]));
                        break;
                    case "GetVersionFile":
                    case "GetVersionInfoFile":
                        JObject version = Versions(appId).FirstOrDefault(v => (string)v["Id"] == (string)req["Id"]);
                        string name = (string)version?[rule == "GetVersionFile" ? "File" : "Notes"];
                        string path = name == null ? null : Path.Combine(_dataDir, name);
                        if (path == null || !File.Exists(path))
                        {
                            Json(resp, Error("Unknown version: " + (string)req["Id"]));
                            break;
                        }
                        resp.ContentType = rule == "GetVersionFile" ? "application/octet-stream" : "text/markdown; charset=utf-8";
                        using (var file = File.OpenRead(path))
                        {
                            resp.ContentLength64 = file.Length;
                            file.CopyTo(resp.OutputStream);
                        }
                        break;
                    default:
                        Json(resp, Error("Unknown rule: " + rule));
                        break;
                }
            }
            catch (Exception ex)
            {
                resp.StatusCode = 500;
                Console.Error.WriteLine(ex);
            }
            finally
            {
                resp.Close();
            }
        }

        private JObject GetToken(JObject req)
        {
            string now = Now();
            var session = new JObject
            {
                ["Token"] = Guid.NewGuid().ToString("N"),
                ["SessonId"] = Guid.NewGuid().ToString("N").Substring(0, 16),
                ["ApplicationId"] = req["AppId"],
                ["Version"] = req["Version"],
                ["User"] = req["User"],
                ["DisplayName"] = req["DisplayName"],
                ["Domain"] = req["Domain"],
                ["Host"] = req["Host"],
                ["Created"] = now,
                ["Updated"] = now,
            };
            _sessions[(string)session["Token"]] = session;
            return new JObject { ["Token"] = session["Token"], ["SessonId"] = session["SessonId"] };
        }

        private JObject GetVersions(string appId, string groupId, string limit)
        {
            var versions = Versions(appId)
                .Where(v => string.IsNullOrEmpty(groupId) || (string)v["Group"] == groupId)
                .OrderByDescending(v => (int)v["Id"])
                .ToList();
            if (int.TryParse(limit, out int max) && max > 0)
                versions = versions.Take(max).ToList();

            var items = versions.Select(v => new JObject
            {
                ["Id"] = v["Id"],
                ["Version"] = v["Version"],
                ["ReleasedDate"] = v["ReleasedDate"],
                ["Name"] = v["Name"],
                ["HasMd"] = v["Notes"] != null && File.Exists(Path.Combine(_dataDir, (string)v["Notes"])) ? 1 : 0,
                ["IsPreview"] = v["IsPreview"] ?? 0,
            }).ToList();
            var groups = new JObject();
            for (int i = 0; i < versions.Count; i++)
            {
                string group = (string)versions[i]["Group"];
                if (string.IsNullOrEmpty(group)) continue;
                if (groups[group] == null) groups[group] = new JObject { ["Items"] = new JArray() };
                ((JArray)groups[group]["Items"]).Add(items[i]);
            }

            return new JObject
            {
                ["ApplicationId"] = int.TryParse(appId, out int id) ? id : 0,
                ["LatestId"] = items.FirstOrDefault()?["Id"],
                ["Updated"] = versions.Select(v => (string)v["ReleasedDate"]).DefaultIfEmpty().Max(),
                ["Versions"] = new JArray(items),
                ["VersionGroups"] = groups.Count > 0 ? (JToken)groups : new JArray(),
            };
        }

        private IEnumerable<JObject> Versions(string appId) =>
            JArray.Parse(File.ReadAllText(Path.Combine(_dataDir, "versions.json")))
                .Cast<JObject>().Where(v => (string)v["AppId"] == appId);

        private static JObject Error(string message) => new JObject { ["error"] = message };

        private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        private static void Json(HttpListenerResponse resp, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            resp.ContentType = "application/json";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            using (var server = new SessionApiServer(port, data))
            {
                server.Start();
                Console.WriteLine("Session API stand-in listening on " + server.BaseUrl + " (Ctrl+C stops it)");
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
