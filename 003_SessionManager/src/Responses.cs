/*
 * Data shapes exchanged with the session API: Newtonsoft fills the token, token-info and version
 * types from response JSON by the exact property names in the attributes, and DownloadProgressInfo
 * carries progress reports out of Session downloads. Date fields stay raw strings and are not
 * parsed.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SessionManager
{
    public class DownloadProgressInfo
    {
        public long BytesReceived { get; set; }
        public long? TotalBytes { get; set; }     // ha a szerver ad Content-Length-et

        /// <summary>
        /// Zero when the total is unknown or zero; 512 of 2048 bytes gives 25.0.
        /// </summary>
        public double Percent =>
            (TotalBytes is long t && t > 0) ? (BytesReceived * 100.0 / t) : 0;

        /// <summary>
        /// Null on reports sent less than half a second after the previous rate measurement.
        /// </summary>
        public double? RateBytesPerSec { get; set; }    // kb. B/s, nem minden ponton frissül pontosan
    }

    /// <summary>
    /// Holds just the two fields OpenAsync reads from the GetToken reply.
    /// </summary>
    internal class ApiTokenResponse
    {
        [JsonProperty("Token")] public string Token { get; set; }
        [JsonProperty("SessonId")] public string SessonId { get; set; }
    }

    public class ApiTokenInfo
    {
        [JsonProperty("Token")] public string Token { get; set; }
        [JsonProperty("SessonId")] public string SessonId { get; set; }
        [JsonProperty("ApplicationId")] public string ApplicationId { get; set; }
        [JsonProperty("User")] public string User { get; set; }
        [JsonProperty("DisplayName")] public string DisplayName { get; set; }
        [JsonProperty("Domain")] public string Domain { get; set; }
        [JsonProperty("Host")] public string Host { get; set; }
        [JsonProperty("Created")] public string Created { get; set; }
        [JsonProperty("Updated")] public string Updated { get; set; }
    }

    public class GetVersionsResponse
    {
        [JsonProperty("ApplicationId")] public int ApplicationId { get; set; }
        /// <summary>
        /// Nullable, so a missing or null LatestId stays null instead of 0.
        /// </summary>
        [JsonProperty("LatestId")] public int? LatestId { get; set; }
        [JsonProperty("Updated")] public string Updated { get; set; }
        [JsonProperty("Versions")] public List<VersionInfo> Versions { get; set; }
        /// <summary>
        /// The custom converter lets this map accept an array or null as well as an object, giving
        /// an empty map for both.
        /// </summary>
        [JsonProperty("VersionGroups")]
        [JsonConverter(typeof(DictOrEmptyArrayConverter<VersionGroup>))]
        public Dictionary<string, VersionGroup> VersionGroups { get; set; }
    }

    public class VersionGroup
    {
        [JsonProperty("Items")] public List<VersionInfo> Items { get; set; }
    }

    public class VersionInfo
    {
        [JsonProperty("Id")] public int Id { get; set; }
        [JsonProperty("Version")] public string Version { get; set; }
        [JsonProperty("ReleasedDate")] public string ReleasedDate { get; set; }
        [JsonProperty("Name")] public string Name { get; set; }
        [JsonProperty("HasMd")] public int HasMd { get; set; }
        [JsonProperty("IsPreview")] public int IsPreview { get; set; }
    }
}
