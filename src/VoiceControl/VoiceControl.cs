/*
 * Hosts the driver's console commands, its license setup and the static bridge between incoming
 * route messages and VoiceRoute. ConsoleRegistrar registers three programmer-level commands,
 * retrying every 30 seconds until all are added or 20 attempts are spent. Their handlers manage
 * the saved API key, resolve and route spoken requests, and report or change channel and pairing
 * state. LicenseGateway builds one LicenseManager on first use and gives it the LAN MAC address, a
 * request sender, logging and file access. VoiceRouteBridge validates claim and power messages
 * before passing them on, reads VoiceRoute.Current for callers, and installs the hooks VoiceRoute
 * uses to log and persist its last box.
 */
using System;
using System.Text;
using Crestron.RAD.Drivers.CableBoxes;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using TextResources;

namespace VoiceControl
{
    internal static class ConsoleRegistrar
    {
        /// <summary>
        /// Attempt 1 runs at Start, and later attempts run every 30000 ms, up to 20 in all.
        /// </summary>
        private const int RetryMs = 30000;
        private const int MaxAttempts = 20;
        /// <summary>
        /// Each flag records a command already added, so retries add only the missing ones.
        /// </summary>
        private static bool _keyCommandAdded;
        private static bool _askCommandAdded;
        private static bool _tuneCommandAdded;
        private static int _attempts;
        private static CTimer _retryTimer;

        internal static void Start()
        {
            lock (SyncRoot)
            {
                // Any earlier attempt means registration is under way or done, so later calls do
                // nothing.
                if (_attempts > 0)
                {
                    return;
                }
            }
            TryRegister(null);
        }

        private static void TryRegister(object state)
        {
            string report;
            lock (SyncRoot)
            {
                // Counted inside the lock so the retry limit and the report use this attempt's
                // number.
                _attempts++;
                bool allAdded, retry;
                // One try covers all three adds, so an exception skips the remaining commands for
                // this attempt; the next attempt tries them again.
                try
                {
                    if (!_keyCommandAdded)
                    {
                        _keyCommandAdded = CrestronConsole.AddNewConsoleCommand(HandleKeyCommand,
                            StringTable.GetString872(), StringTable.GetString873(),
                            ConsoleAccessLevelEnum.AccessProgrammer, true);
                    }
                    if (!_askCommandAdded)
                    {
                        _askCommandAdded = CrestronConsole.AddNewConsoleCommand(HandleAskCommand,
                            StringTable.GetString874(), StringTable.GetString875(),
                            ConsoleAccessLevelEnum.AccessProgrammer, true);
                    }
                    if (!_tuneCommandAdded)
                    {
                        _tuneCommandAdded = CrestronConsole.AddNewConsoleCommand(HandleTuneCommand,
                            StringTable.GetString876(), StringTable.GetString877(),
                            ConsoleAccessLevelEnum.AccessProgrammer, true);
                    }
                }
                catch (Exception any)
                {
                    AppLog.Error(StringTable.GetString878() + any.Message);
                }
                allAdded = _keyCommandAdded && _askCommandAdded && _tuneCommandAdded;
                // Example: with a command still missing, attempts 1 to 19 schedule another. At
                // attempt 20, 20 < 20 is false and retrying stops.
                retry = !allAdded && _attempts < MaxAttempts;
                if (retry)
                {
                    // One timer is created on the first retry and re-armed with Reset afterwards.
                    if (_retryTimer == null)
                    {
                        _retryTimer = new CTimer(TryRegister, RetryMs);
                    }
                    else
                    {
                        _retryTimer.Reset(RetryMs);
                    }
                }
                // Logged only on the first attempt, on success or when giving up, so the retries
                // in between stay silent. A success after retries adds the attempt count.
                report = _attempts == 1 || allAdded || !retry
                    ? StringTable.GetString879()
                        + (_keyCommandAdded ? StringTable.GetString881() : StringTable.GetString880())
                        + StringTable.GetString882()
                        + (_askCommandAdded ? StringTable.GetString881() : StringTable.GetString880())
                        + StringTable.GetString883()
                        + (_tuneCommandAdded ? StringTable.GetString881() : StringTable.GetString880())
                        + (allAdded
                            ? (_attempts > 1 ? StringTable.GetString886() + _attempts + StringTable.GetString20() : string.Empty)
                            : (retry ? StringTable.GetString885() : StringTable.GetString884()))
                    : null;
            }
            // Logged after leaving SyncRoot.
            if (report != null)
            {
                AppLog.Info(report);
            }
        }

