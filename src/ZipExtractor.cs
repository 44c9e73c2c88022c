/*
 * Unpacks client packages and merges folder trees. ExtractToDirectory resolves each archive entry
 * to a full path and rejects any that lands outside the destination. It creates folders for
 * directory entries and writes files with overwrite, keeping a running size total. CopyMerge
 * copies every file under a source tree into a destination, keeping relative paths and overwriting
 * existing files.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace TibianLauncher
{
    public static class ZipExtractor
    {
        /// <summary>Extracts zip to destination with path traversal protection.</summary>
        public static void ExtractToDirectory(string zipPath, string destDir, long maxExtractedBytes)
        {
            Directory.CreateDirectory(destDir);
            var destRoot = Path.GetFullPath(destDir);
            // The trailing separator makes the prefix test exact: without it, a root of
            // C:\x\client would accept C:\x\client2\a.dll.
            if (!destRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                destRoot += Path.DirectorySeparatorChar;

            long extracted = 0;
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    if (string.IsNullOrWhiteSpace(relative)) continue;
                    var target = Path.GetFullPath(Path.Combine(destRoot, relative));
                    // Path.GetFullPath has already collapsed ".." segments, so an entry like
                    // ../a.exe resolves above destRoot and fails this test.
                    if (!target.StartsWith(destRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("ZIP entry escaped the target directory: " + entry.FullName);

                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }

                    var parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    entry.ExtractToFile(target, true);
                    // Length is the entry's uncompressed size. The limit is checked after each
                    // file is written, and a limit of 0 or less disables it.
                    extracted += entry.Length;
                    if (maxExtractedBytes > 0 && extracted > maxExtractedBytes)
                        throw new InvalidOperationException("Client package is too large after extraction.");
                }
            }
        }

        /// <summary>Copy directory contents into destination, skipping the given file names.</summary>
        public static void CopyMerge(string sourceDir, string destDir, string[] skipFileNames = null)
        {
            if (!Directory.Exists(sourceDir)) return;
            Directory.CreateDirectory(destDir);
            foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                if (skipFileNames != null)
                {
                    var name = Path.GetFileName(file);
                    var skip = false;
                    foreach (var s in skipFileNames)
                    {
                        if (string.Equals(name, s, StringComparison.OrdinalIgnoreCase))
                        {
                            skip = true;
                            break;
                        }
                    }

                    if (skip) continue;
                }

                // This works because GetFiles returns paths that begin with sourceDir exactly as
                // passed. The skip list matches bare file names at any depth, and empty folders
                // are not copied.
                var rel = file.Substring(sourceDir.Length).TrimStart('\\', '/');
                var destFile = Path.Combine(destDir, rel);
                var parent = Path.GetDirectoryName(destFile);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                File.Copy(file, destFile, true);
            }
        }
    }
}
