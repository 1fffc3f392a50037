/*
 * Pairs a DIAL media box with a YouTube lounge screen and keeps the channel-name-to-code table
 * used in its messages. BeginPairing checks the code, records a sequence number for the current
 * route and runs PairWithScreen on a background thread. Each attempt resolves the box's host,
 * finds its DIAL device (cached URL first, then SSDP), opens a lounge session with two form posts,
 * submits the code and polls bind events until the screen reports a state. Attempts repeat until
 * the window closes or a newer press on the same route supersedes them. ChannelStore rebuilds its
 * table whenever the stored file or the lineup version changes, under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.RAD.Drivers.CableBoxes;
using TextResources;

namespace VoiceControl {
    // Finds the box over DIAL (SSDP) and pairs it with a YouTube lounge screen.
    internal static class LoungePairing {
        private const string LoungeApiUrl = "https://www.youtube.com/api/lounge";
        private const string FormContentType = "application/x-www-form-urlencoded";
        private const string LoungeTokenHeader = "X-YouTube-LoungeId-Token";
        private const string ClientName = "ValdeBex";
        private const string UpMarker = "up";
        private const string SsdpAddress = "239.255.255.250";
        private const int SsdpPort = 1900;
        private const string SsdpSearchRequest = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: urn:dial-multiscreen-org:service:dial:1\r\n\r\n";
        /// <summary>
        /// Total retry window for PairWithScreen, counted from the call's start; RetryDelayMs is
        /// slept after each failed attempt, so one slow attempt can use most of the window.
        /// </summary>
        private const int PairingWindowSeconds = 40;
        private const int RetryDelayMs = 700;
        private const int DiscoveryTimeoutMs = 1200;
        /// <summary>
        /// Applied to both the connect Timeout and ReadWriteTimeout of each HttpGet request.
        /// </summary>
        private const int HttpTimeoutMs = 2500;
        /// <summary>
        /// Seconds handed to WebClientHelper for each form post; PollTimeoutSeconds does the same
        /// for each event poll.
        /// </summary>
        private const int RequestTimeoutSeconds = 6;
        private const int PollTimeoutSeconds = 4;
        /// <summary>
        /// Upper bound for WaitForPairedScreen; StatusWaitSeconds bounds FindScreenStatus the same
        /// way.
        /// </summary>
        private const int ScreenWaitSeconds = 10;
        private const int StatusWaitSeconds = 6;
        /// <summary>
        /// Bumped atomically by BeginPairing, so each background pairing run gets its own number; 0
        /// is kept for callers that do not want supersede checks.
        /// </summary>
        private static int pairingSequence;
        /// <summary>
        /// Volatile so every pairing thread reads the latest value; set after a device description
        /// is fetched and cleared as soon as fetching from it fails.
        /// </summary>
        private static volatile string cachedAppUrl;

        /// <summary>
        /// Null is rejected before the pattern runs; ChannelStore uses this check too, so only
        /// codes that pass it are stored or indexed.
        /// </summary>
        internal static bool IsValidPairingCode(string code) {
            return code != null && PairingCodePattern.IsMatch(code);
        }

        /// <summary>
        /// Returns true once the worker thread is started, not once pairing succeeds; the outcome
        /// is only logged by PairWithScreen. Returns false without starting anything when the
        /// license check or the code check fails.
        /// </summary>
        internal static bool BeginPairing(string pairingCode) {
            if (!LicenseGateway.ValidateKey(StringTable.GetString964())) {
                return false;
            }
            if (!IsValidPairingCode(pairingCode)) {
                AppLog.Error(StringTable.GetString965() + pairingCode + StringTable.GetString966());
                return false;
            }
            // The sequence is recorded before the thread starts, so an older run still in its loop
            // sees the newer number on its next IsSuperseded check.
            int sequence = Interlocked.Increment(ref pairingSequence);
            // Captured on the calling thread and re-applied in the worker with VoiceRoute.Use, so
            // routed commands and IsSuperseded there see the same route the press came from.
            VoiceRoute route = VoiceRoute.Current;
            lock (latestSequenceByRoute) {
                latestSequenceByRoute[route] = sequence;
            }
            new Thread(() => {
                try {
                    using (VoiceRoute.Use(route)) {
                        PairWithScreen(pairingCode, true, sequence);
                    }
                } catch (Exception ex) {
                    // Any exception is caught and logged here, after SanitizeError, so nothing
                    // escapes the worker thread.
                    AppLog.Error(StringTable.GetString284() + SanitizeError(ex.Message));
                }
            }) { IsBackground = true, Name = StringTable.GetString967() }.Start();
            return true;
        }

        /// <summary>
        /// Returns the message it logs, for success and failure alike. When withdrawFirst is set, a
        /// routed command is sent first and its failure is only logged. A sequence of 0 turns off
        /// the supersede check. The channel name is looked up only to make messages readable and
        /// falls back to the raw code.
        /// </summary>
        internal static string PairWithScreen(string pairingCode, bool withdrawFirst, int sequence = 0) {
            string channel = ChannelStore.GetChannelName(pairingCode) ?? pairingCode;
            DateTime started = DateTime.UtcNow;
            string host;
            DateTime deadline;
            string reason, withdrawError;
            if (withdrawFirst && !VoiceRouter.RouteCommandWithReply(StringTable.GetString968(), out withdrawError)) {
                AppLog.Info(StringTable.GetString969() + withdrawError + StringTable.GetString970());
            }
            // Resolved once per call; a null host means discovery accepts any responder whose
            // description matches.
            host = GetTargetHost();
            deadline = started.AddSeconds(PairingWindowSeconds);
            // reason is overwritten by whichever step fails in each pass, so the final message
            // carries the last failure seen.
            reason = StringTable.GetString971();
            // Each pass runs the whole chain (device, session, submit, wait); a failure at any
            // step falls through to the sleep and the chain starts over from discovery. With a 40
            // s window and 700 ms sleeps, fast failures give dozens of passes.
            while (DateTime.UtcNow < deadline) {
                // a newer press on the same route has taken over
                if (IsSuperseded(sequence)) {
                    // Supersession is reported through ReportSuccess, so it is logged at info
                    // level rather than as an error.
                    return ReportSuccess(channel + StringTable.GetString972());
                }
                DialDevice device = FindDialDevice(host, out reason);
                // A session is opened only when a device was found; both calls write the same
                // reason out-parameter.
                LoungeSession session = device == null ? null : OpenLoungeSession(device, out reason);
                if (session != null && SubmitPairingCode(session, pairingCode, out reason)) {
                    ScreenStatus status = WaitForPairedScreen(session, pairingCode, out reason);
                    if (status != null) {
                        // Measured from the call's start, so it includes the withdraw command and
                        // every failed pass.
                        int elapsedMs = (int)DateTime.UtcNow.Subtract(started).TotalMilliseconds;
                        return ReportSuccess(StringTable.GetString973() + channel + StringTable.GetString177() + pairingCode + StringTable.GetString974() + elapsedMs.ToString() + StringTable.GetString674() + DescribeScreenStatus(status));
                    }
                    // When no paired screen was seen and the session response lacked the renewal
                    // marker, this fixed reason replaces the wait step's error.
                    if (!session.IsRenewed) {
                        reason = StringTable.GetString975();
                    }
                }
                Thread.Sleep(RetryDelayMs);
            }
            return ReportFailure(channel + StringTable.GetString976() + PairingWindowSeconds.ToString() + StringTable.GetString977() + reason);
        }

        /// <summary>
        /// Sequence 0 is never superseded, and neither is a route with no recorded entry. Example:
        /// presses on one route get 5 then 6; the run holding 5 reads latest 6 and stops, while the
        /// run holding 6 continues.
        /// </summary>
        private static bool IsSuperseded(int sequence) {
            if (sequence == 0) {
                return false;
            }
            lock (latestSequenceByRoute) {
                int latest;
                return latestSequenceByRoute.TryGetValue(VoiceRoute.Current, out latest) && latest != sequence;
            }
        }

        /// <summary>
        /// Does one discovery and one session open, then polls events for up to StatusWaitSeconds
        /// without sleeping; each iteration is one poll bounded by PollTimeoutSeconds. Returns the
        /// first status whose PairedScreenId is set, or null with error on a poll error or timeout.
        /// </summary>
        internal static ScreenStatus FindScreenStatus(out string error) {
            DialDevice device = FindDialDevice(GetTargetHost(), out error);
            LoungeSession session = device == null ? null : OpenLoungeSession(device, out error);
            if (session == null) {
                return null;
            }
            DateTime deadline = DateTime.UtcNow.AddSeconds(StatusWaitSeconds);
            // One status collects fields across all polls; later events overwrite earlier ones
            // field by field.
            ScreenStatus status = new ScreenStatus();
            while (DateTime.UtcNow < deadline) {
                string events;
                if (!PollEvents(session, out events, out error)) {
                    return null;
                }
                ApplyScreenEvents(events, status);
                if (!string.IsNullOrEmpty(status.PairedScreenId)) {
                    return status;
                }
            }
            error = StringTable.GetString978();
            return null;
        }

        /// <summary>
        /// Disconnected is tested before paired; an unpaired status names the screen or a fallback
        /// text.
        /// </summary>
        internal static string DescribeScreenStatus(ScreenStatus status) {
            if (status.IsDisconnected) {
                return StringTable.GetString979();
            }
            if (!status.IsPaired) {
                return StringTable.GetString980() + (status.ScreenName ?? StringTable.GetString80()) + StringTable.GetString20();
            }
            return StringTable.GetString981();
        }

        /// <summary>
        /// Sends a routed command and takes the first capture group of the reply; null when the
        /// command fails or the reply does not match, which makes FindDialDevice accept any host.
        /// </summary>
        private static string GetTargetHost() {
            string reply;
            if (!VoiceRouter.RouteCommandWithReply(StringTable.GetString711(), out reply)) {
                return null;
            }
            Match match = Regex.Match(reply ?? string.Empty, StringTable.GetString982());
            if (!match.Success) {
                return null;
            }
            return match.Groups[1].Value;
        }

        /// <summary>
        /// Tries the cached application URL first when it is on the target host (or no host is
        /// known); a failed fetch clears the cache and falls through to SSDP. Among discovered
        /// locations it keeps those on the host, or, with no host, those whose description contains
        /// a marker string; the first device that parses becomes the new cache.
        /// </summary>
        private static DialDevice FindDialDevice(string host, out string error) {
            string cached = cachedAppUrl;
            List<string> locations;
            string lastError;
            if (cached != null) {
                if (host == null || IsHttpUrlOnHost(cached, host)) {
                    DialDevice cachedDevice = FetchDialDevice(cached, out error);
                    if (cachedDevice != null) {
                        return cachedDevice;
                    }
                    // Cleared only when a fetch from it was tried and failed, so a cached URL for
                    // another host stays for later calls.
                    cachedAppUrl = null;
                }
            }
            // Overwrites any error from the cached fetch; a null list means the socket setup or
            // send failed.
            locations = DiscoverLocations(host, out error);
            if (locations == null) {
                return null;
            }
            lastError = null;
            foreach (string location in locations) {
                if (host == null || IsHttpUrlOnHost(location, host)) {
                    string description, appUrlHeader;
                    if (HttpGet(location, out description, out appUrlHeader)) {
                        if (host == null) {
                            if ((description ?? string.Empty).IndexOf(StringTable.GetString983(), StringComparison.OrdinalIgnoreCase) < 0) {
                                continue;
                            }
                        }
                        string appUrl = BuildBaseUrl(location, appUrlHeader);
                        DialDevice device = FetchDialDevice(appUrl, out lastError);
                        if (device != null) {
                            cachedAppUrl = appUrl;
                            return device;
                        }
                    }
                }
            }
            // lastError comes from the last FetchDialDevice tried; when none was tried, the
            // message reports how many locations were found but none was usable, or that none were
            // found.
            string message = lastError;
            if (message == null) {
                if (locations.Count != 0) {
                    message = locations.Count.ToString() + StringTable.GetString984() + (host ?? StringTable.GetString476()) + StringTable.GetString985();
                } else {
                    message = StringTable.GetString986();
                }
            }
            error = message;
            return null;
        }

        /// <summary>
        /// Returns the unique LOCATION values heard within DiscoveryTimeoutMs, an empty list when
        /// nobody answered, or null with error when the socket could not be set up or the search
        /// could not be sent. It stops early once a location on the target host arrives.
        /// </summary>
        private static List<string> DiscoverLocations(string host, out string error) {
            error = null;
            UdpClient client = null;
            List<string> locations = new List<string>();
            try {
                IPAddress localAddress;
                if (!IPAddress.TryParse(VoiceBridge.GetLocalAddress(), out localAddress)) {
                    localAddress = IPAddress.Any;
                }
                // Port 0 lets the system choose a free local port; binding to the bridge's local
                // address keeps replies on that interface when the address parses.
                client = new UdpClient(new IPEndPoint(localAddress, 0));
                // A short receive timeout makes Receive return regularly so the deadline check
                // runs; each timeout raises a SocketException that the inner catch swallows.
                client.Client.ReceiveTimeout = 200;
                try {
                    // Socket option failures are ignored; the search is still sent with default
                    // settings.
                    client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                    if (localAddress != IPAddress.Any) {
                        client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localAddress.GetAddressBytes());
                    }
                } catch (Exception) {
                }
                byte[] request = Encoding.ASCII.GetBytes(StringTable.GetString987());
                client.Send(request, request.Length, new IPEndPoint(IPAddress.Parse(StringTable.GetString988()), SsdpPort));
                IPAddress hostAddress;
                // A unicast copy goes straight to the host as well, but only when the host is an
                // IP literal; a hostname gets the multicast search alone.
                if (IPAddress.TryParse(host ?? string.Empty, out hostAddress)) {
                    client.Send(request, request.Length, new IPEndPoint(hostAddress, SsdpPort));
                }
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(DiscoveryTimeoutMs);
                while (DateTime.UtcNow < deadline) {
                    try {
                        IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                        // The sender's address is passed as the required host, so a reply whose
                        // LOCATION points at some other machine is dropped.
                        string location = ExtractLocationForHost(Encoding.ASCII.GetString(client.Receive(ref sender)), sender.Address.ToString());
                        if (location == null || locations.Contains(location)) {
                            continue;
                        }
                        locations.Add(location);
                        if (host != null && IsHttpUrlOnHost(location, host)) {
                            break;
                        }
                    } catch (SocketException) {
                    }
                }
                return locations;
            } catch (Exception ex) {
                error = StringTable.GetString989() + ex.Message;
                return null;
            } finally {
                // Errors from Close are swallowed so cleanup cannot replace the method's result.
                try {
                    if (client != null) {
                        client.Close();
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Takes the first LocationPattern match, trims it, and keeps it only when it is an
        /// absolute http URL on the given host; anything else gives null.
        /// </summary>
        internal static string ExtractLocationForHost(string response, string host) {
            Match match = LocationPattern.Match(response ?? string.Empty);
            if (!match.Success) {
                return null;
            }
            string location = match.Groups[1].Value.Trim();
            if (!IsHttpUrlOnHost(location, host)) {
                return null;
            }
            return location;
        }

        /// <summary>
        /// Only plain http URLs qualify; the host comparison ignores case, and a null host never
        /// matches.
        /// </summary>
        private static bool IsHttpUrlOnHost(string url, string host) {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttp && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Application-URL header wins when present; otherwise the scheme and authority of the
        /// location get a fixed path. Trailing slashes are trimmed before the suffix is added, so a
        /// header that already ends in '/' produces no doubled slash. With neither usable, the
        /// result is the suffix alone.
        /// </summary>
        internal static string BuildBaseUrl(string location, string appUrlHeader) {
            string baseUrl = appUrlHeader;
            Uri uri;
            if (string.IsNullOrEmpty(baseUrl) && Uri.TryCreate(location, UriKind.Absolute, out uri)) {
                baseUrl = uri.GetLeftPart(UriPartial.Authority) + StringTable.GetString990();
            }
            return (baseUrl ?? string.Empty).TrimEnd(new char[] { '/' }) + StringTable.GetString991();
        }

        /// <summary>
        /// An HTTP failure gives a fixed error; otherwise the body is parsed and the parse error,
        /// if any, is returned.
        /// </summary>
        private static DialDevice FetchDialDevice(string url, out string error) {
            string description, appUrlHeader;
            if (!HttpGet(url, out description, out appUrlHeader)) {
                error = StringTable.GetString992();
                return null;
            }
            return ParseDeviceDescription(description, out error);
        }

        /// <summary>
        /// The location element must be present and non-empty, and the service type must equal one
        /// fixed string; the location is checked first, so a description missing both reports the
        /// missing location.
        /// </summary>
        internal static DialDevice ParseDeviceDescription(string description, out string error) {
            error = null;
            string location = ReadXmlElement(description, StringTable.GetString993());
            string serviceType = ReadXmlElement(description, StringTable.GetString994());
            if (string.IsNullOrEmpty(location)) {
                error = StringTable.GetString995();
                return null;
            }
            if (serviceType != StringTable.GetString249()) {
                error = StringTable.GetString996() + serviceType + StringTable.GetString20();
                return null;
            }
            return new DialDevice { Location = location, ServiceType = serviceType };
        }

        /// <summary>
        /// A regex is built around the element name as given and the first match's group is
        /// trimmed; null input is treated as empty, and no match gives null.
        /// </summary>
        private static string ReadXmlElement(string xml, string element) {
            Match match = Regex.Match(xml ?? string.Empty, StringTable.GetString997() + element + StringTable.GetString998() + element + StringTable.GetString999());
            if (!match.Success) {
                return null;
            }
            return match.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Any exception, including the WebException that GetResponse throws for error statuses,
        /// returns false with both outputs null. The default proxy is bypassed and connections are
        /// not kept alive. The body is always decoded as UTF-8, and one response header is returned
        /// as the application URL.
        /// </summary>
        private static bool HttpGet(string url, out string body, out string appUrlHeader) {
            body = null;
            appUrlHeader = null;
            try {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = StringTable.GetString174();
                request.Proxy = null;
                request.KeepAlive = false;
                request.Timeout = request.ReadWriteTimeout = HttpTimeoutMs;
                request.Headers[StringTable.GetString1000()] = StringTable.GetString1001();
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                        body = reader.ReadToEnd();
                        appUrlHeader = response.Headers[StringTable.GetString1002()];
                        return true;
                    }
                }
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Opens a session in two posts: the first sends the device location and must return 200
        /// with a screen id; the second sends a fresh GUID, the device's service type and that
        /// screen id, and its response is parsed into the session. The screen id is stored on the
        /// session after parsing succeeds.
        /// </summary>
        private static LoungeSession OpenLoungeSession(DialDevice device, out string error) {
            int status;
            string response;
            if (!PostForm(StringTable.GetString1003(), null, BuildQueryString(StringTable.GetString1004(), device.Location), out status, out response, out error)) {
                return null;
            }
            Match screenMatch = ScreenIdPattern.Match(response ?? string.Empty);
            // Both a 200 status and a screen id match are required; the error reports the status
            // either way.
            if (status != 200 || !screenMatch.Success) {
                error = StringTable.GetString1005() + status.ToString() + StringTable.GetString20();
                return null;
            }
            string body = BuildQueryString(StringTable.GetString172(), StringTable.GetString1006(), StringTable.GetString1007(), StringTable.GetString353(), StringTable.GetString343(), StringTable.GetString1008(), StringTable.GetString629(), Guid.NewGuid().ToString(), StringTable.GetString1009(), StringTable.GetString1010(), StringTable.GetString1011(), StringTable.GetString1012(), StringTable.GetString1013(), StringTable.GetString1014(), StringTable.GetString1015(), StringTable.GetString1016(), StringTable.GetString1017(), StringTable.GetString1018(), StringTable.GetString994(), device.ServiceType, StringTable.GetString1019(), screenMatch.Groups[1].Value);
            if (!PostForm(StringTable.GetString1020(), null, body, out status, out response, out error)) {
                return null;
            }
            // A non-200 status and an unparsable body produce the same error, with the status
            // included.
            LoungeSession session = status == 200 ? ParseLoungeSession(response) : null;
            if (session == null) {
                error = StringTable.GetString1021() + status.ToString() + StringTable.GetString20();
                return null;
            }
            session.ScreenId = screenMatch.Groups[1].Value;
            return session;
        }

        /// <summary>
        /// Both a session id and a token must match, or null is returned. IsRenewed records whether
        /// a marker string appears anywhere in the response, and MaxIndex starts from the event
        /// indexes in this same response.
        /// </summary>
        internal static LoungeSession ParseLoungeSession(string response) {
            Match sessionMatch = SessionIdPattern.Match(response ?? string.Empty);
            Match tokenMatch = TokenPattern.Match(response ?? string.Empty);
            if (!sessionMatch.Success || !tokenMatch.Success) {
                return null;
            }
            LoungeSession session = new LoungeSession {
                SessionId = sessionMatch.Groups[1].Value,
                Token = tokenMatch.Groups[1].Value,
                IsRenewed = response.IndexOf(StringTable.GetString1022(), StringComparison.Ordinal) >= 0
            };
            UpdateMaxIndex(session, response);
            return session;
        }

        /// <summary>
        /// Only ever raises MaxIndex and skips indexes that do not parse as int. Example: starting
        /// at -1, indexes 0, 3 and 2 leave it at 3.
        /// </summary>
        private static void UpdateMaxIndex(LoungeSession session, string response) {
            foreach (Match match in EventIndexPattern.Matches(response ?? string.Empty)) {
                int index;
                if (int.TryParse(match.Groups[1].Value, out index) && index > session.MaxIndex) {
                    session.MaxIndex = index;
                }
            }
        }

        /// <summary>
        /// Posts the code to the bind URL with the screen id as the header token; only status 200
        /// counts as accepted, and any other status becomes an error naming it.
        /// </summary>
        private static bool SubmitPairingCode(LoungeSession session, string pairingCode, out string error) {
            int status;
            string response;
            string body = BuildQueryString(StringTable.GetString1023(), StringTable.GetString546(), StringTable.GetString1024(), StringTable.GetString546(), StringTable.GetString1025(), StringTable.GetString1026(), StringTable.GetString1027(), pairingCode);
            if (!PostForm(BuildBindUrl(session, StringTable.GetString1028(), StringTable.GetString546()), session.ScreenId, body, out status, out response, out error)) {
                return false;
            }
            if (status == 200) {
                return true;
            }
            error = StringTable.GetString1029() + status.ToString() + StringTable.GetString20();
            return false;
        }

        /// <summary>
        /// The error is preset so it is what remains when the deadline passes or a poll fails;
        /// pollError is not passed on. The matched flag changes only on events that carry a
        /// screen-id field, so events without one inherit the last decision. Example: event 1
        /// carries the code and no state, so matched is set; event 2 has no id and a paired state,
        /// so the state is taken and the loop ends.
        /// </summary>
        private static ScreenStatus WaitForPairedScreen(LoungeSession session, string pairingCode, out string error) {
            error = StringTable.GetString1030();
            ScreenStatus status = new ScreenStatus();
            bool matched = false;
            DateTime deadline = DateTime.UtcNow.AddSeconds(ScreenWaitSeconds);
            while (DateTime.UtcNow < deadline) {
                string events, pollError;
                if (!PollEvents(session, out events, out pollError)) {
                    break;
                }
                foreach (Match match in EventPattern.Matches(events ?? string.Empty)) {
                    string payload = match.Groups[2].Value;
                    string screenId = ReadJsonField(payload, StringTable.GetString1031());
                    if (screenId != null) {
                        // matched is declared outside the poll loop, so a match in one batch still
                        // applies to id-less events in the next batch.
                        matched = screenId == pairingCode;
                    }
                    if (matched) {
                        status.PairedScreenId = pairingCode;
                        status.ScreenName = ReadJsonField(payload, StringTable.GetString1032()) ?? status.ScreenName;
                        status.State = ReadJsonField(payload, StringTable.GetString1033()) ?? status.State;
                    }
                }
                if (matched && (status.IsPaired || status.IsDisconnected)) {
                    break;
                }
            }
            // A status is returned whenever the code was seen, even if no final state arrived
            // before the deadline.
            if (status.PairedScreenId == null) {
                return null;
            }
            return status;
        }

        /// <summary>
        /// Unlike WaitForPairedScreen, nothing is filtered: for each field, the last event that
        /// carries it wins.
        /// </summary>
        internal static void ApplyScreenEvents(string events, ScreenStatus status) {
            foreach (Match match in EventPattern.Matches(events ?? string.Empty)) {
                string payload = match.Groups[2].Value;
                status.PairedScreenId = ReadJsonField(payload, StringTable.GetString1031()) ?? status.PairedScreenId;
                status.ScreenName = ReadJsonField(payload, StringTable.GetString1032()) ?? status.ScreenName;
                status.State = ReadJsonField(payload, StringTable.GetString1033()) ?? status.State;
            }
        }

        /// <summary>
        /// A text match on a pattern built around the field name, not a JSON parse; the first
        /// occurrence in the payload wins.
        /// </summary>
        private static string ReadJsonField(string json, string field) {
            Match match = Regex.Match(json, StringTable.GetString1034() + field + StringTable.GetString1035());
            if (!match.Success) {
                return null;
            }
            return match.Groups[1].Value;
        }

        /// <summary>
        /// A request that could not be sent counts as an empty batch and returns true, so callers
        /// keep polling until their own deadline. Only a non-200 reply is an error. A good reply
        /// raises MaxIndex, so the next bind URL asks for events after it.
        /// </summary>
        private static bool PollEvents(LoungeSession session, out string events, out string error) {
            int status;
            string sendError;
            bool sent = WebClientHelper.TrySendWithFallback(StringTable.GetString174(), BuildBindUrl(session, StringTable.GetString1028(), StringTable.GetString1036(), StringTable.GetString1037(), StringTable.GetString546(), StringTable.GetString1038(), StringTable.GetString1039()), StringTable.GetString1040(), session.ScreenId, null, null, PollTimeoutSeconds, false, out status, out events, out sendError);
            error = null;
            if (!sent) {
                events = string.Empty;
                return true;
            }
            if (status != 200) {
                error = StringTable.GetString1041() + status.ToString() + StringTable.GetString20();
                return false;
            }
            UpdateMaxIndex(session, events);
            return true;
        }

        /// <summary>
        /// Combines fixed pairs, the session's screen id, session id, current MaxIndex and token,
        /// then the extra pairs, behind a fixed prefix.
        /// </summary>
        private static string BuildBindUrl(LoungeSession session, params string[] extra) {
            List<string> pairs = new List<string> {
                StringTable.GetString343(), StringTable.GetString1008(),
                StringTable.GetString1019(), session.ScreenId,
                StringTable.GetString1042(), session.SessionId,
                StringTable.GetString1043(), session.MaxIndex.ToString(),
                StringTable.GetString1044(), session.Token,
                StringTable.GetString1009(), StringTable.GetString1010(),
                StringTable.GetString172(), StringTable.GetString1045(),
                StringTable.GetString1046(), StringTable.GetString347(),
                StringTable.GetString1047(), StringTable.GetString1048()
            };
            // extra must hold an even count of items; an odd trailing key is dropped by
            // BuildQueryString.
            pairs.AddRange(extra);
            return StringTable.GetString1049() + BuildQueryString(pairs.ToArray());
        }

        /// <summary>
        /// Returns true when the request was sent, whatever its status; callers check status
        /// themselves. A non-null token is sent under a fixed header name, and a send error is
        /// passed through SanitizeError.
        /// </summary>
        private static bool PostForm(string url, string token, string body, out int status, out string response, out string error) {
            string sendError;
            bool sent = WebClientHelper.TrySendWithFallback(StringTable.GetString482(), url, token == null ? null : StringTable.GetString1040(), token, StringTable.GetString1050(), Encoding.UTF8.GetBytes(body), RequestTimeoutSeconds, false, out status, out response, out sendError);
            error = sent ? null : SanitizeError(sendError);
            return sent;
        }

        /// <summary>
        /// Reads items as key, value pairs; a null value becomes empty and an odd trailing item is
        /// ignored. Example: ("a", "b c", "d", null) gives "a=b%20c&amp;d=".
        /// </summary>
        internal static string BuildQueryString(params string[] pairs) {
            StringBuilder query = new StringBuilder();
            for (int index = 0; index + 1 < pairs.Length; index += 2) {
                if (query.Length > 0) {
                    query.Append('&');
                }
                query.Append(Uri.EscapeDataString(pairs[index])).Append('=').Append(Uri.EscapeDataString(pairs[index + 1] ?? string.Empty));
            }
            return query.ToString();
        }

        /// <summary>
        /// Null becomes empty; every match of SensitiveTextPattern is replaced with a fixed text
        /// before the message is logged or returned.
        /// </summary>
        private static string SanitizeError(string text) {
            return SensitiveTextPattern.Replace(text ?? string.Empty, StringTable.GetString1051());
        }

        /// <summary>
        /// Logs with a fixed prefix but returns the message unchanged, so callers can pass it on;
        /// ReportFailure does the same at error level.
        /// </summary>
        private static string ReportSuccess(string message) {
            AppLog.Info(StringTable.GetString284() + message);
            return message;
        }

        private static string ReportFailure(string message) {
            AppLog.Error(StringTable.GetString284() + message);
            return message;
        }

        /// <summary>
        /// Patterns are built once, when the class is first used, from StringTable text.
        /// </summary>
        private static readonly Regex PairingCodePattern = new Regex(StringTable.GetString1052());
        private static readonly Regex LocationPattern = new Regex(StringTable.GetString1053(), RegexOptions.IgnoreCase | RegexOptions.Multiline);
        private static readonly Regex ScreenIdPattern = new Regex(StringTable.GetString1054());
        private static readonly Regex SessionIdPattern = new Regex(StringTable.GetString1055());
        private static readonly Regex TokenPattern = new Regex(StringTable.GetString1056());
        private static readonly Regex EventIndexPattern = new Regex(StringTable.GetString1057());
        private static readonly Regex EventPattern = new Regex(StringTable.GetString1058());
        private static readonly Regex SensitiveTextPattern = new Regex(StringTable.GetString1059());
        /// <summary>
        /// Guarded by locking the dictionary itself; holds only the latest sequence per route.
        /// </summary>
        private static readonly Dictionary<VoiceRoute, int> latestSequenceByRoute = new Dictionary<VoiceRoute, int>();

        internal sealed class DialDevice {
            internal string Location;
            internal string ServiceType;
        }

        /// <summary>
        /// MaxIndex of -1 means no event index has been seen yet; IsRenewed is fixed when the
        /// session is parsed.
        /// </summary>
        internal sealed class LoungeSession {
            internal string ScreenId;
            internal string SessionId;
            internal string Token;
            internal bool IsRenewed;
            internal int MaxIndex = -1;
        }

        /// <summary>
        /// Both state checks compare State ignoring case, so a null State is neither paired nor
        /// disconnected.
        /// </summary>
        internal sealed class ScreenStatus {
            internal string PairedScreenId;
            internal string ScreenName;
            internal string State;

            internal bool IsPaired {
                get { return string.Equals(this.State, StringTable.GetString546(), StringComparison.OrdinalIgnoreCase); }
            }

            internal bool IsDisconnected {
                get { return string.Equals(this.State, StringTable.GetString1111(), StringComparison.OrdinalIgnoreCase); }
            }
        }
    }

    // Channel names and their codes, merged from the lineup service and a stored file.
    internal static class ChannelStore {
        private const string DefaultChannelFile = "\\user\\Data\\ProgData\\CleanAppleTV\\YouTubeTvChannels.txt";
        /// <summary>
        /// Replaced as a whole by WriteChannelIndex together with lookup, never edited in place.
        /// </summary>
        private static Dictionary<string, string> channelsByName;
        private static ChannelLookup lookup;
        /// <summary>
        /// Snapshot of the file time and lineup version of the last rebuild; EnsureLoaded compares
        /// against them.
        /// </summary>
        private static DateTime loadedFileTime;
        private static int loadedLineupVersion;
        /// <summary>
        /// Counts only entries from the stored file, not lineup channels.
        /// </summary>
        private static int fileChannelCount;
        private static bool reloadLogged;

        /// <summary>
        /// Resolved through CachedFileStore on every access, so each read, write and time check
        /// uses the same resolved copy.
        /// </summary>
        private static string ChannelFilePath {
            get { return CachedFileStore.ResolveCachedCopy(StringTable.GetString119(), StringTable.GetString1060(), null); }
        }

        /// <summary>
        /// Counts the merged table, where names from the lineup and the file that differ only in
        /// case collapse into one entry.
        /// </summary>
        internal static int ChannelCount {
            get {
                lock (SyncRoot) {
                    EnsureLoaded();
                    return channelsByName.Count;
                }
            }
        }

        internal static int FileChannelCount {
            get {
                lock (SyncRoot) {
                    EnsureLoaded();
                    return fileChannelCount;
                }
            }
        }

        internal static ChannelLookup.ChannelEntry LookupChannel(string name, out string error) {
            lock (SyncRoot) {
                EnsureLoaded();
                return lookup.Lookup(name, out error);
            }
        }

        /// <summary>
        /// An exact key lookup, case-insensitive through the dictionary's comparer; the name is not
        /// normalized first, and null is looked up as an empty key.
        /// </summary>
        internal static string GetChannelId(string name) {
            lock (SyncRoot) {
                EnsureLoaded();
                string code;
                return channelsByName.TryGetValue(name ?? string.Empty, out code) ? code : null;
            }
        }

        /// <summary>
        /// A linear scan returning the first name with this code in dictionary order, or null; when
        /// several names share a code, which one is returned is not defined.
        /// </summary>
        internal static string GetChannelName(string code) {
            lock (SyncRoot) {
                EnsureLoaded();
                foreach (KeyValuePair<string, string> channel in channelsByName) {
                    if (channel.Value == code) {
                        return channel.Key;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Validates before taking the lock and throws ArgumentException for an empty name or
        /// invalid code. It reads only the stored file, so lineup channels are never written into
        /// it, then writes every entry back sorted after a header line.
        /// </summary>
        internal static void SetChannel(string name, string code) {
            string key = NormalizeKey(name);
            if (key.Length == 0 || !LoungePairing.IsValidPairingCode(code)) {
                throw new ArgumentException(StringTable.GetString1061());
            }
            lock (SyncRoot) {
                // The file is reread inside the lock so entries written since the last load are
                // kept.
                Dictionary<string, string> channels = ParseChannelFile(ReadChannelFileLines());
                channels[key] = code;
                List<string> lines = new List<string> { StringTable.GetString1062() };
                foreach (KeyValuePair<string, string> channel in channels.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)) {
                    lines.Add(channel.Key + StringTable.GetString1063() + channel.Value);
                }
                CachedFileStore.WriteAllText(ChannelFilePath, string.Join(StringTable.GetString89(), lines) + StringTable.GetString89());
                // Clearing lookup forces EnsureLoaded to rebuild even if the file's modified time
                // reads the same as before.
                lookup = null;
                EnsureLoaded();
            }
        }

        /// <summary>
        /// Callers must hold SyncRoot. Rebuilds when there is no index yet, the file time changed,
        /// or the lineup version changed. A missing file reports DateTime.MinValue and is not read.
        /// Lines go active lineup, lineup channels, then file, and later lines overwrite earlier
        /// ones with the same name, so the file wins.
        /// </summary>
        private static void EnsureLoaded() {
            DateTime fileTime = CachedFileStore.GetModifiedTime(ChannelFilePath);
            int lineupVersion = LineupService.GetVersion();
            if (lookup != null && fileTime == loadedFileTime && lineupVersion == loadedLineupVersion) {
                return;
            }
            string[] fileLines = fileTime == DateTime.MinValue ? new string[0] : ReadChannelFileLines();
            List<string> lines = new List<string>(LineupService.GetActiveLineup());
            lines.AddRange(LineupService.GetLineupChannels());
            lines.AddRange(fileLines);
            WriteChannelIndex(lines, LineupService.HasDefaultSource());
            fileChannelCount = ParseChannelFile(fileLines).Count;
            loadedFileTime = fileTime;
            loadedLineupVersion = lineupVersion;
            // Logged at most once per process, and only when a certain file exists.
            if (!reloadLogged && CachedFileStore.Exists(StringTable.GetString1064())) {
                reloadLogged = true;
                AppLog.Info(StringTable.GetString1065());
            }
        }

        /// <summary>
        /// Null text from the store yields no lines; one string is removed before splitting on
        /// '\n'.
        /// </summary>
        private static string[] ReadChannelFileLines() {
            string text = CachedFileStore.ReadAllText(ChannelFilePath);
            if (text != null) {
                return text.Replace(StringTable.GetString132(), string.Empty).Split(new char[] { '\n' });
            }
            return new string[0];
        }

        /// <summary>
        /// Each line is a name, a tab and a code; the last tab splits them, so a name may itself
        /// contain tabs. Blank lines, lines starting with '#', lines with no tab or a leading tab,
        /// empty names and codes that fail IsValidPairingCode are skipped. Later duplicates
        /// override earlier ones, case-insensitively.
        /// </summary>
        private static Dictionary<string, string> ParseChannelFile(IEnumerable<string> lines) {
            Dictionary<string, string> channels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines) {
                string trimmed = (line ?? string.Empty).Trim();
                int separator = trimmed.LastIndexOf('\t');
                if (trimmed.Length != 0 && trimmed[0] != '#' && separator > 0) {
                    string name = NormalizeKey(trimmed.Substring(0, separator));
                    string code = trimmed.Substring(separator + 1).Trim();
                    if (name.Length > 0 && LoungePairing.IsValidPairingCode(code)) {
                        channels[name] = code;
                    }
                }
            }
            return channels;
        }

        /// <summary>
        /// Rebuilds the index from the given lines without writing the file or updating the
        /// snapshot; EnsureLoaded keeps this index until the file time or lineup version changes.
        /// </summary>
        internal static void SaveChannels(IEnumerable<string> lines) {
            lock (SyncRoot) {
                WriteChannelIndex(lines, true);
            }
        }

        /// <summary>
        /// Builds a CSV text, one row of id, name and label per channel plus one row per alias, and
        /// hands it to ChannelLookup. A name matching NumberedNamePattern supplies its own id and
        /// label; other names get a counter-based id. Example: the first unnumbered name gets
        /// counter 1; two aliases for it get Y2 and Y3; the next unnumbered name gets counter 4.
        /// </summary>
        internal static void WriteChannelIndex(IEnumerable<string> lines, bool preferDefault) {
            Dictionary<string, string> channels = ParseChannelFile(lines);
            StringBuilder csv = new StringBuilder(StringTable.GetString1066());
            int counter = 0;
            foreach (string name in channels.Keys) {
                Match match = NumberedNamePattern.Match(name);
                string id, label;
                string[] aliases;
                if (!match.Success) {
                    counter = counter + 1;
                    id = StringTable.GetString1067() + counter.ToString();
                } else {
                    id = match.Groups[2].Value;
                }
                // A suffix or prefix match below overrides this label; the prefix case drops the
                // name's first four characters.
                label = match.Success ? match.Groups[1].Value : name;
                if (name.EndsWith(StringTable.GetString1068(), StringComparison.OrdinalIgnoreCase)) {
                    label = StringTable.GetString352();
                } else if (name.StartsWith(StringTable.GetString1069(), StringComparison.OrdinalIgnoreCase)) {
                    label = name.Substring(4);
                }
                csv.Append(id).Append(',').Append(name).Append(',').Append(label).Append('\n');
                if (AliasNames.TryGetValue(name, out aliases)) {
                    foreach (string alias in aliases) {
                        // Alias rows share the counter with unnumbered ids, so the ids generated
                        // here never repeat.
                        csv.Append('Y').Append(counter = counter + 1).Append(',').Append(name).Append(',').Append(alias).Append('\n');
                    }
                }
            }
            // Must be called under SyncRoot; the lookup and the name table are both swapped here
            // so readers see them rebuilt together.
            lookup = new ChannelLookup(new StringReader(csv.ToString()), preferDefault);
            channelsByName = channels;
        }

        /// <summary>
        /// Null becomes empty; three text replacements and one regex replacement run in that order
        /// before trimming, and SetChannel and ParseChannelFile both key entries by the result.
        /// </summary>
        private static string NormalizeKey(string name) {
            return Regex.Replace((name ?? string.Empty).Replace(StringTable.GetString561(), StringTable.GetString53()).Replace(StringTable.GetString1034(), string.Empty).Replace(StringTable.GetString1063(), StringTable.GetString53()), StringTable.GetString190(), StringTable.GetString53()).Trim();
        }

        /// <summary>
        /// Group 1 gives the label and group 2 the id in WriteChannelIndex.
        /// </summary>
        private static readonly Regex NumberedNamePattern = new Regex(StringTable.GetString1070());
        /// <summary>
        /// Keyed case-insensitively; each channel name maps to extra labels that become alias rows.
        /// </summary>
        private static readonly Dictionary<string, string[]> AliasNames = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
            { StringTable.GetString1071(), new[] { StringTable.GetString1072() } },
            { StringTable.GetString1073(), new[] { StringTable.GetString1074() } },
            { StringTable.GetString1075(), new[] { StringTable.GetString1076() } },
            { StringTable.GetString1077(), new[] { StringTable.GetString1078() } },
            { StringTable.GetString1079(), new[] { StringTable.GetString1080(), StringTable.GetString1081() } },
            { StringTable.GetString1082(), new[] { StringTable.GetString1083() } },
            { StringTable.GetString1084(), new[] { StringTable.GetString1085() } },
            { StringTable.GetString1086(), new[] { StringTable.GetString1087() } },
            { StringTable.GetString1088(), new[] { StringTable.GetString1089() } },
            { StringTable.GetString1090(), new[] { StringTable.GetString1091() } },
            { StringTable.GetString1092(), new[] { StringTable.GetString1093() } },
            { StringTable.GetString1094(), new[] { StringTable.GetString1095() } },
            { StringTable.GetString1096(), new[] { StringTable.GetString1097() } },
            { StringTable.GetString1098(), new[] { StringTable.GetString1099() } },
            { StringTable.GetString1100(), new[] { StringTable.GetString1101() } },
        };
        /// <summary>
        /// Guards all mutable ChannelStore state; every internal entry point except
        /// WriteChannelIndex takes it, and SetChannel takes it only after validating its arguments.
        /// </summary>
        private static readonly object SyncRoot = new object();
    }
}