        private static void HandleKeyCommand(string args)
        {
            // Empty or missing args shows the stored key. The StringTable.GetString25() keyword,
            // in any case, deletes the key. Any other text is treated as a new key.
            string key = (args ?? string.Empty).Trim();
            string reply;
            try
            {
                if (key.Equals(StringTable.GetString25(), StringComparison.OrdinalIgnoreCase))
                {
                    GroqApiKeyStore.DeleteKeyFile();
                    reply = StringTable.GetString887() + GroqApiKeyStore.GetKeyStatusLine() + StringTable.GetString280();
                }
                else
                {
                    string detail;
                    if (key.Length > 0)
                    {
                        // A key failing the format check is refused without a network call.
                        if (!GroqApiKeyStore.IsValidKey(key))
                        {
                            reply = StringTable.GetString888();
                        }
                        else
                        {
                            int status = GroqClient.TestConnection(key, out detail);
                            // Only a 401 blocks saving. Any other status, including a failed
                            // connection, still saves the key and shows the detail, with success
                            // text only for 200.
                            if (status == 401)
                            {
                                reply = detail + StringTable.GetString889();
                            }
                            else
                            {
                                GroqApiKeyStore.WriteKeyFile(key);
                                reply = StringTable.GetString890() + GroqApiKeyStore.GetKeyStatusLine() + StringTable.GetString891()
                                    + (status == 200 ? detail + StringTable.GetString280() : StringTable.GetString892() + detail);
                            }
                        }
                    }
                    else
                    {
                        string saved = GroqApiKeyStore.GetApiKey();
                        if (saved == null)
                        {
                            reply = StringTable.GetString893() + GroqApiKeyStore.GetKeyStatusLine() + StringTable.GetString894();
                        }
                        else
                        {
                            // The status is ignored here; only the detail text is shown.
                            GroqClient.TestConnection(saved, out detail);
                            reply = StringTable.GetString895() + GroqApiKeyStore.GetKeyStateMessage() + StringTable.GetString891()
                                + detail + StringTable.GetString280();
                        }
                    }
                }
            }
            catch (Exception any)
            {
                reply = StringTable.GetString896() + any.Message;
            }
            // Every outcome, errors included, is echoed to the console and logged.
            CrestronConsole.ConsoleCommandResponse(reply + StringTable.GetString512());
            AppLog.Info(StringTable.GetString897() + reply);
        }

        private static void HandleTuneCommand(string args)
        {
            string reply;
            try
            {
                reply = RunTuneCommand((args ?? string.Empty).Trim());
            }
            catch (Exception any)
            {
                reply = StringTable.GetString898() + any.Message;
            }
            CrestronConsole.ConsoleCommandResponse(reply + StringTable.GetString512());
            AppLog.Info(StringTable.GetString899() + reply);
        }

