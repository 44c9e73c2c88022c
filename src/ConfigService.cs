using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TibianLauncher
{
    public static class ConfigService
    {
        /// <summary>
        /// The address of the launcher feed; the start sets it from its first argument.
        /// </summary>
        public static string ConfigUrl { get; set; }

        /// <summary>
        /// Fetches the feed and caches it; when the fetch or the parse fails the cached feed is
        /// used, and with no cache the failure goes up.
        /// </summary>
        public static async Task<LauncherConfig> LoadAsync()
        {
            try
            {
                var json = await Downloader.Http.GetStringAsync(ConfigUrl).ConfigureAwait(false);
                var cfg = JsonConvert.DeserializeObject<LauncherConfig>(json);
                File.WriteAllText(Paths.ConfigCacheFile, json);
                return cfg;
            }
            catch when (File.Exists(Paths.ConfigCacheFile))
            {
                return JsonConvert.DeserializeObject<LauncherConfig>(File.ReadAllText(Paths.ConfigCacheFile));
            }
        }

        /// <summary>
        /// Only absolute http or https URLs on the feed's own host are allowed.
        /// </summary>
        public static bool IsAllowedUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
            return Uri.TryCreate(ConfigUrl, UriKind.Absolute, out Uri feed)
                && string.Equals(uri.Host, feed.Host, StringComparison.OrdinalIgnoreCase);
        }
    }
}
