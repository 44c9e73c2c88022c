/*
 * Defines the JSON shapes the launcher reads: the remote launcher config with its server list,
 * news, online-player counts and the boosted creature and boss. It also fixes the local folder
 * layout. Each data class maps camelCase JSON keys to properties through JsonProperty, so
 * Newtonsoft.Json fills them and leaves any missing key at its default: null for strings and
 * lists, 0 for numbers, false for flags. Paths derives every local file and folder from one
 * per-user root under the local application data folder, recomputing each path on every access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace TibianLauncher
{
    /// <summary>
    /// Remote settings deserialized from the config feed. UpdateService reads LauncherVersion,
    /// LauncherUpdateUrl and LauncherUpdateSha256 from it, and offers no update when the version is
    /// blank or unparsable or the update URL is blank.
    /// </summary>
    public class LauncherConfig
    {
        [JsonProperty("launcherVersion")] public string LauncherVersion { get; set; }

        [JsonProperty("backgroundImageUrl")] public string BackgroundImageUrl { get; set; }
        [JsonProperty("logoImageUrl")] public string LogoImageUrl { get; set; }
        [JsonProperty("genesisTitle")] public string GenesisTitle { get; set; }
        [JsonProperty("genesisText")] public string GenesisText { get; set; }

        [JsonProperty("discordUrl")] public string DiscordUrl { get; set; }
        [JsonProperty("websiteUrl")] public string WebsiteUrl { get; set; }
        [JsonProperty("changelogUrl")] public string ChangelogUrl { get; set; }
        [JsonProperty("playersOnlineUrl")] public string PlayersOnlineUrl { get; set; }
        [JsonProperty("launcherUpdateUrl")] public string LauncherUpdateUrl { get; set; }
        /// <summary>
        /// SHA-256 of the update file. UpdateService trims it, compares it without regard to case
        /// and refuses to install when it is blank.
        /// </summary>
        [JsonProperty("launcherUpdateSha256")] public string LauncherUpdateSha256 { get; set; }
        [JsonProperty("launcherUpdateRequired")] public bool LauncherUpdateRequired { get; set; }
        [JsonProperty("launcherUpdateNotes")] public string LauncherUpdateNotes { get; set; }
        [JsonProperty("boostedUrl")] public string BoostedUrl { get; set; }
        [JsonProperty("shopUrl")] public string ShopUrl { get; set; }

        [JsonProperty("serverSaveHour")] public int ServerSaveHour { get; set; }
        [JsonProperty("serverSaveMinute")] public int ServerSaveMinute { get; set; }
        [JsonProperty("serverSaveTimezone")] public string ServerSaveTimezone { get; set; }
        [JsonProperty("servers")] public List<ServerEntry> Servers { get; set; }
    }

    public class ServerEntry
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("clientVersion")] public string ClientVersion { get; set; }
        [JsonProperty("clientFolder")] public string ClientFolder { get; set; }
        [JsonProperty("newClientUrl")] public string NewClientUrl { get; set; }
        [JsonProperty("clientExecutable")] public string ClientExecutable { get; set; }
        [JsonProperty("expectedClientSha256")] public string ExpectedClientSha256 { get; set; }
        [JsonProperty("requireClientSha256")] public bool RequireClientSha256 { get; set; }
        [JsonProperty("maxClientZipBytes")] public long MaxClientZipBytes { get; set; }
        /// <summary>
        /// A missing key leaves this at 0, and ZipExtractor.ExtractToDirectory treats a limit of 0
        /// or less as no limit.
        /// </summary>
        [JsonProperty("maxExtractedBytes")] public long MaxExtractedBytes { get; set; }
        [JsonProperty("preservePaths")] public List<string> PreservePaths { get; set; }
        [JsonProperty("visible")] public bool Visible { get; set; }
    }

    public class NewsEntry
    {
        [JsonProperty("id")] public int Id { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("body")] public string Body { get; set; }
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("createdAt")] public string CreatedAt { get; set; }
        [JsonProperty("displayDate")] public string DisplayDate { get; set; }
    }

    public class NewsResponse
    {
        [JsonProperty("entries")] public List<NewsEntry> Entries { get; set; }
    }

    public class PlayersOnlineResponse
    {
        [JsonProperty("playersOnline")] public int PlayersOnline { get; set; }
        [JsonProperty("total")] public int Total { get; set; }
        [JsonProperty("states")] public Dictionary<string, string> States { get; set; }
        [JsonProperty("updatedAt")] public string UpdatedAt { get; set; }
    }

    /// <summary>
    /// Used for both the creature and the boss in BoostedResponse; either may be null when its key
    /// is missing.
    /// </summary>
    public class BoostedInfo
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("raceId")] public int RaceId { get; set; }
        [JsonProperty("lookType")] public int LookType { get; set; }
        [JsonProperty("lookHead")] public int LookHead { get; set; }
        [JsonProperty("lookBody")] public int LookBody { get; set; }
        [JsonProperty("lookLegs")] public int LookLegs { get; set; }
        [JsonProperty("lookFeet")] public int LookFeet { get; set; }
        [JsonProperty("lookAddons")] public int LookAddons { get; set; }
        [JsonProperty("lookMount")] public int LookMount { get; set; }
        [JsonProperty("image")] public string Image { get; set; }
    }

    public class BoostedResponse
    {
        [JsonProperty("creature")] public BoostedInfo Creature { get; set; }
        [JsonProperty("boss")] public BoostedInfo Boss { get; set; }
        [JsonProperty("updatedAt")] public string UpdatedAt { get; set; }
    }

    public static class Paths
    {
        /// <summary>
        /// Per-user root for all launcher data, for example %LOCALAPPDATA%\TibianLauncher on
        /// Windows.
        /// </summary>
        public static string DataRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TibianLauncher");

        public static string ConfigCacheFile => Path.Combine(DataRoot, "launcher_config_cache.json");
        public static string ErrorLogFile => Path.Combine(DataRoot, "launcher-errors.log");
        public static string DownloadsDir => Path.Combine(DataRoot, "downloads");
        public static string StagingDir => Path.Combine(DataRoot, ".update-staging");
        public static string BackupDir => Path.Combine(DataRoot, ".update-backup");

        /// <summary>
        /// A null or empty folder name falls back to "client": ClientDir(null) and ClientDir("")
        /// both give DataRoot\client, while ClientDir("beta") gives DataRoot\beta.
        /// </summary>
        public static string ClientDir(string folder) => Path.Combine(DataRoot, string.IsNullOrEmpty(folder) ? "client" : folder);

        /// <summary>
        /// Creates only the root and none of the subfolders above. CreateDirectory does nothing
        /// when the folder already exists, so repeated calls are harmless.
        /// </summary>
        public static void Ensure()
        {
            Directory.CreateDirectory(DataRoot);
        }
    }
}