        private static string RunTuneCommand(string args)
        {
            // Keywords are compared in upper case, while args keeps its case for channel names and
            // codes.
            string upper = args.ToUpperInvariant();
            if (upper == StringTable.GetString900() || upper == StringTable.GetString520())
            {
                return StringTable.GetString901()
                    + (ReplyResolver.GetPlatformHint(AppCatalog.Latest) ?? StringTable.GetString139())
                    + StringTable.GetString902();
            }
            string problem;
            LoungePairing.ScreenStatus screen;
            // Empty args or this keyword produce a status report. It covers the platform hint, the
            // live TV setting, channel counts, lineup status, VoiceRoute.Describe, and either the
            // paired screen or the reason none was found.
            if (args.Length == 0 || upper == StringTable.GetString711())
            {
                screen = LoungePairing.FindScreenStatus(out problem);
                return StringTable.GetString903()
                    + (ReplyResolver.GetPlatformHint(AppCatalog.Latest) ?? StringTable.GetString139())
                    + StringTable.GetString904() + LiveTvRouter.GetLiveTvSetting()
                    + StringTable.GetString905() + ChannelStore.ChannelCount
                    + StringTable.GetString906()
                    + (ChannelStore.FileChannelCount == 0
                        ? StringTable.GetString137()
                        : StringTable.GetString177() + ChannelStore.FileChannelCount + StringTable.GetString907())
                    + StringTable.GetString891() + LineupService.BuildStatusText()
                    + StringTable.GetString908() + VoiceRoute.Describe()
                    + StringTable.GetString891()
                    + (screen == null
                        ? StringTable.GetString912() + problem
                        : StringTable.GetString909()
                            + (ChannelStore.GetChannelName(screen.PairedScreenId) ?? StringTable.GetString910())
                            + StringTable.GetString177() + screen.PairedScreenId
                            + StringTable.GetString911() + LoungePairing.DescribeScreenStatus(screen));
            }
            if (upper == StringTable.GetString913())
            {
                // A refresh is requested only when LineupService.IsRemoteServer is true. Otherwise
                // the current lineup status is returned.
                if (!LineupService.IsRemoteServer())
                {
                    return StringTable.GetString914() + LineupService.BuildStatusText();
                }
                LineupService.RequestRefresh();
                return StringTable.GetString915();
            }
            if (upper.StartsWith(StringTable.GetString916(), StringComparison.Ordinal))
            {
                // Takes the original text after its first six characters, keeping the caller's
                // case, and maps that channel to the paired screen's id.
                string channel = args.Substring(6).Trim();
                screen = LoungePairing.FindScreenStatus(out problem);
                if (screen == null)
                {
                    return StringTable.GetString917() + problem;
                }
                ChannelStore.SetChannel(channel, screen.PairedScreenId);
                return StringTable.GetString918() + channel + StringTable.GetString919()
                    + screen.PairedScreenId + StringTable.GetString280();
            }
            string lookupProblem;
            // A channel found by name resolves to its id through AltName. Failing that, text that
            // is a valid pairing code is used as it stands. Otherwise the reply names the lookup
            // problem.
            ChannelLookup.ChannelEntry entry = ChannelStore.LookupChannel(args, out lookupProblem);
            string target = entry != null
                ? ChannelStore.GetChannelId(entry.AltName)
                : LoungePairing.IsValidPairingCode(args) ? args : null;
            if (target == null)
            {
                return StringTable.GetString176() + args + StringTable.GetString920() + lookupProblem + StringTable.GetString921();
            }
            // The reply names the device of VoiceRoute.Current, the route of the running work or
            // Default.
            VoiceRouter.RouteDirect(target);
            return StringTable.GetString922() + (entry != null ? entry.AltName : target)
                + StringTable.GetString923() + VoiceRouteBridge.CurrentDeviceName() + StringTable.GetString924();
        }

        private static void HandleAskCommand(string args)
        {
            string reply;
            try
            {
                // With no answer, the reply is the resolver's log. Otherwise the answer is routed
                // with an empty object array, and the reply shows its kind, value, log and whether
                // routing succeeded. This reply goes only to the console.
                ReplyResolver.ReplyContext context = ReplyResolver.BuildReplyContext(args ?? string.Empty,
                    AppCatalog.Latest, GroqApiKeyStore.GetApiKey(), null);
                ReplyResolver.ResolvedAnswer answer = context.Answer;
                if (answer == null)
                {
                    reply = StringTable.GetString925() + context.Log + StringTable.GetString280();
                }
                else
                {
                    bool routed = VoiceRouter.RouteVoiceCommand(answer, Array.Empty<object>());
                    reply = answer.Kind + StringTable.GetString53() + answer.Value + context.Log
                        + StringTable.GetString926() + (routed ? StringTable.GetString928() : StringTable.GetString927());
                }
            }
            catch (Exception any)
            {
                reply = StringTable.GetString929() + any.Message;
            }
            CrestronConsole.ConsoleCommandResponse(reply + StringTable.GetString512());
        }

        private static readonly object SyncRoot = new object();
    }

