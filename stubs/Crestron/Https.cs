// Stand-in for the control system's SDK (Crestron.SimplSharp.Net.Https): an HTTP(S) client that
// makes the real request with System.Net.Http. Certificates are always verified.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;

namespace Crestron.SimplSharp.Net.Https
{
    /// <summary>
    /// Requests are put together through UrlParser and HttpsHeaders and sent by
    /// HttpsClient.Dispatch on a new HttpClient each time. Every failure to get an answer comes
    /// back as an HttpsException whose Response stays null.
    /// </summary>
    public enum RequestType
    {
        Get,
        Post
    }

    public enum ContentSource
    {
        ContentString,
        ContentBytes
    }

    public sealed class UrlParser
    {
        internal Uri Address { get; private set; }

        public void Parse(string url)
        {
            this.Address = new Uri(url, UriKind.Absolute);
        }
    }

    public sealed class HttpsHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string ContentType { get; set; }

        public void SetHeaderValue(string name, string value)
        {
            this.Values[name] = value;
        }
    }

    public sealed class HttpsClientRequest
    {
        public HttpsClientRequest()
        {
            this.Url = new UrlParser();
            this.Header = new HttpsHeaders();
        }

        public UrlParser Url { get; private set; }

        public HttpsHeaders Header { get; private set; }

        public RequestType RequestType { get; set; }

        public ContentSource ContentSource { get; set; }

        public byte[] ContentBytes { get; set; }
    }

    public sealed class HttpsClientResponse
    {
        public int Code { get; internal set; }

        public string ContentString { get; internal set; }
    }

    /// <summary>A request that got no HTTP answer; Response is then null.</summary>
    public sealed class HttpsException : Exception
    {
        public HttpsException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public HttpsClientResponse Response { get; internal set; }
    }

    public sealed class HttpsClient : IDisposable
    {
        /// <summary>
        /// Dispatch never reads this or HostVerification, so setting them false does not turn
        /// certificate checks off, as it does in the SDK client.
        /// </summary>
        public bool PeerVerification { get; set; }

        public bool HostVerification { get; set; }

        public bool KeepAlive { get; set; }

        public bool TimeoutEnabled { get; set; }

        /// <summary>Seconds.</summary>
        public int Timeout { get; set; }

        /// <summary>Sends the request and returns any HTTP answer, whatever its status.</summary>
        public HttpsClientResponse Dispatch(HttpsClientRequest request)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                using (HttpRequestMessage message = new HttpRequestMessage(request.RequestType == RequestType.Post ? HttpMethod.Post : HttpMethod.Get, request.Url.Address))
                {
                    client.Timeout = this.TimeoutEnabled ? TimeSpan.FromSeconds(this.Timeout) : System.Threading.Timeout.InfiniteTimeSpan;
                    message.Headers.ConnectionClose = !this.KeepAlive;
                    foreach (KeyValuePair<string, string> header in request.Header.Values)
                    {
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    if (request.ContentSource == ContentSource.ContentBytes && request.ContentBytes != null)
                    {
                        message.Content = new ByteArrayContent(request.ContentBytes);
                        if (request.Header.ContentType != null)
                        {
                            message.Content.Headers.TryAddWithoutValidation("Content-Type", request.Header.ContentType);
                        }
                    }
                    using (HttpResponseMessage answer = client.Send(message))
                    using (StreamReader reader = new StreamReader(answer.Content.ReadAsStream(), Encoding.UTF8))
                    {
                        return new HttpsClientResponse { Code = (int)answer.StatusCode, ContentString = reader.ReadToEnd() };
                    }
                }
            }
            catch (Exception failure)
            {
                throw new HttpsException(failure.Message, failure);
            }
        }

        /// <summary>
        /// Does nothing, unlike the SDK client, which releases its connection here; Dispatch
        /// already disposes its own HttpClient on every call.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
