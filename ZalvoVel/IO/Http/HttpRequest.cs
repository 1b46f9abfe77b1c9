using System;
using System.IO;
using System.Net.Http;
using System.Text;

namespace ZalvoVel.IO.Http
{
    /// <summary>
    /// A prepared HTTP request whose response is read as text, bytes or into a file. An
    /// unsuccessful status raises HttpRequestException.
    /// </summary>
    public sealed class HttpRequest
    {
        private readonly HttpClient _Client;
        private readonly HttpRequestMessage _Message;

        public HttpRequest(HttpClient client, HttpRequestMessage message)
        {
            _Client = client;
            _Message = message;
        }

        public string ReadString()
        {
            return Encoding.UTF8.GetString(ReadBytes());
        }

        public byte[] ReadBytes()
        {
            using (MemoryStream memory = new MemoryStream())
            {
                Read(memory, null);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Writes the response to the file at path; callback, if given, gets the progress.
        /// </summary>
        public void ReadFile(string path, TransferCallback callback = null)
        {
            using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                Read(file, callback);
            }
        }

        private void Read(Stream target, TransferCallback callback)
        {
            using (HttpResponseMessage response = _Client.Send(_Message, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                using (Stream source = response.Content.ReadAsStream())
                {
                    byte[] buffer = new byte[81920];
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
        }
    }

    public static class HttpClientExtensions
    {
        public static HttpRequest CreateGetRequest(this HttpClient client, string url)
        {
            return new HttpRequest(client, new HttpRequestMessage(HttpMethod.Get, url));
        }
    }
}
