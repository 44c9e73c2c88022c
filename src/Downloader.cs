using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TibianLauncher
{
    public static class Downloader
    {
        /// <summary>
        /// One client serves every request, the feed's included.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Streams a GET into destPath. A maxBytes of zero or less means no limit; a response over
        /// the limit throws and leaves no file behind.
        /// </summary>
        public static async Task DownloadFileAsync(string url, string destPath, long maxBytes, IProgress<int> progress, CancellationToken ct)
        {
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var length = response.Content.Headers.ContentLength;
                if (maxBytes > 0 && length > maxBytes)
                    throw new InvalidOperationException("Download is too large.");

                try
                {
                    using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                    using (var output = File.Create(destPath))
                    {
                        var buffer = new byte[81920];
                        long total = 0;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            total += read;
                            // Without a Content-Length the limit is enforced on the bytes streamed.
                            if (maxBytes > 0 && total > maxBytes)
                                throw new InvalidOperationException("Download is too large.");
                            await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                            if (length > 0) progress?.Report((int)(total * 100 / length.Value));
                        }
                    }
                }
                catch
                {
                    try
                    {
                        File.Delete(destPath);
                    }
                    catch { }
                    throw;
                }
            }
        }

        /// <summary>Returns the file's SHA-256 as lowercase hex.</summary>
        public static string ComputeSha256(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return Convert.ToHexStringLower(SHA256.HashData(stream));
            }
        }
    }
}
