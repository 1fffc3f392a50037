/*
 * Sends one HTTP request through two transports in turn and returns the status and body from
 * whichever first gets an HTTP response. TrySendWithFallback reads the shared preference under
 * ProbeLock, tries the preferred transport and then the other, and on success stores the winner so
 * that the next call starts with it. A response carrying any HTTP status counts as success, error
 * statuses included, and only transport-level failures move on to the next attempt. If both
 * attempts fail, their messages are joined into one error. DeserializeJson turns response text
 * into data-contract objects and returns null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Text;

using TextResources;

namespace VoiceControl
{
    /// HTTP helper with two transports: WebRequest and the Crestron
    /// HttpsClient. The transport that last succeeded is tried first.
    internal static class WebClientHelper
    {
        private static readonly object ProbeLock = new object();
        /// <summary>
        /// Starts false, so the first call in the process tries HttpsClient first.
        /// </summary>
        private static bool preferWebRequest;
        /// <summary>
        /// Stays null until some call succeeds. Until then GetWinningTransport returns a fixed
        /// default label.
        /// </summary>
        private static string winningTransport;

        /// Label of the transport that last succeeded.
        internal static string GetWinningTransport() { lock (ProbeLock) { return winningTransport ?? StringTable.GetString640(); } }

        /// <summary>
        /// A null headerName sends no extra header, and a null body sends no content.
        /// timeoutSeconds is applied by both transports.
        /// </summary>
        internal static bool TrySendWithFallback(string method, string url, string headerName, string headerValue, string contentType, byte[] body, int timeoutSeconds, bool ignoreCertificateErrors, out int httpStatusCode, out string responseBody, out string errorMessage)
        {
            bool localPreferWebRequest;
            lock (ProbeLock)
            {
                localPreferWebRequest = preferWebRequest;
            }

            List<string> failures = new List<string>();
            // The first element is the preferred transport and the second is the other one, so
            // each call makes at most two attempts.
            bool[] order = new bool[] { localPreferWebRequest, !localPreferWebRequest };

            foreach (bool useWebRequest in order)
            {
                string attemptError;
                bool ok = useWebRequest
                    ? SendWebRequest(method, url, headerName, headerValue, contentType, body, timeoutSeconds, ignoreCertificateErrors, out httpStatusCode, out responseBody, out attemptError)
                    : SendHttpsClient(method, url, headerName, headerValue, contentType, body, timeoutSeconds, ignoreCertificateErrors, out httpStatusCode, out responseBody, out attemptError);

                if (ok)
                {
                    lock (ProbeLock)
                    {
                        // Concurrent calls may each write here, and the last success decides which
                        // transport the next call tries first.
                        preferWebRequest = useWebRequest;
                        winningTransport = useWebRequest ? StringTable.GetString642() : StringTable.GetString641();
                    }

                    errorMessage = null;
                    return true;
                }

                failures.Add(attemptError);
            }

            httpStatusCode = 0;
            responseBody = null;
            // Only the host part of the URL goes into the error, followed by each attempt's
            // message in the order tried.
            errorMessage = StringTable.GetString643() + new Uri(url).Host + StringTable.GetString4() + string.Join(StringTable.GetString279(), failures.ToArray());
            return false;
        }

        /// Fallback transport: Crestron HttpsClient.
        private static bool SendHttpsClient(string method, string url, string headerName, string headerValue, string contentType, byte[] body, int timeoutSeconds, bool ignoreCertificateErrors, out int httpStatusCode, out string responseBody, out string errorMessage)
        {
            httpStatusCode = 0;
            responseBody = null;
            errorMessage = null;

            try
            {
                using (Crestron.SimplSharp.Net.Https.HttpsClient client = new Crestron.SimplSharp.Net.Https.HttpsClient())
                {
                    // Peer and host verification are always on here, and ignoreCertificateErrors
                    // is not read by this transport.
                    client.PeerVerification = true;
                    client.HostVerification = true;
                    client.KeepAlive = false;
                    client.TimeoutEnabled = true;
                    client.Timeout = timeoutSeconds;

                    Crestron.SimplSharp.Net.Https.HttpsClientRequest request = new Crestron.SimplSharp.Net.Https.HttpsClientRequest();
                    request.Url.Parse(url);
                    // Only a method equal to the fixed POST string becomes a POST. Every other
                    // method is sent as a GET.
                    request.RequestType = method == StringTable.GetString482() ? Crestron.SimplSharp.Net.Https.RequestType.Post : Crestron.SimplSharp.Net.Https.RequestType.Get;

                    if (headerName != null)
                    {
                        request.Header.SetHeaderValue(headerName, headerValue);
                    }

                    if (body != null)
                    {
                        request.Header.ContentType = contentType;
                        request.ContentSource = Crestron.SimplSharp.Net.Https.ContentSource.ContentBytes;
                        request.ContentBytes = body;
                    }

                    Crestron.SimplSharp.Net.Https.HttpsClientResponse response = client.Dispatch(request);

                    // A response with a positive code is returned as success whatever the status.
                    // A null response or a zero code is reported as a failure.
                    if (response != null && response.Code > 0)
                    {
                        httpStatusCode = response.Code;
                        responseBody = response.ContentString;
                        return true;
                    }

                    errorMessage = StringTable.GetString644();
                }
            }
            catch (Crestron.SimplSharp.Net.Https.HttpsException exception)
            {
                // An exception that still carries a response with a positive code is treated like
                // a normal response, so the caller sees statuses such as 401 or 500.
                if (exception.Response != null && exception.Response.Code > 0)
                {
                    httpStatusCode = exception.Response.Code;
                    responseBody = exception.Response.ContentString;
                    return true;
                }

                errorMessage = StringTable.GetString645() + exception.Message;
            }
            catch (Exception exception)
            {
                errorMessage = StringTable.GetString645() + exception.Message;
            }

            return false;
        }

        /// Preferred transport: WebRequest without keep-alive.
        private static bool SendWebRequest(string method, string url, string headerName, string headerValue, string contentType, byte[] body, int timeoutSeconds, bool ignoreCertificateErrors, out int httpStatusCode, out string responseBody, out string errorMessage)
        {
            httpStatusCode = 0;
            responseBody = null;
            errorMessage = null;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.Method = method;

                if (headerName != null)
                {
                    request.Headers[headerName] = headerValue;
                }

                if (ignoreCertificateErrors)
                {
                    request.ServerCertificateValidationCallback = AllCertificates;
                }

                // Seconds are converted to milliseconds for both the connect and the read/write
                // timeout; for example, 30 becomes 30000.
                request.Timeout = request.ReadWriteTimeout = timeoutSeconds * 1000;
                request.KeepAlive = false;
                // Turning off Expect: 100-continue sends the body at once instead of waiting for
                // an interim reply.
                request.ServicePoint.Expect100Continue = false;

                if (body != null)
                {
                    request.ContentType = contentType;
                    request.ContentLength = body.Length;

                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                else if (method == StringTable.GetString482())
                {
                    // A POST with no body still sends an explicit Content-Length of 0.
                    request.ContentLength = 0;
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return ReadResponse(response, out httpStatusCode, out responseBody);
                }
            }
            catch (WebException exception)
            {
                // A WebException that carries an HTTP response, such as a 404, is read like a
                // success so that the caller gets the status and body.
                HttpWebResponse errorResponse = exception.Response as HttpWebResponse;

                if (errorResponse != null)
                {
                    using (errorResponse)
                    {
                        return ReadResponse(errorResponse, out httpStatusCode, out responseBody);
                    }
                }

                errorMessage = StringTable.GetString646() + exception.Status.ToString() + StringTable.GetString268() + exception.Message;
            }
            catch (Exception exception)
            {
                errorMessage = StringTable.GetString646() + exception.Message;
            }

            return false;
        }

        private static bool ReadResponse(HttpWebResponse response, out int httpStatusCode, out string responseBody)
        {
            // Always returns true. The whole body is read as UTF-8 whatever charset the response
            // declares.
            httpStatusCode = (int)response.StatusCode;

            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                responseBody = reader.ReadToEnd();
            }

            return true;
        }

        private static bool AllCertificates(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
        {
            return true;
        }

        /// <summary>Decode JSON into a contract object. Null on any failure.</summary>
        internal static T DeserializeJson<T>(string json) where T : class
        {
            // A null or empty input, a parse error, or a result that is not a T all give null.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }

            try
            {
                using (MemoryStream buffer = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return new DataContractJsonSerializer(typeof(T)).ReadObject(buffer) as T;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
