/*
 * Resolves a spoken query into a ResolvedAnswer through a fixed cascade. The cascade tries exact
 * service aliases, then an installed-app name lookup, then a channel lookup whose source depends
 * on the platform hint, then the schedule service. After that it makes a quick chat call and, when
 * needed, a grounded research call with model fallback and a cross-call reply cache.
 * BuildReplyContext is the entry point and may call a caller-supplied delegate for a second
 * transcription, either before the first pass or after a pass that found nothing. Every step
 * appends to one StringBuilder, which ends up in ReplyContext.Log. Chat replies become ActionReply
 * objects through ExtractActionReply and are mapped to answers by ConvertActionReply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using TextResources;

namespace VoiceControl
{
    /// <summary>
    /// Turns a spoken question into the channel, app, service or web link the control system
    /// should act on, using the channel lineup, the installed apps, the schedule service and,
    /// when those do not settle it, the chat service.
    /// </summary>
    static internal class ReplyResolver
    {
        internal const string SmallModelName = "openai/gpt-oss-20b";
        internal const string LargeModelName = "openai/gpt-oss-120b";
        internal const string AttTvAppId = "com.att.tv";
        internal const string YouTubeUnpluggedAppId = "com.google.ios.youtubeunplugged";
        internal const string YouTubeTvKeyword = "youtubetv";
        /// <summary>
        /// The quick limit applies only to the first, non-research chat call. The research limit
        /// applies to each research attempt and to the sports recheck.
        /// </summary>
        private const int QuickTimeoutSeconds = 10;
        private const int ResearchTimeoutSeconds = 30;
        internal const string NetflixAppId = "com.netflix.Netflix";

        /// <summary>
        /// Reads each app line as a tab-separated id and name, with a null list treated as empty.
        /// It sets two flags from the ids found and lets LiveTvRouter turn them into the platform
        /// string that later steps compare against.
        /// </summary>
        static internal string GetPlatformHint(IList<string> apps)
        {
            bool hasLiveApp = false;
            bool hasAltApp = false;
            foreach (string line in apps ?? new string[0])
            {
                string id = AppId(line);
                if (id == StringTable.GetString146())
                {
                    hasLiveApp = true;
                }
                if (id == StringTable.GetString726() || id == StringTable.GetString727())
                {
                    hasAltApp = true;
                }
            }
            // On the device where CurrentIsShield is true, the first app counts as absent even
            // when it is installed, so the router only ever sees the second flag there.
            if (VoiceRouteBridge.CurrentIsShield())
            {
                hasLiveApp = false;
            }
            return LiveTvRouter.ResolveLiveTvTarget(hasLiveApp, hasAltApp);
        }

        /// <summary>
        /// Resolves a spoken query into an answer, asking for a second transcription when the
        /// first one is too vague or does not resolve.
        /// </summary>
        static internal ReplyContext BuildReplyContext(string query, IList<string> apps, string apiKey, Func<string> retry)
        {
            // Query always holds the text that was last resolved. A second transcription replaces
            // it only when that text is non-null and not generic.
            ReplyContext context = new ReplyContext { Query = query };
            StringBuilder log = new StringBuilder();
            string platform = GetPlatformHint(apps);
            // Ensures the retry delegate runs at most once per call: either up front for a vague
            // query or later after a pass that found nothing.
            bool retried = false;
            // Without an API key no second transcription is ever requested, even for a vague
            // query.
            if (NeedsSecondTranscription(query) && retry != null && !string.IsNullOrEmpty(apiKey))
            {
                retried = true;
                string second = InvokeRetry(retry, log);
                if (second != null && !IsTooGenericName(second))
                {
                    context.Query = second;
                }
            }
            // A generic query is never resolved. Only a log entry is written and Answer stays
            // null.
            if (IsTooGenericName(context.Query))
            {
                log.Append(StringTable.GetString728());
            }
            else
            {
                bool chatFailed = ResolveInto(context, platform, apps, apiKey, log);
                // The late retry needs all of these: nothing was found, the chat service was
                // reachable, no earlier retry, and a delegate and key. The new text must also
                // differ after NormalizeWords, so "abc-2" and "ABC 2" (both "ABC 2") do not
                // trigger a rerun.
                if (context.Answer == null && !chatFailed && !retried && retry != null && !string.IsNullOrEmpty(apiKey))
                {
                    string second = InvokeRetry(retry, log);
                    if (second != null && !IsTooGenericName(second) && NormalizeWords(second) != NormalizeWords(context.Query))
                    {
                        context.Query = second;
                        // The failure flag from this second pass is ignored. Only the Answer it
                        // sets matters.
                        ResolveInto(context, platform, apps, apiKey, log);
                    }
                }
            }
            context.Log = log.ToString();
            return context;
        }

        // Returns true only when the chat service could not be reached.
        private static bool ResolveInto(ReplyContext context, string platform, IList<string> apps, string apiKey, StringBuilder log)
        {
            // The steps run in order, and the first one that settles the query returns. Every
            // early return reports false, so only the two chat-failure paths below report true.
            string query = context.Query;
            string serviceKey;
            // The alias table compares ordinally against the NormalizeWords form, so a key can
            // only hit when it is already in that uppercase, single-spaced form.
            if (ServiceAliases.TryGetValue(NormalizeWords(query), out serviceKey))
            {
                log.Append(StringTable.GetString729() + serviceKey + StringTable.GetString730());
                // Each alias value is a key of ServiceTexts, so this conversion always yields a
                // service answer.
                context.Answer = ConvertActionReply(new ActionReply { Type = StringTable.GetString32(), Value = serviceKey }, platform, apps, log);
                return false;
            }
            // A recognized app name skips all channel and chat steps. The search result is used
            // even when it is null, and false is returned, so BuildReplyContext may still retry.
            string appName = ItunesLookup.ResolveAppName(query, apps);
            if (appName != null)
            {
                context.Answer = ItunesLookup.SearchItunes(appName, log);
                return false;
            }
            string matchKind;
            // One platform value selects the ChannelStore lookup. Every other value uses the
            // shared ChannelLookup instance.
            ChannelLookup.ChannelEntry channel = platform == StringTable.GetString517()
                ? ChannelStore.LookupChannel(query, out matchKind)
                : ChannelLookup.GetInstance().Lookup(query, out matchKind);
            // A weak match is dropped, but its kind is kept in matchKind with a marker prefix for
            // the log. For the alt-name kind, the alt name is added as well.
            if (channel != null && IsWeakMatch(query, channel, matchKind))
            {
                matchKind = StringTable.GetString731() + (matchKind == StringTable.GetString343() ? StringTable.GetString732() + channel.AltName : matchKind);
                channel = null;
            }
            // Only the two known platform values turn a found channel into a direct answer. Under
            // any other platform the channel is not used and the flow goes on to the schedule and
            // chat steps.
            if (channel != null && platform == StringTable.GetString518())
            {
                log.Append(StringTable.GetString729() + channel.Id.ToUpperInvariant() + StringTable.GetString177() + channel.AltName + StringTable.GetString53() + channel.Name + StringTable.GetString268() + matchKind + StringTable.GetString20());
                context.Answer = ChannelAnswer(channel);
                return false;
            }
            if (channel != null && platform == StringTable.GetString517())
            {
                context.Answer = StoredChannelAnswer(channel, matchKind, log);
                return false;
            }
            log.Append(channel == null ? StringTable.GetString734() + matchKind + StringTable.GetString20() : StringTable.GetString733());
            // Without an API key the cascade ends here with no answer. It reports no failure, and
            // BuildReplyContext cannot retry without a key anyway.
            if (string.IsNullOrEmpty(apiKey))
            {
                return false;
            }
            // Holds the normalized texts already sent to the schedule service, so the raw query,
            // its normalized channel name and any research text are each looked up at most once.
            HashSet<string> tried = new HashSet<string>(StringComparer.Ordinal);
            // The raw query is tried first, then ChannelLookup.NormalizeName's form of it. The
            // second call is skipped by the tried set when both normalize to the same words.
            context.Answer = ResolveFromSchedule(query, platform, apps, log, tried) ?? ResolveFromSchedule(ChannelLookup.NormalizeName(query), platform, apps, log, tried);
            if (context.Answer != null)
            {
                return false;
            }
            string error;
            bool grounded;
            DateTime started = DateTime.UtcNow;
            // First chat call: it uses the model named by GetString735 with the quick timeout and
            // the prompt header that lists device, lineup, platform and installed apps. The
            // research calls below pass true in the fourth argument.
            string reply = GroqClient.SendChat(StringTable.GetString735(), BuildPromptHeader(platform, apps), query, false, QuickTimeoutSeconds, apiKey, out grounded, out error);
            ActionReply action = LogChatReply(log, StringTable.GetString736(), reply, error, started);
            // A null reply means the service could not be reached. Returning true stops
            // BuildReplyContext from asking for a second transcription.
            if (reply == null)
            {
                return true;
            }
            // Research text is set in three cases. The first is a research-type action, which uses
            // its value or the query when the value is empty. The second is a service action whose
            // service has no keyword in the query. The third is a channel action that could not be
            // converted, which uses the channel name.
            string research = null;
            if (action != null && action.Type == StringTable.GetString209())
            {
                research = string.IsNullOrEmpty(action.Value) ? query : action.Value;
            }
            else if (action != null && action.Type == StringTable.GetString32() && !MatchesServiceCategory(query, action.Value))
            {
                log.Append(StringTable.GetString737());
                research = query;
            }
            else if (action != null)
            {
                context.Answer = ConvertActionReply(action, platform, apps, log);
                if (context.Answer == null && action.Type == StringTable.GetString534())
                {
                    research = action.Value;
                }
            }
            // A truncated query with at most four letters or digits never goes to research,
            // whatever the quick reply asked for.
            if (IsTruncated(query) && CountAlphanumeric(query) <= 4)
            {
                research = null;
            }
            if (research != null)
            {
                // The research text is tried against the schedule first. The tried set skips it if
                // it was already looked up.
                context.Answer = ResolveFromSchedule(research, platform, apps, log, tried);
                if (context.Answer != null)
                {
                    return false;
                }
                // A cached action for the same research text is reused without any chat call. It
                // still passes through ConvertActionReply and AttachSearchRedirect, so platform
                // and app checks apply to it afresh.
                ActionReply cached = ActionReplyCache.GetCached(research, DateTime.UtcNow);
                if (cached != null)
                {
                    log.Append(StringTable.GetString738() + cached.Type + StringTable.GetString739() + Truncate(cached.Value, 200) + StringTable.GetString176());
                    context.Answer = AttachSearchRedirect(ConvertActionReply(cached, platform, apps, log), research, apps, log);
                    return false;
                }
                // The research prompt carries both the research text and the original query.
                string prompt = research + StringTable.GetString740() + query + StringTable.GetString20();
                string model = StringTable.GetString741();
                // Up to two attempts per model, ending at the first grounded reply. A failure
                // whose error contains GetString745 while on the first model switches to the
                // GetString735 model and resets attempt to 0, giving it two attempts of its own.
                // The switch can happen only once, since the model no longer matches afterwards. A
                // failure without GetString746 in its error ends the loop. An ungrounded reply or
                // a GetString746 failure uses the next attempt.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    started = DateTime.UtcNow;
                    reply = GroqClient.SendChat(model, BuildRequest(platform, apps, DateTime.Now), prompt, true, ResearchTimeoutSeconds, apiKey, out grounded, out error);
                    // The label shows which model answered, and an extra suffix marks a reply that
                    // arrived ungrounded.
                    string label = model == StringTable.GetString735() ? StringTable.GetString743() : StringTable.GetString742();
                    action = LogChatReply(log, grounded || reply == null ? label : label + StringTable.GetString744(), reply, error, started);
                    if (grounded)
                    {
                        break;
                    }
                    if (reply == null && model == StringTable.GetString741() && error.Contains(StringTable.GetString745()))
                    {
                        model = StringTable.GetString735();
                        attempt = 0;
                    }
                    else if (reply == null && !error.Contains(StringTable.GetString746()))
                    {
                        break;
                    }
                }
                // When the last attempt still failed to reach the service, it counts as a chat
                // failure, as with the quick call.
                if (reply == null)
                {
                    return true;
                }
                // A grounded action of type GetString139 whose value looks like an unfinished
                // sports question gets one more grounded call with extra prompt text. The recheck
                // replaces the action only when it parsed and was grounded itself.
                if (grounded && action != null && action.Type == StringTable.GetString139() && LooksLikeSportsQuestion(action.Value))
                {
                    started = DateTime.UtcNow;
                    bool recheckGrounded;
                    string recheck = GroqClient.SendChat(model, BuildRequest(platform, apps, DateTime.Now), prompt + StringTable.GetString747(), true, ResearchTimeoutSeconds, apiKey, out recheckGrounded, out error);
                    ActionReply recheckAction = LogChatReply(log, StringTable.GetString748(), recheck, error, started);
                    if (recheckAction != null && recheckGrounded)
                    {
                        action = recheckAction;
                    }
                }
                // Only grounded results go into the shared cache. An ungrounded link action is
                // discarded, so an unverified URL is never opened.
                if (grounded)
                {
                    ActionReplyCache.Store(research, action, DateTime.UtcNow);
                }
                else if (action != null && action.Type == StringTable.GetString182())
                {
                    log.Append(StringTable.GetString749());
                    action = null;
                }
                context.Answer = action == null ? null : AttachSearchRedirect(ConvertActionReply(action, platform, apps, log), research, apps, log);
            }
            return false;
        }

        /// <summary>
        /// Adds a RedirectUrl only when all of these hold: the GetString154 app is installed, the
        /// current device is not the one flagged by CurrentIsShield, and the answer is live sports,
        /// an app answer for that same app, or a link to host GetString750 or a host ending in
        /// GetString751. The answer object is changed in place and also returned.
        /// </summary>
        private static ResolvedAnswer AttachSearchRedirect(ResolvedAnswer answer, string search, IList<string> apps, StringBuilder log)
        {
            if (answer == null || VoiceRouteBridge.CurrentIsShield() || !HasApp(apps, StringTable.GetString154()))
            {
                return answer;
            }
            bool redirectable = answer.IsLiveSports || answer.Kind == StringTable.GetString172() && answer.Value == StringTable.GetString154();
            Uri uri;
            if (!redirectable && answer.Kind == StringTable.GetString182() && Uri.TryCreate(answer.Value, UriKind.Absolute, out uri))
            {
                string host = uri.Host.ToLowerInvariant();
                redirectable = host == StringTable.GetString750() || host.EndsWith(StringTable.GetString751(), StringComparison.Ordinal);
            }
            if (!redirectable)
            {
                return answer;
            }
            // SanitizeSearch decides the redirect from the search text. A null result leaves the
            // answer without a redirect.
            string redirect = NetflixController.SanitizeSearch(search);
            if (redirect == null)
            {
                return answer;
            }
            answer.RedirectUrl = redirect;
            log.Append(StringTable.GetString752() + Truncate(redirect, 80) + StringTable.GetString176());
            return answer;
        }

        /// <summary>
        /// With no tried set nothing is deduplicated. With one, a query whose normalized form is
        /// already in it returns null without calling the schedule service.
        /// </summary>
        private static ResolvedAnswer ResolveFromSchedule(string query, string platform, IList<string> apps, StringBuilder log, HashSet<string> tried = null)
        {
            if (tried != null && !tried.Add(NormalizeWords(query)))
            {
                return null;
            }
            // Each entry's network name goes through the channel conversion in order, and the
            // first that converts wins. Each rejected network leaves its own reject entry in the
            // log.
            foreach (ScheduleService.ScheduleEntry entry in ScheduleService.GetSchedule(query))
            {
                log.Append(StringTable.GetString753() + entry.ShowName + StringTable.GetString41() + entry.NetworkName);
                ResolvedAnswer answer = ConvertActionReply(new ActionReply { Type = StringTable.GetString534(), Value = entry.NetworkName }, platform, apps, log);
                if (answer != null)
                {
                    return answer;
                }
            }
            return null;
        }

        /// <summary>
        /// True only when the sports pattern matches and the finished pattern does not. Null is
        /// treated as an empty string.
        /// </summary>
        static internal bool LooksLikeSportsQuestion(string text)
        {
            string value = text ?? string.Empty;
            return SportsPattern.IsMatch(value) && !FinishedPattern.IsMatch(value);
        }

        /// <summary>
        /// Decides whether the query itself names the service the chat picked. Two service keys
        /// share each keyword list. Any other service uses its own uppercased name as its only
        /// keyword, matching the uppercase form NormalizeWords produces.
        /// </summary>
        static internal bool MatchesServiceCategory(string query, string service)
        {
            string[] keywords;
            string key = (service ?? string.Empty).ToLowerInvariant();
            if (key == StringTable.GetString232() || key == StringTable.GetString559())
            {
                keywords = new string[] { StringTable.GetString757(), StringTable.GetString365(), StringTable.GetString366(), StringTable.GetString758(), StringTable.GetString759(), StringTable.GetString760(), StringTable.GetString761() };
            }
            else if (key == StringTable.GetString233() || key == StringTable.GetString754())
            {
                keywords = new string[] { StringTable.GetString762(), StringTable.GetString763() };
            }
            else if (key == StringTable.GetString755() || key == StringTable.GetString756())
            {
                keywords = new string[] { StringTable.GetString231(), StringTable.GetString25(), StringTable.GetString764(), StringTable.GetString765(), StringTable.GetString766() };
            }
            else
            {
                keywords = new string[] { (service ?? string.Empty).ToUpperInvariant() };
            }
            // The normalized query and each keyword are wrapped in the same string, so a keyword
            // is found only as a delimited run and not inside a longer word.
            string words = StringTable.GetString53() + NormalizeWords(query) + StringTable.GetString53();
            foreach (string keyword in keywords)
            {
                if (words.Contains(StringTable.GetString53() + keyword + StringTable.GetString53()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Times the delegate in milliseconds and logs either the null marker or the first 80
        /// characters of the new text. The text is returned unchanged.
        /// </summary>
        private static string InvokeRetry(Func<string> retry, StringBuilder log)
        {
            DateTime started = DateTime.UtcNow;
            string text = retry();
            int elapsed = (int)DateTime.UtcNow.Subtract(started).TotalMilliseconds;
            log.Append(StringTable.GetString767() + elapsed.ToString() + StringTable.GetString768() + (text == null ? StringTable.GetString70() : StringTable.GetString176() + Truncate(text, 80) + StringTable.GetString176()));
            return text;
        }

        /// <summary>
        /// Generic or truncated text always needs a second transcription. More than three letters
        /// or digits, or an exact alias, never does. Anything else needs one unless the shared
        /// ChannelLookup gives a strong match, whatever the platform. For example, "x y" has two
        /// characters and depends on the lookup.
        /// </summary>
        static internal bool NeedsSecondTranscription(string query)
        {
            if (IsTooGenericName(query) || IsTruncated(query))
            {
                return true;
            }
            if (CountAlphanumeric(query) > 3 || ServiceAliases.ContainsKey(NormalizeWords(query)))
            {
                return false;
            }
            string matchKind;
            ChannelLookup.ChannelEntry channel = ChannelLookup.GetInstance().Lookup(query, out matchKind);
            return channel == null || IsWeakMatch(query, channel, matchKind);
        }

        /// <summary>
        /// Trims, then checks for either of two endings with ordinal comparison.
        /// </summary>
        private static bool IsTruncated(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            return trimmed.EndsWith(StringTable.GetString516(), StringComparison.Ordinal) || trimmed.EndsWith(StringTable.GetString769(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Generic means any of the following: the text starts with either fixed prefix, it
        /// normalizes to nothing, it is one letter, or it is a GenericNames entry. For example, "
        /// ?? " normalizes to "" and "x" to "X", so both are generic. A single digit such as "7" is
        /// not caught by the one-letter rule.
        /// </summary>
        static internal bool IsTooGenericName(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.StartsWith(StringTable.GetString770(), StringComparison.Ordinal) || trimmed.StartsWith(StringTable.GetString626(), StringComparison.Ordinal))
            {
                return true;
            }
            string words = NormalizeWords(trimmed);
            if (words.Length == 0 || (words.Length == 1 && char.IsLetter(words[0]) || GenericNames.Contains(words)))
            {
                return true;
            }
            // A query of three or more words that appears inside the transcription prompt counts
            // as generic, so a transcription that echoed that prompt is not resolved.
            return words.Split(new char[] { ' ' }).Length >= 3 && NormalizeWords(GroqClient.GetTranscriptionPrompt()).Contains(words);
        }

        /// <summary>
        /// For the alt-name kind, the match is strong when the compact query equals the compact alt
        /// name, with or without the SuffixPattern part, or when any normalized query word is also
        /// an alt-name word. Other non-fuzzy kinds are always strong.
        /// </summary>
        private static bool IsWeakMatch(string query, ChannelLookup.ChannelEntry channel, string matchKind)
        {
            string compact = ChannelLookup.KeepAlphanumeric(query);
            if (matchKind == StringTable.GetString343())
            {
                string alt = ChannelLookup.KeepAlphanumeric(channel.AltName);
                if (compact == alt || compact == SuffixPattern.Replace(alt, string.Empty))
                {
                    return false;
                }
                string[] altWords = NormalizeWords(channel.AltName).Split(new char[] { ' ' });
                foreach (string word in NormalizeWords(query).Split(new char[] { ' ' }))
                {
                    if (Array.IndexOf(altWords, word) >= 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            if (!IsFuzzyMatch(matchKind))
            {
                return false;
            }
            // A fuzzy match is weak for a query of at most three letters or digits, or when it
            // only matched the channel id.
            if (CountAlphanumeric(query) <= 3 || IsIdMatch(channel, matchKind))
            {
                return true;
            }
            // A fuzzy match is also weak when its kind ends with one of two suffixes that the
            // compact query does not contain.
            foreach (string suffix in new string[] { StringTable.GetString391(), StringTable.GetString392() })
            {
                if (matchKind.EndsWith(suffix, StringComparison.Ordinal) && !compact.Contains(suffix))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Fuzzy kinds are recognized only by the GetString344 prefix. A null kind is not fuzzy.
        /// </summary>
        private static bool IsFuzzyMatch(string matchKind)
        {
            return matchKind != null && matchKind.StartsWith(StringTable.GetString344(), StringComparison.Ordinal);
        }

        /// <summary>
        /// True when the text after the fuzzy prefix equals the compact channel id, or when the id
        /// equals that text plus GetString335. For example, with prefix P, kind "PABC" and id "ABC"
        /// give true.
        /// </summary>
        private static bool IsIdMatch(ChannelLookup.ChannelEntry channel, string matchKind)
        {
            string id = ChannelLookup.KeepAlphanumeric(channel.Id);
            return IsFuzzyMatch(matchKind) && (matchKind == string.Concat(StringTable.GetString344(), id) || id == string.Concat(matchKind.Substring(StringTable.GetString344().Length), StringTable.GetString335()));
        }

        /// <summary>
        /// Counts letters and digits only. For example, "A-1 b" gives 3, and null gives 0.
        /// </summary>
        private static int CountAlphanumeric(string text)
        {
            int count = 0;
            string value = text ?? string.Empty;
            for (int i = 0; i < value.Length; i++)
            {
                if (char.IsLetterOrDigit(value[i]))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Uppercases with the invariant culture, keeps letters and digits, and turns each run of
        /// other characters into one space, then trims. For example, "  abc--2 hd!" becomes "ABC 2
        /// HD": the second dash adds nothing because the last character is already a space, and the
        /// trailing space from "!" is trimmed.
        /// </summary>
        private static string NormalizeWords(string text)
        {
            StringBuilder words = new StringBuilder();
            string value = (text ?? string.Empty).ToUpperInvariant();
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (char.IsLetterOrDigit(ch))
                {
                    words.Append(ch);
                }
                else if (words.Length > 0 && words[words.Length - 1] != ' ')
                {
                    words.Append(' ');
                }
            }
            return words.ToString().Trim();
        }

        /// <summary>
        /// Value holds the uppercased channel id, and Text holds a fixed prefix followed by that
        /// id.
        /// </summary>
        private static ResolvedAnswer ChannelAnswer(ChannelLookup.ChannelEntry channel)
        {
            string id = channel.Id.ToUpperInvariant();
            return new ResolvedAnswer { Kind = StringTable.GetString771(), Value = id, Text = StringTable.GetString241() + id };
        }

        /// <summary>
        /// The number comes from ChannelStore by the entry's alt name, not from its id.
        /// </summary>
        private static ResolvedAnswer StoredChannelAnswer(ChannelLookup.ChannelEntry channel, string matchKind, StringBuilder log)
        {
            string number = ChannelStore.GetChannelId(channel.AltName);
            log.Append(StringTable.GetString729() + channel.AltName + StringTable.GetString772() + matchKind + StringTable.GetString20());
            return new ResolvedAnswer { Kind = StringTable.GetString700(), Value = number, Text = StringTable.GetString706() + number };
        }

        /// <summary>
        /// Maps a parsed action to an answer for this platform. An unknown type is rejected and
        /// logged. The type checked last returns null without logging.
        /// </summary>
        static internal ResolvedAnswer ConvertActionReply(ActionReply action, string platform, IList<string> apps, StringBuilder log)
        {
            // Value is trimmed and null becomes empty. The type is compared exactly, so actions
            // built here must use the same strings that ExtractActionReply's lowercasing produces.
            string value = (action.Value ?? string.Empty).Trim();
            string type = action.Type;
            if (type == StringTable.GetString534())
            {
                return ResolveChannel(value, platform, log);
            }
            if (type == StringTable.GetString172())
            {
                // The app must be installed. The model's text may be an id or a display name, but
                // the answer always carries the installed id.
                string appId = FindInstalledApp(value, apps);
                if (appId == null)
                {
                    return Reject(log, StringTable.GetString176() + value + StringTable.GetString773());
                }
                return new ResolvedAnswer { Kind = StringTable.GetString172(), Value = appId, Text = StringTable.GetString225() + appId };
            }
            if (type == StringTable.GetString32())
            {
                string text;
                // ServiceTexts compares case-insensitively, so any casing of a known service is
                // accepted, and the stored value is lowercased.
                if (!ServiceTexts.TryGetValue(value, out text))
                {
                    return Reject(log, StringTable.GetString176() + value + StringTable.GetString774());
                }
                return new ResolvedAnswer { Kind = StringTable.GetString32(), Value = value.ToLowerInvariant(), Text = text };
            }
            if (type == StringTable.GetString182())
            {
                if (!IsAllowedHttpsUrl(value))
                {
                    return Reject(log, StringTable.GetString775());
                }
                ResolvedAnswer link = new ResolvedAnswer { Kind = StringTable.GetString182(), Value = value, Text = StringTable.GetString183() + value };
                // A link is live sports only when the action names the GetString154 app in any
                // casing, the URL starts with GetString776, and that app is installed.
                if (string.Equals((action.App ?? string.Empty).Trim(), StringTable.GetString154(), StringComparison.OrdinalIgnoreCase) &&
                    value.StartsWith(StringTable.GetString776(), StringComparison.OrdinalIgnoreCase) &&
                    HasApp(apps, StringTable.GetString154()))
                {
                    link.IsLiveSports = true;
                    log.Append(StringTable.GetString777());
                }
                return link;
            }
            if (type == StringTable.GetString139())
            {
                return null;
            }
            return Reject(log, StringTable.GetString778() + action.Type + StringTable.GetString176());
        }

        /// <summary>
        /// Returns the first capture group uppercased, or null when the trimmed text does not
        /// match.
        /// </summary>
        static internal string ExtractChannelCode(string text)
        {
            Match match = ChannelCodePattern.Match((text ?? string.Empty).Trim());
            if (!match.Success)
            {
                return null;
            }
            return match.Groups[1].Value.ToUpperInvariant();
        }

        /// <summary>
        /// The code extracted from the name is kept for later fallback. Resolution depends on which
        /// of the two platform values is current, and any other platform is rejected with the
        /// device name.
        /// </summary>
        private static ResolvedAnswer ResolveChannel(string name, string platform, StringBuilder log)
        {
            string code = ExtractChannelCode(name);
            if (platform == StringTable.GetString518())
            {
                string matchKind;
                ChannelLookup.ChannelEntry channel = ChannelLookup.GetInstance().Lookup(name, out matchKind);
                // No match or an id-only match retries the lookup with GetString779 appended to
                // the name.
                if (channel == null || IsIdMatch(channel, matchKind))
                {
                    channel = ChannelLookup.GetInstance().Lookup(name + StringTable.GetString779(), out matchKind);
                }
                // Still nothing, or a fuzzy match on a short name or on a name that contains a
                // code, falls back to the code. Without a code the name is rejected.
                if (channel == null || IsFuzzyMatch(matchKind) && (CountAlphanumeric(name) <= 3 || code != null))
                {
                    if (code == null)
                    {
                        return Reject(log, StringTable.GetString176() + name + StringTable.GetString780());
                    }
                    return ResolveChannelCode(name, code, platform, log);
                }
                log.Append(StringTable.GetString729() + channel.Id.ToUpperInvariant() + StringTable.GetString177() + channel.AltName + StringTable.GetString53() + channel.Name + StringTable.GetString268() + matchKind + StringTable.GetString20());
                return ChannelAnswer(channel);
            }
            if (platform == StringTable.GetString517())
            {
                string matchKind;
                ChannelLookup.ChannelEntry channel = ChannelStore.LookupChannel(name, out matchKind);
                if (channel != null)
                {
                    // A stored channel is accepted on a non-fuzzy match, or on a fuzzy match for a
                    // name longer than three characters that contains no code.
                    if (!IsFuzzyMatch(matchKind) || CountAlphanumeric(name) > 3 && code == null)
                    {
                        return StoredChannelAnswer(channel, matchKind, log);
                    }
                }
                if (code != null)
                {
                    return ResolveChannelCode(name, code, platform, log);
                }
                // With no channel and no code, the answer opens the current box's app under its
                // label instead of rejecting.
                log.Append(StringTable.GetString781() + name + StringTable.GetString782());
                string box = VoiceRouteBridge.CurrentBoxLabel();
                return new ResolvedAnswer { Kind = StringTable.GetString172(), Value = box, Text = StringTable.GetString225() + box };
            }
            return Reject(log, StringTable.GetString783() + VoiceRouteBridge.CurrentDeviceName());
        }

        /// <summary>
        /// Logs the switch, then resolves the bare code through the same platform rules.
        /// </summary>
        private static ResolvedAnswer ResolveChannelCode(string name, string code, string platform, StringBuilder log)
        {
            log.Append(StringTable.GetString784() + name + StringTable.GetString785() + code + StringTable.GetString786() + code);
            return ResolveChannel(code, platform, log);
        }

        /// <summary>
        /// When the name ends with GetString787 in any casing, its last four characters are removed
        /// and trimmed before matching. Id or display name then match case-insensitively.
        /// </summary>
        private static string FindInstalledApp(string name, IList<string> apps)
        {
            string wanted = name;
            if (wanted.EndsWith(StringTable.GetString787(), StringComparison.OrdinalIgnoreCase))
            {
                wanted = wanted.Substring(0, wanted.Length - 4).Trim();
            }
            foreach (string line in apps ?? new string[0])
            {
                string id = AppId(line);
                if (id.Length > 0)
                {
                    if (string.Equals(id, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(AppName(line), wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        return id;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Rejects empty text, more than 1024 characters, any space, relative URLs and any scheme
        /// but https.
        /// </summary>
        static internal bool IsAllowedHttpsUrl(string url)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || url.Length > 1024 || url.IndexOf(' ') >= 0 || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }
            // The host is lowercased and compared ordinally, so AllowedHosts entries only match in
            // lowercase.
            string host = uri.Host.ToLowerInvariant();
            // On the device flagged by CurrentIsShield, host GetString788 is refused even though
            // it is listed.
            if (VoiceRouteBridge.CurrentIsShield() && host == StringTable.GetString788())
            {
                return false;
            }
            foreach (string allowed in AllowedHosts)
            {
                // An entry matches its exact host or any host ending with GetString280 plus the
                // entry.
                if (host == allowed || host.EndsWith(StringTable.GetString280() + allowed, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the last marked JSON object in the model's reply that parses into an action.
        /// </summary>
        static internal ActionReply ExtractActionReply(string reply)
        {
            // Null or empty reply gives no action.
            if (string.IsNullOrEmpty(reply))
            {
                return null;
            }
            // Markers are tried from the last one backward. The first that is followed by a
            // parseable object with a non-empty type wins.
            int marker = reply.LastIndexOf(StringTable.GetString789(), StringComparison.OrdinalIgnoreCase);
            while (marker >= 0)
            {
                // Skips six characters past the marker start, then any whitespace and colons. The
                // next character must be '{'.
                int start = marker + 6;
                while (start < reply.Length && (char.IsWhiteSpace(reply[start]) || reply[start] == ':'))
                {
                    start++;
                }
                string json = start < reply.Length && reply[start] == '{' ? ExtractJsonObject(reply, start) : null;
                ActionReply action = json == null ? null : ParseActionReply(json);
                if (action != null && !string.IsNullOrEmpty(action.Type))
                {
                    // The type is trimmed and lowercased before returning, so ConvertActionReply
                    // compares against a normalized type.
                    action.Type = action.Type.Trim().ToLowerInvariant();
                    return action;
                }
                // A marker at index 0 ends the search. Otherwise the search continues before the
                // current marker.
                marker = marker == 0 ? -1 : reply.LastIndexOf(StringTable.GetString789(), marker - 1, StringComparison.OrdinalIgnoreCase);
            }
            return null;
        }

        /// <summary>
        /// Counts brace depth from start and ignores braces inside double-quoted strings, including
        /// escaped quotes. For example, {"a":"}"} is returned whole. Unbalanced text gives null.
        /// </summary>
        private static string ExtractJsonObject(string text, int start)
        {
            int depth = 0;
            bool inString = false;
            bool escaped = false;
            for (int i = start; i < text.Length; i++)
            {
                char ch = text[i];
                if (inString)
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (ch == '\\')
                    {
                        escaped = true;
                    }
                    else if (ch == '"')
                    {
                        inString = false;
                    }
                }
                else if (ch == '"')
                {
                    inString = true;
                }
                else if (ch == '{')
                {
                    depth++;
                }
                else if (ch == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return text.Substring(start, i - start + 1);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Any deserialization error gives null, which ExtractActionReply treats as an unusable
        /// marker and moves on to the previous one.
        /// </summary>
        private static ActionReply ParseActionReply(string json)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return new DataContractJsonSerializer(typeof(ActionReply)).ReadObject(stream) as ActionReply;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Used for the quick chat call. It names the device and adds the lineup hint, platform
        /// description and app list.
        /// </summary>
        static internal string BuildPromptHeader(string platform, IList<string> apps)
        {
            return StringTable.GetString790() + VoiceRouteBridge.CurrentDeviceName() + StringTable.GetString791() + BuildLineupHint(platform) + StringTable.GetString792() + DescribePlatform(platform) + StringTable.GetString793() + ListApps(apps) + StringTable.GetString794();
        }

        /// <summary>
        /// Used for research calls. Both variants stamp local time and UTC time with the same
        /// invariant formats and differ in their fixed text.
        /// </summary>
        static internal string BuildRequest(string platform, IList<string> apps, DateTime now)
        {
            if (!VoiceRouteBridge.CurrentIsShield())
            {
                return BuildBoxRequest(platform, apps, now);
            }
            return BuildShieldRequest(platform, apps, now);
        }

        private static string BuildShieldRequest(string platform, IList<string> apps, DateTime now)
        {
            return StringTable.GetString795() + now.ToString(StringTable.GetString796(), CultureInfo.InvariantCulture) + StringTable.GetString797() + now.ToUniversalTime().ToString(StringTable.GetString798(), CultureInfo.InvariantCulture) + StringTable.GetString799() + BuildLineupHint(platform) + StringTable.GetString792() + DescribePlatform(platform) + StringTable.GetString800() + ListApps(apps) + StringTable.GetString801();
        }

        private static string BuildBoxRequest(string platform, IList<string> apps, DateTime now)
        {
            return StringTable.GetString802() + now.ToString(StringTable.GetString796(), CultureInfo.InvariantCulture) + StringTable.GetString797() + now.ToUniversalTime().ToString(StringTable.GetString798(), CultureInfo.InvariantCulture) + StringTable.GetString799() + BuildLineupHint(platform) + StringTable.GetString792() + DescribePlatform(platform) + StringTable.GetString793() + ListApps(apps) + StringTable.GetString803();
        }

        /// <summary>
        /// Prefers the source name from LineupService. When none is set and the source is unset,
        /// under either known platform, it tries to take the source from the alt name of the
        /// channel found for GetString346 using the GetString804 pattern. Otherwise it returns
        /// empty, so the prompts carry no lineup line.
        /// </summary>
        private static string BuildLineupHint(string platform)
        {
            string source = LineupService.GetSourceName();
            if (source == null)
            {
                if (!LineupService.IsSourceUnset() || platform != StringTable.GetString518() && platform != StringTable.GetString517())
                {
                    return string.Empty;
                }
                string matchKind;
                ChannelLookup.ChannelEntry channel = ChannelLookup.GetInstance().Lookup(StringTable.GetString346(), out matchKind);
                Match match = channel == null ? Match.Empty : Regex.Match(channel.AltName, StringTable.GetString804());
                if (!match.Success)
                {
                    return string.Empty;
                }
                source = match.Value;
            }
            return StringTable.GetString805() + source + StringTable.GetString806();
        }

        /// <summary>
        /// Each of the two known platforms has its own description, and any other platform gets a
        /// third.
        /// </summary>
        private static string DescribePlatform(string platform)
        {
            if (platform == StringTable.GetString518())
            {
                return StringTable.GetString807();
            }
            if (platform == StringTable.GetString517())
            {
                return StringTable.GetString808();
            }
            return StringTable.GetString809();
        }

        /// <summary>
        /// Joins the app entries as id, separator and name. Lines without an id before a tab are
        /// left out.
        /// </summary>
        private static string ListApps(IList<string> apps)
        {
            List<string> entries = new List<string>();
            foreach (string line in apps ?? new string[0])
            {
                string id = AppId(line);
                if (id.Length > 0)
                {
                    entries.Add(id + StringTable.GetString810() + AppName(line));
                }
            }
            return string.Join(StringTable.GetString279(), entries.ToArray());
        }

        /// <summary>
        /// Returns the parsed action or null. It logs one of three outcomes with elapsed
        /// milliseconds: the error on failure, the first 120 characters of an unparseable reply, or
        /// the type and first 200 characters of the value.
        /// </summary>
        private static ActionReply LogChatReply(StringBuilder log, string label, string reply, string error, DateTime started)
        {
            int elapsed = (int)DateTime.UtcNow.Subtract(started).TotalMilliseconds;
            if (reply == null)
            {
                log.Append(StringTable.GetString279() + label + StringTable.GetString811() + elapsed.ToString() + StringTable.GetString674() + error);
                return null;
            }
            ActionReply action = ExtractActionReply(reply);
            if (action == null)
            {
                log.Append(StringTable.GetString279() + label + StringTable.GetString177() + elapsed.ToString() + StringTable.GetString812() + Truncate(reply, 120));
                return null;
            }
            log.Append(StringTable.GetString279() + label + StringTable.GetString177() + elapsed.ToString() + StringTable.GetString768() + action.Type + StringTable.GetString739() + Truncate(action.Value, 200) + StringTable.GetString176());
            return action;
        }

        /// <summary>
        /// Always returns null, so callers can log a rejection and end with one return statement.
        /// </summary>
        private static ResolvedAnswer Reject(StringBuilder log, string reason)
        {
            log.Append(StringTable.GetString813() + reason);
            return null;
        }

        /// <summary>
        /// Ids are compared exactly and ordinally. A null list counts as having no apps.
        /// </summary>
        private static bool HasApp(IList<string> apps, string appId)
        {
            foreach (string line in apps ?? new string[0])
            {
                if (AppId(line) == appId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Text before the first tab, trimmed. No tab, or a tab at position 0, gives an empty id.
        /// For example, "a.b.c\tName" gives "a.b.c".
        /// </summary>
        private static string AppId(string line)
        {
            int tab = (line ?? string.Empty).IndexOf('\t');
            if (tab <= 0)
            {
                return string.Empty;
            }
            return line.Substring(0, tab).Trim();
        }

        /// <summary>
        /// Text after the first tab, trimmed. The same lines that have no id have no name.
        /// </summary>
        private static string AppName(string line)
        {
            int tab = (line ?? string.Empty).IndexOf('\t');
            if (tab <= 0)
            {
                return string.Empty;
            }
            return line.Substring(tab + 1).Trim();
        }

        /// <summary>
        /// Replaces two strings with GetString53 and trims, so log entries stay on one line.
        /// </summary>
        private static string Truncate(string text, int max)
        {
            text = (text ?? string.Empty).Replace(StringTable.GetString132(), StringTable.GetString53()).Replace(StringTable.GetString89(), StringTable.GetString53()).Trim();
            // Longer text keeps its first max-3 characters plus a suffix. For example, 100
            // characters with max 80 keeps 77.
            if (text.Length > max)
            {
                return text.Substring(0, max - 3) + StringTable.GetString516();
            }
            return text;
        }

        /// <summary>
        /// Keys compare case-insensitively, and each pair of keys that share a category also shares
        /// its display text.
        /// </summary>
        private static readonly Dictionary<string, string> ServiceTexts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { StringTable.GetString232(), StringTable.GetString814() },
            { StringTable.GetString559(), StringTable.GetString814() },
            { StringTable.GetString233(), StringTable.GetString815() },
            { StringTable.GetString754(), StringTable.GetString815() },
            { StringTable.GetString234(), StringTable.GetString816() },
            { StringTable.GetString755(), StringTable.GetString231() },
            { StringTable.GetString756(), StringTable.GetString231() }
        };

        /// <summary>
        /// Keys compare ordinally against NormalizeWords output. Every value here is a key of
        /// ServiceTexts.
        /// </summary>
        private static readonly Dictionary<string, string> ServiceAliases = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { StringTable.GetString757(), StringTable.GetString232() },
            { StringTable.GetString758(), StringTable.GetString232() },
            { StringTable.GetString762(), StringTable.GetString233() },
            { StringTable.GetString763(), StringTable.GetString754() },
            { StringTable.GetString817(), StringTable.GetString754() },
            { StringTable.GetString818(), StringTable.GetString234() },
            { StringTable.GetString819(), StringTable.GetString234() },
            { StringTable.GetString231(), StringTable.GetString755() },
            { StringTable.GetString820(), StringTable.GetString755() },
            { StringTable.GetString25(), StringTable.GetString756() },
            { StringTable.GetString821(), StringTable.GetString756() },
            { StringTable.GetString822(), StringTable.GetString756() },
            { StringTable.GetString823(), StringTable.GetString756() },
            { StringTable.GetString824(), StringTable.GetString756() },
            { StringTable.GetString825(), StringTable.GetString756() },
            { StringTable.GetString826(), StringTable.GetString756() },
            { StringTable.GetString827(), StringTable.GetString756() },
            { StringTable.GetString828(), StringTable.GetString756() },
            { StringTable.GetString829(), StringTable.GetString756() },
            { StringTable.GetString830(), StringTable.GetString756() }
        };

        /// <summary>
        /// Each entry allows its exact host and any subdomain of it.
        /// </summary>
        private static readonly string[] AllowedHosts = new string[]
        {
            StringTable.GetString788(), StringTable.GetString750(), StringTable.GetString831(), StringTable.GetString832(),
            StringTable.GetString833(), StringTable.GetString834(), StringTable.GetString835(), StringTable.GetString836(),
            StringTable.GetString837(), StringTable.GetString838(), StringTable.GetString839(), StringTable.GetString840(),
            StringTable.GetString841()
        };

        /// <summary>
        /// Compared ordinally against NormalizeWords output, so entries only match in uppercase,
        /// single-spaced form.
        /// </summary>
        private static readonly HashSet<string> GenericNames = new HashSet<string>(StringComparer.Ordinal)
        {
            StringTable.GetString842(), StringTable.GetString843(), StringTable.GetString844(), StringTable.GetString845(),
            StringTable.GetString846(), StringTable.GetString847(), StringTable.GetString848(), StringTable.GetString849(),
            StringTable.GetString850(), StringTable.GetString851(), StringTable.GetString852(), StringTable.GetString853(),
            StringTable.GetString854(), StringTable.GetString855(), StringTable.GetString856(), StringTable.GetString857(),
            StringTable.GetString858(), StringTable.GetString365(), StringTable.GetString366(), StringTable.GetString395(),
            StringTable.GetString859(), StringTable.GetString860(), StringTable.GetString861(), StringTable.GetString862(),
            StringTable.GetString863(), StringTable.GetString864(), StringTable.GetString387(), StringTable.GetString865(),
            StringTable.GetString866(), StringTable.GetString867()
        };

        /// <summary>
        /// Removed from the compact alt name in IsWeakMatch before comparing it with the query.
        /// </summary>
        private static readonly Regex SuffixPattern = new Regex(StringTable.GetString868());
        private static readonly Regex SportsPattern = new Regex(StringTable.GetString869(), RegexOptions.IgnoreCase);
        private static readonly Regex FinishedPattern = new Regex(StringTable.GetString870(), RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 holds the code that ExtractChannelCode returns.
        /// </summary>
        private static readonly Regex ChannelCodePattern = new Regex(StringTable.GetString871(), RegexOptions.IgnoreCase);

        /// <summary>
        /// Kind holds one of the action type strings, Value its target and Text the display line.
        /// </summary>
        internal sealed class ResolvedAnswer
        {
            internal string Kind;
            internal string Value;
            internal string Text;
            /// <summary>
            /// Set only by ConvertActionReply for qualifying links. It makes AttachSearchRedirect
            /// consider the answer.
            /// </summary>
            internal bool IsLiveSports;
            /// <summary>
            /// Stays null unless AttachSearchRedirect sets it.
            /// </summary>
            internal string RedirectUrl;
        }

        internal sealed class ReplyContext
        {
            /// <summary>
            /// Stays null when nothing resolved, including for a generic query.
            /// </summary>
            internal ResolvedAnswer Answer;
            /// <summary>
            /// After BuildReplyContext this holds the text actually resolved, which may be the
            /// second transcription.
            /// </summary>
            internal string Query;
            internal string Log;
        }

        /// <summary>
        /// Deserialized from chat replies by ParseActionReply and also built directly in code for
        /// aliases and schedule entries.
        /// </summary>
        [DataContract]
        internal sealed class ActionReply
        {
            [DataMember(Name = "type")]
            public string Type { get; set; }

            [DataMember(Name = "value")]
            public string Value { get; set; }

            /// <summary>
            /// Optional. Only the live-sports check for links reads it.
            /// </summary>
            [DataMember(Name = "app", IsRequired = false, EmitDefaultValue = false)]
            public string App { get; set; }
        }
    }
}
