/*
 * Installs, checks and starts the client for one server. IsInstalled counts a client as current
 * only when its executable exists and a marker file in the client folder holds exactly the
 * server's ClientVersion. InstallAsync checks the package URL and checksum rule, downloads the
 * package into the downloads folder, and verifies its SHA-256 when one is given. It then extracts
 * into a staging folder, merges into the client folder while keeping preserved files, and writes
 * the marker. Launch runs the executable with the client folder as its working directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TibianLauncher
{
    public static class ClientService
    {
        /// <summary>
        /// Holds the client version of the last install, inside the client folder.
        /// </summary>
        private const string VersionFileName = ".client-version";

        public static bool IsInstalled(ServerEntry server)
        {
            var clientDir = Paths.ClientDir(server.ClientFolder);
            var versionFile = Path.Combine(clientDir, VersionFileName);
            // The comparison is exact and case-sensitive, so any change of ClientVersion in the
            // feed makes the client count as not installed, and Main then reinstalls it.
            return File.Exists(Path.Combine(clientDir, server.ClientExecutable))
                && File.Exists(versionFile)
                && File.ReadAllText(versionFile) == server.ClientVersion;
        }

        /// <summary>
        /// The package URL must pass the allow list, and a required checksum must be present,
        /// before anything is downloaded.
        /// </summary>
        public static async Task InstallAsync(ServerEntry server, IProgress<string> status, IProgress<int> progress)
        {
            if (!ConfigService.IsAllowedUrl(server.NewClientUrl))
                throw new InvalidOperationException("Client URL is not allowed.");
            // When no checksum is required and none is given, the verification step below is
            // skipped.
            if (server.RequireClientSha256 && string.IsNullOrWhiteSpace(server.ExpectedClientSha256))
                throw new InvalidOperationException("Client checksum is missing. Please try again later.");

            status?.Report("Downloading client...");
            var clientDir = Paths.ClientDir(server.ClientFolder);
            Directory.CreateDirectory(Paths.DownloadsDir);
            // The package is named after the last segment of the client folder path, for example a
            // folder tibian gives tibian.zip in the downloads folder.
            var package = Path.Combine(Paths.DownloadsDir, Path.GetFileName(clientDir) + ".zip");
            await Downloader.DownloadFileAsync(server.NewClientUrl, package, server.MaxClientZipBytes, progress, CancellationToken.None)
                .ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(server.ExpectedClientSha256))
            {
                status?.Report("Verifying client...");
                // Compared as the launcher update is: trimmed, hex case ignored.
                if (!string.Equals(Downloader.ComputeSha256(package), server.ExpectedClientSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // The mismatching package is removed so no unverified download stays behind. A
                    // failed delete is ignored so that the checksum error is the one that
                    // surfaces.
                    try
                    {
                        File.Delete(package);
                    }
                    catch { }
                    throw new InvalidOperationException("Client checksum does not match. Please try again later.");
                }
            }

            status?.Report("Installing client...");
            // Leftovers from an earlier install are cleared so that only this package's files are
            // merged.
            if (Directory.Exists(Paths.StagingDir)) Directory.Delete(Paths.StagingDir, true);
            ZipExtractor.ExtractToDirectory(package, Paths.StagingDir, server.MaxExtractedBytes);
            // Preserved files that already exist are skipped by name, so the user's copies survive.
            var keep = (server.PreservePaths ?? new List<string>())
                .Where(p => File.Exists(Path.Combine(clientDir, p)))
                .Select(Path.GetFileName)
                .ToArray();
            // keep holds bare file names, and only those of preserved paths that already exist, so
            // a first install still writes defaults. As the merge test shows, names are matched in
            // every subfolder and regardless of case.
            ZipExtractor.CopyMerge(Paths.StagingDir, clientDir, keep);
            // The marker is written only after the merge succeeds, so an install that fails
            // earlier leaves IsInstalled false and the next run retries.
            File.WriteAllText(Path.Combine(clientDir, VersionFileName), server.ClientVersion);
            Directory.Delete(Paths.StagingDir, true);
            File.Delete(package);
        }

        public static void Launch(ServerEntry server)
        {
            var clientDir = Paths.ClientDir(server.ClientFolder);
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.Combine(clientDir, server.ClientExecutable),
                UseShellExecute = false,
                WorkingDirectory = clientDir
            });
        }
    }
}
