/*
 * Downloads over HTTP with one HttpClient, created lazily on first use and shared by every call.
 * The synchronous methods block on their asynchronous counterparts. Every await inside uses
 * ConfigureAwait(false), so the continuation does not need the blocked caller's synchronization
 * context.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

#pragma warning disable 1591

namespace GARMEREL.Update
{
    internal static class RMSUpdateHttpClientHelper
    {
        private static Lazy<HttpClient> _httpClient = new Lazy<HttpClient>(CreateHttpClient);

        private static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler();
            return new HttpClient(handler);
        }

        public static void Download(string url, string fileName)
        {
            DownloadAsync(url, fileName).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static async Task DownloadAsync(string url, string fileName)
        {
            var response = await _httpClient.Value.GetAsync(new Uri(url)).ConfigureAwait(false);
            // A non-success status throws a plain Exception that carries only the reason phrase,
            // not the status code.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(response.ReasonPhrase);
            }

            using (var resultStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                {
                    // The response body is copied into the file, which FileMode.Create truncates
                    // first if it already exists.
                    await resultStream.CopyToAsync(stream).ConfigureAwait(false);
                    await stream.FlushAsync().ConfigureAwait(false);
                }
            }
        }

        public static string DownloadString(string url)
        {
            return DownloadStringAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// GetByteArrayAsync returns the whole body as one array and throws HttpRequestException on
        /// a non-success status.
        /// </summary>
        public static byte[] DownloadFile(string url)
        {
            //below really isn't async... just sync in disguise
            return _httpClient.Value.GetByteArrayAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public static async Task<string> DownloadStringAsync(string url)
        {
            Trace.TraceInformation(url);
            var response = await _httpClient.Value.GetAsync(new Uri(url)).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(response.ReasonPhrase);
            }

            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }
    }
}