    internal static class LicenseGateway
    {
        internal const string LicenseKeyName = "licenseKey";
        private const string ApiBase = "https://api.polar.sh";
        private const string OrganizationId = "<polar-organization-id>";
        private const string ProductId = "<polar-product-id>";
        private const string ProductName = "CleanAppleTVoice";
        /// <summary>
        /// Created once under SyncRoot and shared by every wrapper below.
        /// </summary>
        private static LicenseManager _manager;

        internal static LicenseManager GetLicenseManager()
        {
            lock (SyncRoot)
            {
                if (_manager == null)
                {
                    CachedFileStore.ResolveCachedCopy(StringTable.GetString119(),
                        LicenseManager.C(StringTable.GetString930()), null);
                    LicenseManager.km options = new LicenseManager.km();
                    options.mm = StringTable.GetString930();
                    options.a = StringTable.GetString931();
                    options.B = StringTable.GetString932();
                    options.b = StringTable.GetString933();
                    options.C = StringTable.GetString934();
                    options.c = StringTable.GetString935();
                    options.mn = LicenseManager.A(typeof(LicenseGateway).Assembly);
                    options.D = StringTable.GetString119();
                    // The manager gets the MAC lookup, the request sender, both log levels and the
                    // cached file helpers as delegates.
                    options.mo = GetMachineId;
                    options.mp = PostLicenseRequest;
                    options.mq = AppLog.Info;
                    options.mr = AppLog.Error;
                    options.mv = CachedFileStore.ReadAllText;
                    options.mw = CachedFileStore.WriteAllText;
                    options.mx = CachedFileStore.DeleteIfExists;
                    _manager = new LicenseManager(options);
                }
                return _manager;
            }
        }

        /// <summary>
        /// Each of these four wrappers forwards to the shared manager, building it first if needed.
        /// </summary>
        internal static void ActivateLicense(string key)
        {
            GetLicenseManager().mk(key);
        }

        internal static void RefreshLicense()
        {
            GetLicenseManager().c();
        }

        internal static bool ValidateKey(string key)
        {
            return GetLicenseManager().A(key);
        }

        internal static string GetLicenseStatus()
        {
            return GetLicenseManager().C();
        }

        private static string GetMachineId()
        {
            // Reads the MAC address of the Ethernet LAN adapter through the platform helper.
            short adapterId = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);
            return CrestronEthernetHelper.GetEthernetParameter(
                CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, adapterId);
        }

        private static LicenseManager.kl PostLicenseRequest(string url, string body)
        {
            int status;
            string responseBody, error;
            // The body is sent as UTF-8. The status, response body and error from the send are
            // copied into the returned value whatever the outcome.
            WebClientHelper.TrySendWithFallback(StringTable.GetString482(), url, StringTable.GetString936(),
                StringTable.GetString494(), StringTable.GetString494(), Encoding.UTF8.GetBytes(body), 15, false,
                out status, out responseBody, out error);
            LicenseManager.kl reply = default(LicenseManager.kl);
            reply.A = status;
            reply.ml = responseBody;
            reply.a = error;
            return reply;
        }

