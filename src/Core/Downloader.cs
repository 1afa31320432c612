/*
 * Downloads files and text over HTTP through one lazily created HttpClient with a five-minute
 * timeout and a fixed User-Agent. DownloadFile streams the body into a ".download" file next to
 * the target and only then moves it into place. An existing target is therefore replaced only
 * after the copy has finished.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ModMenuManager.Core
{
    public static class Downloader
    {
        // TLS 1.2 must be on before the first request.
        private static HttpClient _client;
        public static HttpClient Client
        {
            get
            {
                // The client is created on first access, after TLS 1.2 has been added to the
                // process-wide protocols.
                if (_client == null)
                {
                    try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                    _client = new HttpClient { Timeout = System.TimeSpan.FromMinutes(5) };
                    _client.DefaultRequestHeaders.UserAgent.ParseAdd("ModMenuManager/1.0");
                }
                return _client;
            }
        }

        /// <summary>
        /// Downloads <paramref name="url"/> to <paramref name="dest"/>. Throws
        /// <see cref="UserMessageException"/> with a short German explanation on non-success.
        /// </summary>
        public static async Task DownloadFile(string url, string dest)
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is copied to disk
            // as it streams instead of being buffered whole.
            using (HttpResponseMessage resp = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new UserMessageException("Download fehlgeschlagen (" + (int)resp.StatusCode + "): " + url);

                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                string tmp = dest + ".download";
                using (FileStream fs = File.Create(tmp))
                    await resp.Content.CopyToAsync(fs).ConfigureAwait(false);

                // File.Move does not overwrite, so the old target is deleted first.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(tmp, dest);
            }
        }

        /// <summary>
        /// A failing status here surfaces as HttpRequestException from GetStringAsync, not as
        /// UserMessageException.
        /// </summary>
        public static Task<string> GetString(string url) { return Client.GetStringAsync(url); }
    }
}
