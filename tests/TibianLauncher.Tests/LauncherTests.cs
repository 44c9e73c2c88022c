using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace TibianLauncher.Tests
{
    /// <summary>
    /// One class, so tests that share ConfigService and the environment run one at a time. Each test
    /// keeps launcher state in its own temporary XDG_DATA_HOME and serves its feed on 127.0.0.1.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own root folder and
        /// served table.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("tibian-tests").FullName;
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> served = new Dictionary<string, byte[]>();
        private readonly string feed;

        public LauncherTests()
        {
            // Set before Paths.Ensure so that every launcher path resolves inside root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            Paths.Ensure();
            // Port 0 makes the system choose a free port. The probe is stopped so HttpListener can
            // bind that same port right after.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            feed = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(feed);
            listener.Start();
            // The serving loop runs unawaited for the whole test and ends when Dispose closes the
            // listener.
            _ = ServeAsync();
            ConfigService.ConfigUrl = feed + "config.json";
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(root, true);
        }

        [Theory]
        [InlineData("1.0.1", "http://127.0.0.1/u.exe", true)]
        [InlineData(" 1.0.0 ", "http://127.0.0.1/u.exe", false)]
        [InlineData("1.0.0.0", "http://127.0.0.1/u.exe", false)]
        [InlineData("1.0.x", "http://127.0.0.1/u.exe", false)]
        [InlineData("2.0", " ", false)]
        public void IsUpdateAvailableOnlyForANewerParsableVersionWithUrl(string version, string url, bool expected)
        {
            var cfg = new LauncherConfig { LauncherVersion = version, LauncherUpdateUrl = url };
            Assert.Equal(expected, UpdateService.IsUpdateAvailable(cfg));
        }

        [Fact]
        public async Task ApplyUpdateDownloadsVerifiesAndStartsTheUpdateScript()
        {
            var exe = Encoding.UTF8.GetBytes("new launcher");
            served["update.exe"] = exe;
            var lines = new Lines();
            // Hex case and surrounding spaces of the feed's checksum do not matter.
            await UpdateService.ApplyUpdateAsync(Update(" " + Sha(exe).ToUpperInvariant() + " "), lines);

            // The downloaded update must match the served bytes, and the generated
            // apply-update.cmd must contain a copy of that file.
            var newExe = Path.Combine(Paths.DataRoot, "update", "TibianLauncher-new.exe");
            Assert.Equal(exe, File.ReadAllBytes(newExe));
            Assert.Contains("copy /y \"" + newExe + "\"", File.ReadAllText(Path.Combine(Paths.DataRoot, "update", "apply-update.cmd")));
            // The lines arrive in this exact order because Lines records each report
            // synchronously.
            Assert.Equal(new[] { "Downloading launcher update...", "Verifying update...", "Installing update..." }, lines);
        }

        [Fact]
        public async Task ApplyUpdateRefusesForeignUrlAndMissingOrWrongChecksum()
        {
            served["update.exe"] = new byte[] { 1, 2, 3 };
            // 00 is far shorter than any SHA-256 hex string, so it can never match.
            var foreign = Update("00");
            foreign.LauncherUpdateUrl = "http://example.invalid/update.exe";
            await Refused("not allowed", () => UpdateService.ApplyUpdateAsync(foreign, null));
            await Refused("missing", () => UpdateService.ApplyUpdateAsync(Update(" "), null));
            await Refused("does not match", () => UpdateService.ApplyUpdateAsync(Update("00"), null));
            // After all three refusals, no new launcher file exists.
            Assert.False(File.Exists(Path.Combine(Paths.DataRoot, "update", "TibianLauncher-new.exe")));
        }

        [Theory]
        [InlineData(null)]
        [InlineData(" ")]
        [InlineData("/client.zip")]
        [InlineData("file:///etc/passwd")]
        [InlineData("ftp://127.0.0.1/client.zip")]
        [InlineData("http://127.0.0.2/client.zip")]
        public void IsAllowedUrlRefusesAllButHttpOnTheFeedHost(string url)
        {
            Assert.False(ConfigService.IsAllowedUrl(url));
        }

        [Fact]
        public async Task LoadAsyncFallsBackToTheCacheAndFailsWithoutOne()
        {
            // The first load succeeds and writes the cache. Removing the served feed makes the
            // next fetch a 404, which falls back to that cache.
            served["config.json"] = Encoding.UTF8.GetBytes("{\"launcherVersion\":\"1.0.1\"}");
            Assert.Equal("1.0.1", (await ConfigService.LoadAsync()).LauncherVersion);
            served.Remove("config.json");
            Assert.Equal("1.0.1", (await ConfigService.LoadAsync()).LauncherVersion);

            File.Delete(Paths.ConfigCacheFile);
            // With neither a served feed nor a cache, the HttpRequestException from the 404
            // propagates unwrapped.
            await Assert.ThrowsAsync<HttpRequestException>(() => ConfigService.LoadAsync());
        }

        /// <summary>
        /// big.zip is refused by its Content-Length before streaming. big.chunked has no length, so
        /// the 100,000-byte cap is crossed while streaming the 200,000 bytes, and the partial file
        /// must be gone.
        /// </summary>
        [Theory]
        [InlineData("big.zip")]
        [InlineData("big.chunked")]
        public async Task DownloadOverTheCapThrowsAndLeavesNoFile(string name)
        {
            served[name] = new byte[200_000];
            var dest = Path.Combine(root, name);
            await Refused("too large", () => Downloader.DownloadFileAsync(feed + name, dest, 100_000, null, CancellationToken.None));
            Assert.False(File.Exists(dest));
        }

        [Fact]
        public void ExtractToDirectoryWritesEntriesAndRefusesEscapesAndOversize()
        {
            var zip = Path.Combine(root, "package.zip");
            var dest = Path.Combine(root, "out");
            // 3 + 2 bytes equal the cap of 5 and are accepted. The data/ directory entry adds no
            // bytes.
            File.WriteAllBytes(zip, Zip(("data/", ""), ("data/a.txt", "abc"), ("b.txt", "de")));
            ZipExtractor.ExtractToDirectory(zip, dest, 5);
            Assert.Equal("abc", File.ReadAllText(Path.Combine(dest, "data", "a.txt")));

            // A sibling folder that shares the destination's name as a prefix is outside it too.
            File.WriteAllBytes(zip, Zip(("../out2/evil.txt", "x")));
            Assert.Throws<InvalidOperationException>(() => ZipExtractor.ExtractToDirectory(zip, dest, 0));
            // The refusal happens before anything is written outside the destination.
            Assert.False(File.Exists(Path.Combine(root, "out2", "evil.txt")));

            // 3 + 3 = 6 bytes exceed the cap of 5.
            File.WriteAllBytes(zip, Zip(("a.txt", "abc"), ("b.txt", "def")));
            Assert.Throws<InvalidOperationException>(() => ZipExtractor.ExtractToDirectory(zip, dest, 5));
        }

        [Fact]
        public void CopyMergeOverwritesAndSkipsListedNamesInEverySubfolder()
        {
            Write("src/a.txt", "new");
            Write("src/sub/b.txt", "b");
            Write("src/sub/keep.ini", "new");
            Write("dest/a.txt", "old");
            Write("dest/sub/keep.ini", "mine");
            // KEEP.ini matches keep.ini in a subfolder, so listed names compare case-insensitively
            // at any depth. Unlisted files are overwritten or added.
            ZipExtractor.CopyMerge(Path.Combine(root, "src"), Path.Combine(root, "dest"), new[] { "KEEP.ini" });

            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "dest", "a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(root, "dest", "sub", "b.txt")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(root, "dest", "sub", "keep.ini")));
        }

        [Fact]
        public async Task PlayInstallsAndStartsTheClientAndReinstallKeepsPreservedFiles()
        {
            // RequireClientSha256 makes the checksum set by Publish mandatory, and PreservePaths
            // protects the settings file on reinstall.
            var server = new ServerEntry
            {
                Name = "Tibian", ClientFolder = "tibian", ClientExecutable = "start.sh", NewClientUrl = feed + "client.zip",
                RequireClientSha256 = true, PreservePaths = new List<string> { "cfg/settings.ini" }, Visible = true
            };
            // Visible is left unset, so Main must refuse this server by name with exit code 1.
            var hidden = new ServerEntry { Name = "Hidden", ClientFolder = "hidden", ClientExecutable = "start.sh", NewClientUrl = feed + "client.zip" };
            var clientDir = Paths.ClientDir("tibian");
            Publish(server, hidden, "1");
            Assert.Equal(1, await Program.Main(new[] { ConfigService.ConfigUrl, "hidden" }));
            // TIBIAN matches Tibian. Main installs the client, then starts start.sh, which writes
            // its working directory to the file started.
            Assert.Equal(0, await Program.Main(new[] { ConfigService.ConfigUrl, "TIBIAN" }));
            var started = Path.Combine(clientDir, "started");
            // The client runs as a separate process, so the test polls up to 100 × 50 ms, about
            // five seconds, for that file.
            for (var i = 0; i < 100 && !File.Exists(started); i++) await Task.Delay(50);
            // Matching clientDir shows that Launch set the working directory.
            Assert.Equal(clientDir, File.ReadAllText(started).Trim());
            Assert.True(ClientService.IsInstalled(server));

            // Installed and current: playing again downloads nothing.
            served.Remove("client.zip");
            // Any download attempt here would get a 404, and Main would return 1.
            Assert.Equal(0, await Program.Main(new[] { ConfigService.ConfigUrl, "Tibian" }));

            File.WriteAllText(Path.Combine(clientDir, "cfg", "settings.ini"), "changed");
            // Publishing version 2 changes ClientVersion, so the marker written for version 1 no
            // longer matches.
            Publish(server, hidden, "2");
            Assert.False(ClientService.IsInstalled(server));
            await ClientService.InstallAsync(server, null, null);
            // The changed settings survive because cfg/settings.ini existed before the merge,
            // while start.sh is replaced with the version 2 script.
            Assert.Equal("changed", File.ReadAllText(Path.Combine(clientDir, "cfg", "settings.ini")));
            Assert.Contains("version 2", File.ReadAllText(Path.Combine(clientDir, "start.sh")));
            Assert.True(ClientService.IsInstalled(server));
            Assert.False(Directory.Exists(Paths.StagingDir));
        }

        [Fact]
        public async Task InstallRefusesForeignUrlAndMissingOrWrongChecksumLeavingTheClient()
        {
            // The foreign host is refused before the checksum rule comes into play.
            var server = new ServerEntry { ClientFolder = "c", ClientExecutable = "start.sh", NewClientUrl = "http://example.invalid/c.zip" };
            await Refused("not allowed", () => ClientService.InstallAsync(server, null, null));
            server.NewClientUrl = feed + "client.zip";
            server.RequireClientSha256 = true;
            await Refused("missing", () => ClientService.InstallAsync(server, null, null));

            // When the checksum fails, the existing client file must stay untouched and the
            // rejected package must be deleted from the downloads folder.
            Write(Path.Combine(Paths.ClientDir("c"), "start.sh"), "old");
            served["client.zip"] = Zip(("start.sh", "new"));
            server.ExpectedClientSha256 = "00";
            await Refused("does not match", () => ClientService.InstallAsync(server, null, null));
            Assert.Equal("old", File.ReadAllText(Path.Combine(Paths.ClientDir("c"), "start.sh")));
            Assert.Empty(Directory.GetFiles(Paths.DownloadsDir));
        }

        /// <summary>
        /// Builds a feed with only the update URL and the given checksum set.
        /// </summary>
        private LauncherConfig Update(string sha256) =>
            new LauncherConfig { LauncherUpdateUrl = feed + "update.exe", LauncherUpdateSha256 = sha256 };

        /// <summary>Serves a client package of the given version and a feed listing both servers.</summary>
        private void Publish(ServerEntry server, ServerEntry hidden, string version)
        {
            // The script records its working directory in started, which the play test polls for.
            var package = Zip(("start.sh", "#!/bin/sh\n# version " + version + "\npwd > started\n"), ("cfg/settings.ini", "default"));
            served["client.zip"] = package;
            server.ClientVersion = version;
            // The checksum is taken over the exact bytes served, so verification passes for this
            // package.
            server.ExpectedClientSha256 = Sha(package);
            var cfg = new LauncherConfig { Servers = new List<ServerEntry> { server, hidden } };
            served["config.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(cfg));
        }

        private void Write(string relative, string text)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Lowercase hex, the same form Downloader.ComputeSha256 returns.
        /// </summary>
        private static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

        /// <summary>
        /// Requires an InvalidOperationException whose message contains the given text, so each
        /// refusal is told apart by its message.
        /// </summary>
        private static async Task Refused(string message, Func<Task> act) =>
            Assert.Contains(message, (await Assert.ThrowsAsync<InvalidOperationException>(act)).Message);

        /// <summary>Entries are written executable, as a packaged client is.</summary>
        private static byte[] Zip(params (string Name, string Text)[] entries)
        {
            var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing
            // writes the central directory, so ToArray must come after it.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in entries)
                {
                    var entry = archive.CreateEntry(name);
                    // Octal 755 shifted into the high 16 bits, where zip external attributes carry
                    // Unix permission bits.
                    entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
                    using (var writer = new StreamWriter(entry.Open())) writer.Write(text);
                }
            }

            return stream.ToArray();
        }

        /// <summary>Serves the files in served; a name ending in ".chunked" goes without a Content-Length.</summary>
        private async Task ServeAsync()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch
                {
                    // Closing the listener makes GetContextAsync throw, which ends the loop.
                    return;
                }

                var name = ctx.Request.Url.AbsolutePath.TrimStart('/');
                if (served.TryGetValue(name, out var body))
                {
                    // Chunked responses carry no Content-Length, which exercises the size limit
                    // applied while streaming.
                    ctx.Response.SendChunked = name.EndsWith(".chunked");
                    if (!ctx.Response.SendChunked) ctx.Response.ContentLength64 = body.Length;
                    await ctx.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    // Names missing from served get a 404, which is how removing an entry makes a
                    // fetch fail.
                    ctx.Response.StatusCode = 404;
                }

                // Close ends each response so the client receives a complete body.
                ctx.Response.Close();
            }
        }

        /// <summary>Collects status lines on the reporting thread, in order.</summary>
        private sealed class Lines : List<string>, IProgress<string>
        {
            /// <summary>
            /// Add runs synchronously inside Report, so the list keeps the order of the calls.
            /// </summary>
            public void Report(string value) => Add(value);
        }
    }
}