        private static readonly object SyncRoot = new object();
    }

    internal static class VoiceRouteBridge
    {
        /// <summary>
        /// Shared with VoiceRoute; these are the only ports ClaimRoute and AnnouncePower accept.
        /// </summary>
        internal const int AppleTvPort = 46320;
        internal const int ShieldPort = 46330;
        internal const string YouTubeTvPackageName = "com.google.android.youtube.tvunplugged";
        /// <summary>
        /// Longer box ids are cut to their first 64 characters.
        /// </summary>
        private const int BoxIdMax = 64;
        private static bool _bridged;
        /// <summary>
        /// Each Current accessor reads VoiceRoute.Current, so the answer follows the route of the
        /// running work, or Default when there is none.
        /// </summary>
        internal static int CurrentPort()
        {
            return VoiceRoute.Current.Port;
        }
        internal static bool CurrentIsShield()
        {
            return VoiceRoute.Current.IsShield;
        }
        internal static string CurrentDeviceName()
        {
            return VoiceRoute.Current.DeviceName;
        }
        internal static string CurrentDriverName()
        {
            return VoiceRoute.Current.DriverName;
        }
        internal static string CurrentBoxLabel()
        {
            return CurrentIsShield() ? StringTable.GetString727() : StringTable.GetString726();
        }
        internal static string ClaimRoute(string portText, string boxId)
        {
            int port;
            // Any port other than the two known ones is refused before VoiceRoute sees it.
            if (!Int32.TryParse(portText, out port) || (port != AppleTvPort && port != ShieldPort))
            {
                return StringTable.GetString957();
            }
            string id = (boxId ?? string.Empty).Trim();
            if (id.Length > BoxIdMax)
            {
                id = id.Substring(0, BoxIdMax);
            }
            // A blank id becomes null so it matches boxes reported without an id.
            string own = VoiceRoute.OnClaim(port, id.Length == 0 ? null : id);
            // Backoff for the port is cleared on every accepted claim, matched or queued.
            VoiceRouter.ClearBackoff(port);
            // The Box built here is only for the log line; its empty-to-null id rule still
            // applies.
            AppLog.Info(StringTable.GetString958() + new VoiceRoute.Box(port, id, DateTime.MinValue)
                + StringTable.GetString268() + own);
            return StringTable.GetString959() + port + StringTable.GetString960();
        }
        internal static string AnnouncePower(string portText, string boxId)
        {
            int port;
            if (!Int32.TryParse(portText, out port) || (port != AppleTvPort && port != ShieldPort))
            {
                return StringTable.GetString957();
            }
            string id = (boxId ?? string.Empty).Trim();
            if (id.Length > BoxIdMax)
            {
                id = id.Substring(0, BoxIdMax);
            }
            // Returns the powered instance's name, or null when the notice was only queued.
            string udp = VoiceRoute.OnPowerNotice(port, id.Length == 0 ? null : id);
            if (udp == null)
            {
                return StringTable.GetString961() + port + StringTable.GetString960();
            }
            // Unlike ClaimRoute, backoff is cleared only when an instance matched.
            VoiceRouter.ClearBackoff(port);
            return StringTable.GetString961() + port + StringTable.GetString962() + udp;
        }
        internal static void InstallHooks()
        {
            // Runs once; later calls leave the hooks as they are.
            lock (SyncRoot)
            {
                if (_bridged)
                {
                    return;
                }
                _bridged = true;
            }
            CachedFileStore.MessageSink = AppLog.Info;
            VoiceRoute.Log = AppLog.Info;
            VoiceRoute.SaveLast = SaveRemembered;
            // VoiceRoute reads the remembered box lazily, so its first access after this loads it.
            VoiceRoute.LoadLast = LoadRemembered;
        }
        private static string RememberedPath()
        {
            // The path is resolved again on each call.
            return CachedFileStore.ResolveCachedCopy(StringTable.GetString119(), StringTable.GetString956(), null);
        }
        private static string LoadRemembered()
        {
            try
            {
                if (!File.Exists(RememberedPath()))
                {
                    return null;
                }
                // Only the first two lines are read, trimmed and joined with
                // StringTable.GetString89(). A missing line counts as empty.
                using (StreamReader reader = new StreamReader(RememberedPath(), Encoding.UTF8))
                {
                    string port = reader.ReadLine();
                    if (port == null)
                    {
                        port = string.Empty;
                    }
                    string id = reader.ReadLine() ?? string.Empty;
                    return port.Trim() + StringTable.GetString89() + id.Trim();
                }
            }
            catch (Exception any)
            {
                // A read error gives null, as a missing file does, and LoadLocked treats both as
                // nothing remembered.
                AppLog.Error(StringTable.GetString954() + any.Message);
                return null;
            }
        }
        private static void SaveRemembered(string text)
        {
            try
            {
                string path = RememberedPath();
                CachedFileStore.EnsureDirectory(path);
                // Overwrites the whole file with the given text after making sure its directory
                // exists. Failures are logged, not thrown.
                using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
                {
                    writer.Write(text);
                }
            }
            catch (Exception any)
            {
                AppLog.Error(StringTable.GetString963() + any.Message);
            }
        }

        private static readonly object SyncRoot = new object();
    }
}
