/*
 * Console example of SessionManager.Session. The base URL comes from the first argument, or else a
 * local address on port 8085. The calls run one after another on the same session, starting with
 * OpenAsync for the current user's name.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SessionManager;

namespace SessionExample
{
    // Opens a session, tests its token, lists the versions, downloads the newest file and prints its release notes.
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            var session = new Session(new SessionOptions
            {
                BaseUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8085/",
                AppId = "7",
                Version = "1.0.0",
                Logger = new DelegatingLogger(Console.WriteLine, Console.WriteLine, (m, e) => Console.WriteLine(m + " " + e?.Message)),
            });

            await session.OpenAsync(Environment.UserName, "Example User");
            Console.WriteLine($"Session {session.SessionId}, token {session.Token}");

            ApiTokenInfo info = await session.TestTokenAsync();
            Console.WriteLine($"Token valid for {info.User} on {info.Host}, created {info.Created}");

            GetVersionsResponse versions = await session.GetVersionsAsync();
            if (versions.Versions.Count == 0)
            {
                Console.WriteLine("Application 7 has no versions.");
                return;
            }
            foreach (VersionInfo v in versions.Versions)
                Console.WriteLine($"  #{v.Id} {v.Version} {v.ReleasedDate} {v.Name}{(v.IsPreview != 0 ? " (preview)" : "")}");
            Console.WriteLine("Groups: " + string.Join(", ", versions.VersionGroups.Keys));

            // The count check above ensures First() finds an entry, but that entry is the newest
            // only if the server lists versions newest first.
            VersionInfo newest = versions.Versions.First();
            // For Id 42 the target is version-42.bin in the temp folder.
            string target = Path.Combine(Path.GetTempPath(), "version-" + newest.Id + ".bin");
            await session.DownloadVersionFileAsync(newest.Id, target, progress: new Progress<DownloadProgressInfo>(p =>
                Console.WriteLine($"  downloaded {p.BytesReceived}/{p.TotalBytes} bytes ({p.Percent:F0}%)")));
            Console.WriteLine("Saved " + target);

            // When no version has notes, FirstOrDefault gives null and nothing is printed.
            VersionInfo withNotes = versions.Versions.FirstOrDefault(v => v.HasMd != 0);
            if (withNotes != null)
                Console.WriteLine(await session.GetVersionMarkdownAsync(withNotes.Id));
        }
    }
}
