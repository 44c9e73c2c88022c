/*
 * Checks the remote config for a newer launcher build and installs it by replacing the running
 * executable. IsUpdateAvailable compares the feed version with the assembly version from
 * CurrentVersion. ApplyUpdateAsync downloads the new exe into an update folder under the data root
 * and checks its SHA-256 against the config. It then writes and starts a batch script that
 * overwrites the current exe once it can, relaunches it, and removes the downloaded file and
 * itself. ApplyUpdateAsync returns as soon as the script is started and does not end the current
 * process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace TibianLauncher
{
    public static class UpdateService
    {
        public static Version CurrentVersion
        {
            get
            {
                try
                {
                    return Assembly.GetExecutingAssembly().GetName().Version;
                }
                catch
                {
                    // With this fallback any parsable feed version looks newer; for example, a
                    // feed of 1.0 is greater than 0.0.0.
                    return new Version(0, 0, 0);
                }
            }
        }

        public static bool IsUpdateAvailable(LauncherConfig cfg)
        {
            if (cfg == null || string.IsNullOrWhiteSpace(cfg.LauncherVersion)) return false;
            if (string.IsNullOrWhiteSpace(cfg.LauncherUpdateUrl)) return false;
            if (!Version.TryParse(cfg.LauncherVersion.Trim(), out Version latest)) return false;
            var cur = CurrentVersion;
            // When the feed gives no revision it is dropped here too, so a feed version like
            // "1.2.3" compares equal to an assembly version of 1.2.3.0.
            var curNorm = latest.Revision < 0 ? new Version(cur.Major, cur.Minor, cur.Build) : cur;
            return latest > curNorm;
        }

        public static async Task ApplyUpdateAsync(LauncherConfig cfg, IProgress<string> status)
        {
            if (!ConfigService.IsAllowedUrl(cfg.LauncherUpdateUrl))
                throw new InvalidOperationException("Update URL is not allowed.");
            if (string.IsNullOrWhiteSpace(cfg.LauncherUpdateSha256))
                throw new InvalidOperationException("Launcher update checksum is missing. Please try again later.");

            status?.Report("Downloading launcher update...");
            var updateDir = Path.Combine(Paths.DataRoot, "update");
            Directory.CreateDirectory(updateDir);
            var newExe = Path.Combine(updateDir, "TibianLauncher-new.exe");
            try
            {
                // Clears a file left from an earlier attempt; a failed delete is ignored.
                if (File.Exists(newExe)) File.Delete(newExe);
            }
            catch { }
            await Downloader.DownloadFileAsync(cfg.LauncherUpdateUrl, newExe, 50L * 1024 * 1024, null, CancellationToken.None)
                .ConfigureAwait(false);

            {
                status?.Report("Verifying update...");
                var hash = Downloader.ComputeSha256(newExe);
                if (!string.Equals(hash, cfg.LauncherUpdateSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The rejected file is removed before throwing, so no unverified exe stays
                        // in the update folder.
                        File.Delete(newExe);
                    }
                    catch { }
                    throw new InvalidOperationException("Launcher update checksum does not match. Please try again later.");
                }
            }

            status?.Report("Installing update...");
            var currentExe = Process.GetCurrentProcess().MainModule.FileName;
            var scriptPath = Path.Combine(updateDir, "apply-update.cmd");
            // "ping -n 3" pauses about two seconds. The copy then loops, pausing about a second
            // after each failure, until it succeeds against the running launcher's file. %~f0
            // expands to the script's own full path, so the script deletes itself last.
            var script =
                "@echo off\r\n" +
                "ping 127.0.0.1 -n 3 > nul\r\n" +
                ":retry\r\n" +
                "copy /y \"" + newExe + "\" \"" + currentExe + "\" > nul 2>&1\r\n" +
                "if errorlevel 1 ( ping 127.0.0.1 -n 2 > nul & goto retry )\r\n" +
                "start \"\" \"" + currentExe + "\"\r\n" +
                "del \"" + newExe + "\" > nul 2>&1\r\n" +
                "del \"%~f0\" > nul 2>&1\r\n";
            File.WriteAllText(scriptPath, script);
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + scriptPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = updateDir
            };
            Process.Start(psi);
        }
    }
}
