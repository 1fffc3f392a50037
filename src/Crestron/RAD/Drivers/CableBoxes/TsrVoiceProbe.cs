/*
 * Runs push-to-talk voice sessions for a set-top box driver and turns each one into a channel or
 * app command. BeginVoiceSession, SendVoiceData and EndVoiceSession must be called in that order;
 * the ready flag, read and written under sync, gates each step, and each session takes a new sid
 * from a process-wide counter. In cloud mode the packets are trimmed and kept within caps, and on
 * End a background worker builds an audio stream, transcribes it, resolves a reply and routes it.
 * In local mode each step goes to the bridge as a UDP frame, and shared listener threads pass
 * signed reply lines to every live probe. lastDispatchedSid stops either path from routing a sid
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using Crestron.DeviceDrivers.API.Capabilities.Events;
using Crestron.DeviceDrivers.API.Capabilities.VoiceControl;
using Crestron.SimplSharp;
using TextResources;
using VoiceControl;

namespace Crestron.RAD.Drivers.CableBoxes
{
    /// <summary>
    /// Voice session handling for the set-top box driver.
    ///
    /// Each session runs one of two ways:
    ///
    ///  1. Cloud (an API key is stored): the Opus packets are kept and,
    ///     on End, transcribed; the resolved reply is routed once per
    ///     session on a worker thread.
    ///  2. Local: packets are forwarded to the PC bridge, which replies
    ///     with an HMAC-SHA256 signed channel command.
    /// </summary>
    public sealed class TsrVoiceProbe : ITsrVoiceControllable, IDisposable
    {
        /// Retry delay when the voice UDP port cannot be bound.
        private const int ListenerRetryMs = 15000;

        /// Cloud-path caps on the audio kept per session.
        private const int MaxCloudPackets = 5000;
        /// <summary>
        /// Whichever cap is reached first stops new packets from being kept, but the session stays
        /// open until End, and the packets already kept are still recognized.
        /// </summary>
        private const int MaxCloudBytes = 2000000;
        private const int MaxCloudSeconds = 25;

        /// Padding margins applied when the kept packets are prepared
        /// for recognition.
        private const int MarginBeforeMs = 300;
        private const int MarginAfterMs = 500;

        /// <summary>
        /// True while no session is open. Begin clears it, and End and Dispose set it.
        /// SendVoiceData and EndVoiceSession return early while it is true, and signed commands are
        /// accepted only while it is true.
        /// </summary>
        private bool ready = true;
        private UdpClient outbound;
        private System.Net.IPEndPoint bridge;
        private readonly object sync = new object();
        private bool disposed;
        /// <summary>
        /// The per-session counters are reset in Begin and reported in the End log line.
        /// </summary>
        private int packets;
        private long totalBytes;
        /// <summary>
        /// Holds the sid of the current or most recent session. After End it still identifies which
        /// session a signed bridge command may answer.
        /// </summary>
        private uint sid;
        /// <summary>
        /// Sequence number for local frames. The B frame carries 0, each D frame carries the value
        /// after an increment, so the first data frame carries 1, and the E frame repeats the last
        /// value.
        /// </summary>
        private uint seq;
        /// <summary>
        /// Counts frames that SendFrame could not send: no socket or bridge, a payload that is too
        /// large, or a send exception.
        /// </summary>
        private int networkFailures;
        /// <summary>
        /// Starts as DateTime.MinValue, so before any session has ended the 120-second check in
        /// HandleSignedChannel rejects every signed command.
        /// </summary>
        private DateTime lastEndedUtc;
        /// <summary>
        /// Shared by the cloud and local paths so that a session's reply is routed at most once.
        /// The cloud path also drops any reply whose sid is at or below this value.
        /// </summary>
        private uint lastDispatchedSid;
        private bool cloud;
        /// <summary>
        /// Holds a list only during a cloud session. End hands the list to the worker and clears
        /// the field, so the next session starts a list of its own.
        /// </summary>
        private List<byte[]> opus;
        private int opusBytes;
        private DateTime beganUtc;

        /// <summary>
        /// The static state is shared by every probe instance. ListenerLock guards sidCounter's
        /// neighbours listenersStarted and LiveProbes, which the listener threads read.
        /// </summary>
        private static readonly object ListenerLock = new object();
        private static int sidCounter;
        private static bool listenersStarted;
        private static readonly List<TsrVoiceProbe> LiveProbes = new List<TsrVoiceProbe>();

        /// <summary>
        /// Registers the instance so that listener threads deliver incoming lines to it. Dispose
        /// removes it again.
        /// </summary>
        public TsrVoiceProbe()
        {
            lock (ListenerLock)
            {
                LiveProbes.Add(this);
            }
        }

        /// <summary>The sibling driver instance.</summary>
        internal object Driver { get; set; }

        /// <summary>Resolved per-device route.</summary>
        internal VoiceRoute Route { get; set; }

        /// <summary>Wire the probe to the PC bridge (local route).</summary>
        internal void SetBridgeAddress(string ip)
        {
            IPAddress address;
            // Accepts only a parseable IPv4 address that is neither the any-address nor loopback.
            // Any other value clears bridge, which stops later local sessions from beginning.
            if (string.IsNullOrWhiteSpace(ip)
                || !IPAddress.TryParse(ip.Trim(), out address)
                || address.AddressFamily != AddressFamily.InterNetwork
                || IPAddress.Any.Equals(address) || IPAddress.IsLoopback(address))
            {
                lock (sync) { this.bridge = null; }
                ErrorLog.Notice(StringTable.GetString653());
                return;
            }

            // Without at least one secret that passes IsRealSecret, HandleSignedChannel could
            // verify nothing, so the local route stays disabled.
            int realSecrets = 0;
            foreach (string secret in DriverPorts.BridgeSecrets)
            {
                if (IsRealSecret(secret)) realSecrets++;
            }
            if (realSecrets == 0)
            {
                // Unsigned local commands would be an unauthenticated
                // input control channel; keep cloud routing only.
                lock (sync) { this.bridge = null; }
                ErrorLog.Notice(StringTable.GetString654());
                return;
            }

            lock (sync)
            {
                // One UdpClient is created on first use and reused for every frame. The target is
                // always BasePort on the bridge address.
                if (this.outbound == null) this.outbound = new UdpClient();
                this.bridge = new System.Net.IPEndPoint(address, DriverPorts.BasePort);
            }

            // The listeners start only after a bridge has been accepted, and StartListeners makes
            // any repeat call do nothing.
            StartListeners();
            ErrorLog.Notice(StringTable.GetString655() + address + StringTable.GetString656() + DriverPorts.BasePort + StringTable.GetString279() + realSecrets + StringTable.GetString657());
        }

        /// <summary>Whether the voice listeners have been started.</summary>
        internal static bool BridgeInUse
        {
            get { lock (ListenerLock) { return listenersStarted; } }
        }

        private static void StartListeners()
        {
            lock (ListenerLock)
            {
                // The flag is set before the threads start and is never cleared. Each fallback
                // port gets exactly one background thread for the life of the process, however
                // many probes call this.
                if (listenersStarted) return;
                listenersStarted = true;
                foreach (int port in DriverPorts.FallbackPorts)
                {
                    Thread listener = new Thread(new ParameterizedThreadStart(ReceiveCommands))
                    {
                        IsBackground = true,
                        Name = StringTable.GetString658() + port
                    };
                    listener.Start(port);
                }
            }
        }
        public bool ReadyToBeginVoiceSession
        {
            get { lock (sync) { return ready; } }
        }

        public event EventHandler<ValueEventArgs<bool>> ReadyToBeginVoiceSessionChanged;

        public void BeginVoiceSession()
        {
            if (!LicenseGateway.ValidateKey(StringTable.GetString659()))
            {
                return;
            }

            // The mode is chosen once, by whether an API key is stored at Begin time, and stays
            // fixed for the session.
            bool useCloud = GroqApiKeyStore.GetApiKey() != null;

            lock (sync)
            {
                if (this.disposed || !this.ready)
                {
                    return;
                }

                // A local session needs a bridge. Without one, Begin logs a notice and leaves
                // ready true, so no session opens.
                if (!useCloud && this.bridge == null)
                {
                    ErrorLog.Notice(StringTable.GetString660());
                    return;
                }

                this.ready = false;
                this.packets = 0;
                this.totalBytes = 0;
                this.seq = 0;
                this.networkFailures = 0;
                // Interlocked keeps sids distinct across probe instances that begin at the same
                // time. The int result is cast to uint for the frame header and for comparisons.
                this.sid = (uint)Interlocked.Increment(ref TsrVoiceProbe.sidCounter);
                this.cloud = useCloud;

                if (useCloud)
                {
                    this.opus = new List<byte[]>();
                    this.opusBytes = 0;
                    this.beganUtc = DateTime.UtcNow;
                }
                else
                {
                    // The B frame opens the session on the bridge with seq 0 and no payload. It is
                    // sent while sync is held, so it cannot interleave with D frames.
                    this.SendFrame('B', this.sid, 0, null);
                }

                ErrorLog.Notice(StringTable.GetString661() + this.sid + (useCloud ? StringTable.GetString662() : StringTable.GetString137()));
            }

            // The event is raised after sync is released, so handlers run without the probe's lock
            // held.
            this.NotifyReady(false);
        }

        public void SendVoiceData(byte[] audio)
        {
            // Null or empty audio is ignored entirely and is not counted.
            if (audio == null || audio.Length == 0)
            {
                return;
            }

            lock (sync)
            {
                if (this.disposed || this.ready)
                {
                    return;
                }

                this.packets++;
                this.totalBytes += audio.Length;
                this.seq++;

                // Only the first packet's size is logged, to keep the log short during a session.
                if (this.packets == 1)
                {
                    ErrorLog.Notice(StringTable.GetString663() + audio.Length + StringTable.GetString664());
                }

                if (this.cloud)
                {
                    // Cloud sessions keep the audio for recognition at End.
                    this.KeepCloudPacket(audio);
                }
                else
                {
                    this.SendFrame('D', this.sid, this.seq, audio);
                }
            }
        }

        public void EndVoiceSession()
        {
            uint endSid;
            List<byte[]> toRecognize = null;

            lock (sync)
            {
                // A second End, or an End without a Begin, finds ready true and does nothing.
                if (this.disposed || this.ready)
                {
                    return;
                }

                endSid = this.sid;

                if (this.cloud)
                {
                    toRecognize = this.opus;
                    this.opus = null;
                }
                else
                {
                    this.SendFrame('E', this.sid, this.seq, null);
                }

                // The end time opens the 120-second window in which a signed bridge command for
                // this sid is accepted.
                this.lastEndedUtc = DateTime.UtcNow;
                this.ready = true;

                ErrorLog.Notice(StringTable.GetString665() + this.packets + StringTable.GetString666() + this.totalBytes + StringTable.GetString667() + this.networkFailures + StringTable.GetString668() + this.sid);
            }

            this.NotifyReady(true);

            // Off the session thread: a cloud round trip can take
            // seconds, and later sessions must still be able to begin.
            if (toRecognize != null && toRecognize.Count > 0)
            {
                // The worker captures endSid and the list taken under the lock. A session that
                // begins meanwhile therefore cannot change which audio is recognized or which sid
                // is deduplicated.
                Thread worker = new Thread(delegate() { this.RecognizeInCloud(endSid, toRecognize); });
                worker.IsBackground = true;
                worker.Name = StringTable.GetString669();
                worker.Start();
            }
        }

        /// <summary>Keep one raw packet inside the retention caps.</summary>
        private void KeepCloudPacket(byte[] raw)
        {
            // A packet for which StripTocHeader returns null is skipped and is not counted toward
            // the caps.
            byte[] body = OggOpusWriter.StripTocHeader(raw);
            if (body == null)
            {
                return;
            }
            // The caps are checked per packet. For example, with 1,999,900 bytes kept, a 200-byte
            // body is dropped, but a later 100-byte body still fits. Once 25 seconds have passed
            // since Begin, every later packet is dropped.
            if (this.opus.Count >= MaxCloudPackets
                || this.opusBytes + body.Length > MaxCloudBytes
                || DateTime.UtcNow.Subtract(this.beganUtc).TotalSeconds > MaxCloudSeconds)
            {
                return;
            }
            this.opus.Add(body);
            this.opusBytes += body.Length;
        }

        /// <summary>Worker entry: freeze the per-device route, recognize.</summary>
        private void RecognizeInCloud(uint sid, List<byte[]> packets)
        {
            // Route is read once, so a route change during recognition does not affect this
            // session. The same object is given to Use and to Recognize.
            VoiceRoute frozen = this.Route ?? VoiceRoute.Default;
            using (VoiceRoute.Use(frozen))
            {
                this.Recognize(sid, packets, frozen);
            }
        }

        /// <summary>
        /// Cloud recognition: wrap the kept packets into one audio
        /// stream, transcribe it, resolve the reply and route it at most
        /// once per session.
        /// </summary>
        private void Recognize(uint sid, List<byte[]> packets, VoiceRoute route)
        {
            try
            {
                // The key is read again on the worker. If it was removed after Begin, the session
                // only logs and ends.
                string credentials = GroqApiKeyStore.GetApiKey();
                byte[] audio = OggOpusWriter.BuildOggStream(OggOpusWriter.PadPackets(packets, MarginBeforeMs, MarginAfterMs));

                if (credentials == null || audio == null)
                {
                    AppLog.Info(StringTable.GetString670() + sid + StringTable.GetString4() + (credentials == null ? StringTable.GetString672() : StringTable.GetString671()));
                    return;
                }

                DateTime tx = DateTime.UtcNow;
                string detail;
                string transcript = GroqClient.TranscribeAudio(audio, credentials, out detail);
                // The elapsed time covers only the first transcription call, not reply resolution
                // or routing.
                int elapsedMs = (int)DateTime.UtcNow.Subtract(tx).TotalMilliseconds;

                if (transcript == null)
                {
                    AppLog.Error(StringTable.GetString670() + sid + StringTable.GetString673() + elapsedMs + StringTable.GetString674() + detail);
                    return;
                }

                // Transcripts of up to 80 characters are logged whole. Longer ones become their
                // first 77 characters followed by a fixed suffix.
                string spoke = transcript.Length <= 80
                    ? transcript
                    : transcript.Substring(0, 77) + StringTable.GetString516();

                // The delegate re-runs transcription on the same audio with two further fixed
                // arguments. It runs only if the resolver invokes it.
                ReplyResolver.ReplyContext result = ReplyResolver.BuildReplyContext(transcript, route.Apps, credentials,
                    () =>
                    {
                        string ignored;
                        return GroqClient.TranscribeAudio(audio, credentials, StringTable.GetString1106(), StringTable.GetString1107(), out ignored);
                    });
                AppLog.Info(StringTable.GetString670() + sid + StringTable.GetString675() + spoke + StringTable.GetString676() + elapsedMs + StringTable.GetString677() + result.Log);

                ReplyResolver.ResolvedAnswer act = result.Answer;
                if (act == null) return;

                lock (sync)
                {
                    // Guards against late replies. If session 8 has already been routed, by a
                    // signed command or by its own cloud reply, a reply for session 7 that
                    // finishes later is dropped.
                    if (this.disposed || sid <= this.lastDispatchedSid)
                    {
                        AppLog.Info(StringTable.GetString670() + sid + StringTable.GetString678());
                        return;
                    }
                    this.lastDispatchedSid = sid;
                }

                // Routing runs outside sync, so a slow route does not block sessions or
                // signed-command handling.
                bool fired = VoiceRouter.RouteVoiceCommandOn(route, act, new object[] { this, this.Driver });
                AppLog.Info(StringTable.GetString679() + act.Kind + StringTable.GetString53() + act.Value + StringTable.GetString243() + fired);
            }
            catch (Exception exception)
            {
                // Any failure is logged here and ends the worker, so exceptions never escape the
                // background thread.
                AppLog.Error(StringTable.GetString670() + sid + StringTable.GetString680() + exception.Message);
            }
        }

        private void SendFrame(char type, uint sid, uint seq, byte[] raw)
        {
            // Called only while sync is held, by Begin, SendVoiceData and End. A failure is
            // counted and the frame dropped, and the session carries on.
            if (this.outbound == null || this.bridge == null)
            {
                this.networkFailures++;
                return;
            }

            int rawLength = raw == null ? 0 : raw.Length;

            if (rawLength > 1200)
            {
                this.networkFailures++;
                return;
            }

            // The frame layout is a 4-byte ASCII tag, 1 type byte, sid at bytes 5–8, seq at bytes
            // 9–12, then the payload, for a 13-byte header.
            byte[] frame = new byte[13 + rawLength];

            frame[0] = (byte)'T';
            frame[1] = (byte)'S';
            frame[2] = (byte)'V';
            frame[3] = (byte)'1';
            frame[4] = (byte)type;

            for (int index = 0; index < 4; index++)
            {
                // Both numbers are written little-endian. For example, sid 258 becomes bytes 02 01
                // 00 00.
                frame[5 + index] = (byte)(sid >> (8 * index));
                frame[9 + index] = (byte)(seq >> (8 * index));
            }

            if (raw != null)
            {
                Buffer.BlockCopy(raw, 0, frame, 13, rawLength);
            }

            try
            {
                this.outbound.Send(frame, frame.Length, this.bridge);
            }
            catch (Exception)
            {
                this.networkFailures++;
            }
        }

        private static void ReceiveCommands(object state)
        {
            // Each thread owns one port and loops forever. A bind failure is logged once and then
            // retried every 15 seconds until the port is free.
            int port = (int)state;
            bool reportedBusy = false;
            UdpClient listener = null;

            while (true)
            {
                if (listener == null)
                {
                    try
                    {
                        listener = new UdpClient(port);
                        ErrorLog.Notice(StringTable.GetString681() + port);
                    }
                    catch (Exception exception)
                    {
                        if (!reportedBusy)
                        {
                            ErrorLog.Notice(StringTable.GetString682() + port + StringTable.GetString683() + exception.Message + StringTable.GetString684());
                        }

                        reportedBusy = true;
                        Thread.Sleep(ListenerRetryMs);
                        continue;
                    }
                }

                try
                {
                    System.Net.IPEndPoint source = new System.Net.IPEndPoint(IPAddress.Any, 0);
                    byte[] datagram = listener.Receive(ref source);

                    // Datagrams shorter than 10 bytes or longer than 300 bytes are ignored before
                    // any decoding.
                    if (datagram == null || datagram.Length > 300 || datagram.Length < 10)
                    {
                        continue;
                    }

                    string line = Encoding.ASCII.GetString(datagram);

                    // The probe owns parsing and allow-list validation.
                    // Snapshot the live set: instances can dispose while
                    // another probe's datagram is being handled.
                    TsrVoiceProbe[] targets;
                    lock (TsrVoiceProbe.ListenerLock)
                    {
                        // The snapshot lets probes be added or disposed while a line is being
                        // handled, without holding ListenerLock during HMAC work or routing.
                        targets = LiveProbes.ToArray();
                    }
                    foreach (TsrVoiceProbe probe in targets)
                    {
                        probe.HandleSignedChannel(source.Address, line);
                    }
                }
                catch (Exception exception)
                {
                    ErrorLog.Error(StringTable.GetString685() + exception.Message);
                    // After a receive error the same socket is kept and the loop pauses 1 second
                    // before trying again.
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Validate and act on one HMAC-SHA256 signed line. Only lines
        /// from the configured bridge address are parsed.
        /// </summary>
        private void HandleSignedChannel(IPAddress from, string line)
        {
            lock (sync)
            {
                // Each probe handles only lines whose source address equals its own bridge. A
                // probe with no bridge ignores every line.
                if (this.bridge == null || !from.Equals(this.bridge.Address))
                {
                    return;
                }
            }

            // A valid line has exactly four '|'-separated fields: a fixed tag, the sid, the
            // channel and the signature.
            string[] fields = line.Split(new char[] { '|' });

            if (fields.Length != 4 || fields[0] != StringTable.GetString686())
            {
                return;
            }

            uint commandSid;
            if (!uint.TryParse(fields[1], out commandSid))
            {
                return;
            }

            string channel = fields[2];

            // Allow-list the channel shape.
            if (!IsSafeChannel(channel))
            {
                return;
            }

            // The signed text uses the sid field exactly as received. For example, "007" and "7"
            // parse to the same sid but produce different signatures.
            string payload = StringTable.GetString687() + fields[1] + StringTable.GetString688() + channel;
            bool haveSecret = false;
            bool verified = false;

            // Every qualifying secret is tried, and a match with any one of them verifies the
            // line.
            foreach (string secret in DriverPorts.BridgeSecrets)
            {
                if (IsRealSecret(secret))
                {
                    haveSecret = true;
                    if (ConstantTimeEquals(HmacHex(secret, payload), fields[3]))
                    {
                        verified = true;
                        break;
                    }
                }
            }

            if (!haveSecret)
            {
                ErrorLog.Error(StringTable.GetString689());
                return;
            }

            if (!verified)
            {
                return;
            }

            lock (sync)
            {
                // A command is accepted only when no session is open, it names the most recent
                // sid, that sid has not been dispatched, and the session ended at most 120 seconds
                // ago.
                if (this.disposed || !this.ready || this.sid != commandSid || this.lastDispatchedSid == commandSid || DateTime.UtcNow.Subtract(this.lastEndedUtc).TotalSeconds > 120)
                {
                    return;
                }

                // A signed command wins for its sid.
                this.lastDispatchedSid = commandSid;
            }

            try
            {
                // Unlike the cloud worker, this uses the current Route at the moment the command
                // arrives.
                bool fired = VoiceRouter.RouteCommandOn(this.Route ?? VoiceRoute.Default, StringTable.GetString241() + channel);
                ErrorLog.Notice(StringTable.GetString690() + channel + StringTable.GetString243() + fired);
            }
            catch (Exception exception)
            {
                ErrorLog.Error(StringTable.GetString691() + exception.Message);
            }
        }

        private static bool IsRealSecret(string secret)
        {
            // A secret counts only if it has at least 16 characters and does not start with a
            // fixed prefix.
            return !string.IsNullOrEmpty(secret) && secret.Length >= 16 && !secret.StartsWith(StringTable.GetString474(), StringComparison.Ordinal);
        }

        /// <summary>Uppercase and collapse spaces before shaping.</summary>
        internal static string NormalizeChannel(string text)
        {
            string channel = (text ?? string.Empty)
                .Trim()
                .ToUpperInvariant();
            // Replace runs in a loop because a single pass can leave new occurrences of the search
            // string; the loop ends when none remain. The result must still pass IsSafeChannel, or
            // null is returned.
            while (channel.Contains(StringTable.GetString692()))
            {
                channel = channel.Replace(StringTable.GetString692(), StringTable.GetString53());
            }
            return IsSafeChannel(channel) ? channel : null;
        }

        private static bool IsSafeChannel(string s)
        {
            // A channel has 1 to 32 characters, starts with A–Z or a digit, and uses only A–Z,
            // digits, space, '&', '-' and '.'. Lowercase is rejected, so "HBO 2" passes but "hbo"
            // and "-HBO" fail.
            if (string.IsNullOrEmpty(s) || s.Length > 32 || (!(s[0] >= 'A' && s[0] <= 'Z') && !(s[0] >= '0' && s[0] <= '9')))
            {
                return false;
            }
            foreach (char c in s)
            {
                bool ok = (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') ||
                    c == ' ' || c == '&' || c == '-' || c == '.';
                if (!ok) return false;
            }
            return true;
        }

        private static string HmacHex(string secret, string value)
        {
            // The key and the message are both encoded as UTF-8. The 32-byte digest becomes 64
            // characters, each byte formatted with a fixed format string.
            using (System.Security.Cryptography.HMACSHA256 hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                byte[] digest = hmac.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder hex = new StringBuilder(digest.Length * 2);
                foreach (byte part in digest)
                {
                    hex.Append(part.ToString(StringTable.GetString91()));
                }
                return hex.ToString();
            }
        }

        private static bool ConstantTimeEquals(string expected, string provided)
        {
            // A length mismatch returns at once. For equal lengths every character is XORed and
            // ORed into the accumulator, so all positions are examined; "abc" against "abd" leaves
            // 7, which gives false.
            if (expected.Length != provided.Length)
            {
                return false;
            }

            int difference = 0;

            for (int index = 0; index < expected.Length; index++)
            {
                difference |= expected[index] ^ provided[index];
            }

            return difference == 0;
        }

        private void NotifyReady(bool ready)
        {
            // Copying the handler first means that Dispose clearing the event between the null
            // check and the call cannot cause a null invocation.
            EventHandler<ValueEventArgs<bool>> handler = this.ReadyToBeginVoiceSessionChanged;

            if (handler != null)
            {
                handler(this, new ValueEventArgs<bool>(ready));
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                // Setting ready and disposed under sync makes later session calls and signed
                // commands return early.
                this.disposed = true;
                this.ready = true;
            }

            try
            {
                if (this.outbound != null) this.outbound.Close();
            }
            catch { }

            lock (ListenerLock)
            {
                LiveProbes.Remove(this);
            }

            this.ReadyToBeginVoiceSessionChanged = null;
        }
    }
}
