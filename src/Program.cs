/*
 * Takes a feed URL and an optional server name, loads the feed, and offers or forces a launcher
 * update. It then either lists the visible servers or installs the named server's client when
 * needed and starts it. The exit code is 2 with no arguments, 1 for an unknown or hidden server or
 * any exception, and 0 otherwise, including right after an update is applied. Every exception
 * reaches one handler that prints its message and appends the full exception to an error log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TibianLauncher
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: TibianLauncher <config-url> [server-name]");
                return 2;
            }

            try
            {
                Paths.Ensure();
                // ConfigUrl has to be set before LoadAsync and before any install, since both the
                // fetch and IsAllowedUrl read it.
                ConfigService.ConfigUrl = args[0];
                var cfg = await ConfigService.LoadAsync();
                var status = new ConsoleProgress<string>(Console.WriteLine);

                if (UpdateService.IsUpdateAvailable(cfg))
                {
                    Console.WriteLine("Launcher update " + cfg.LauncherVersion.Trim() + " is available.");
                    if (!string.IsNullOrWhiteSpace(cfg.LauncherUpdateNotes)) Console.WriteLine(cfg.LauncherUpdateNotes);
                    // A required update skips the prompt. Otherwise only the answer y or Y applies
                    // it, with surrounding spaces ignored, and a null from closed input counts as
                    // no.
                    var apply = cfg.LauncherUpdateRequired;
                    if (!apply)
                    {
                        Console.Write("Install it now? [y/N] ");
                        apply = string.Equals(Console.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase);
                    }

                    if (apply)
                    {
                        await UpdateService.ApplyUpdateAsync(cfg, status);
                        // The update script replaces this exe once it has exited.
                        return 0;
                    }
                }

                // Null entries and hidden servers are dropped, so a hidden server can be neither
                // listed nor started by name. A missing server list behaves as empty.
                var visible = (cfg.Servers ?? new List<ServerEntry>()).Where(s => s != null && s.Visible).ToList();
                if (args.Length < 2)
                {
                    if (visible.Count == 0) Console.WriteLine("No server is available.");
                    foreach (var s in visible) Console.WriteLine(s.Name + " (client " + s.ClientVersion + ")");
                    return 0;
                }

                // Names match case-insensitively, so TIBIAN picks Tibian. With duplicate names the
                // first visible entry wins.
                var server = visible.FirstOrDefault(s => string.Equals(s.Name, args[1], StringComparison.OrdinalIgnoreCase));
                if (server == null)
                {
                    Console.Error.WriteLine(visible.Count == 0
                        ? "No server is available."
                        : "Unknown server \"" + args[1] + "\". Available servers: " + string.Join(", ", visible.Select(s => s.Name)));
                    return 1;
                }

                if (!ClientService.IsInstalled(server))
                {
                    // The carriage return redraws the percentage on one line. A newline is added
                    // only at 100 so the next status line starts cleanly.
                    var percent = new ConsoleProgress<int>(p => Console.Write("\r" + p + "%" + (p == 100 ? Environment.NewLine : "")));
                    await ClientService.InstallAsync(server, status, percent);
                }

                Console.WriteLine("Starting " + server.Name + "...");
                ClientService.Launch(server);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                try
                {
                    // The log gets the full exception text with stack trace, stamped in round-trip
                    // format. A failure to write the log is ignored so the exit code stays 1.
                    File.AppendAllText(Paths.ErrorLogFile, DateTime.Now.ToString("o") + " " + ex + Environment.NewLine);
                }
                catch { }
                return 1;
            }
        }

        /// <summary>
        /// Reports on the caller's thread, so lines print in order (Progress posts to the thread pool).
        /// </summary>
        private sealed class ConsoleProgress<T> : IProgress<T>
        {
            /// <summary>
            /// The action runs directly inside Report, on whichever thread reports, before Report
            /// returns.
            /// </summary>
            private readonly Action<T> report;

            public ConsoleProgress(Action<T> report)
            {
                this.report = report;
            }

            public void Report(T value) => report(value);
        }
    }
}
