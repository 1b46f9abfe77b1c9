using System;
using System.IO;
using System.Net.Http;

namespace GalsavanData.Update
{
    /// <summary>Download progress: the bytes of the last block and the bytes received so far.</summary>
    public delegate void TransferCallback(long bytes, long totalBytes);

    /// <summary>A GET request whose answer is written to a file, with progress.</summary>
    public sealed class HttpRequest
    {
        private readonly HttpClient _Client;

        public HttpRequest(HttpClient client, string url)
        {
            _Client = client;
            Url = url;
        }

        public string Url { get; }

        /// <summary>Downloads to the file (overwriting it). Failures raise HttpRequestException or IOException.</summary>
        public void ReadFile(string path, TransferCallback callback = null)
        {
            using var response = _Client.Send(new HttpRequestMessage(HttpMethod.Get, Url), HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using var source = response.Content.ReadAsStream();
            using var target = File.Create(path);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, read);
                total += read;
                callback?.Invoke(read, total);
            }
        }
    }

    public static class HttpClientExtensions
    {
        public static HttpRequest CreateGetRequest(this HttpClient client, string url) => new HttpRequest(client, url);
    }
}
