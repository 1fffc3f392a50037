/*
 * Keeps an in-memory copy of what is currently on, fed by a background thread that downloads a
 * national and a regional guide page. The JSON is parsed into Guide, Channel and Programme, and
 * programs inside a window around the current time become schedule entries. National programs are
 * listed under a cleaned network name, with only the first channel per name used; regional
 * programs keep the region taken from their channel name. ApplyGuide builds new lists outside the
 * lock and swaps them in under SyncRoot, keeping the old list for any page that failed.
 * GetSubscribedPrograms returns a fresh list of all national programs plus the regional ones whose
 * region contains a term from the current source name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TextResources;

namespace VoiceControl
{
    /// <summary>
    /// Downloads the current program guide in the background and keeps what each channel
    /// is showing, nationally and per region.
    /// </summary>
    internal static class GuideService
    {
        private const string GuideBaseUrl = "https://epgtalk.com/api/now/";

        /// <summary>
        /// Passed to each page request as its timeout in seconds.
        /// </summary>
        private const int RequestTimeoutSeconds = 30;

        /// <summary>
        /// Three hours (10,800,000 ms) between refreshes after both pages downloaded.
        /// </summary>
        private const int RefreshIntervalMilliseconds = 10800000;

        /// <summary>
        /// Fifteen minutes (900,000 ms) before the next attempt after a failed download or an
        /// exception.
        /// </summary>
        private const int RetryIntervalMilliseconds = 900000;

        /// <summary>
        /// Guide times are seconds counted from this UTC instant.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Group 1 is read as the network and group 2 as the region of a regional channel name,
        /// matched case-insensitively.
        /// </summary>
        private static readonly Regex RegionalNamePattern = new Regex(StringTable.GetString443(), RegexOptions.IgnoreCase);

        /// <summary>
        /// Final renames for cleaned national names, compared case-insensitively and applied once
        /// after all regex cleanup.
        /// </summary>
        private static readonly Dictionary<string, string> ChannelNameAliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { StringTable.GetString444(), StringTable.GetString445() },
                { StringTable.GetString446(), StringTable.GetString447() },
                { StringTable.GetString448(), StringTable.GetString449() },
                { StringTable.GetString450(), StringTable.GetString451() },
                { StringTable.GetString452(), StringTable.GetString453() },
                { StringTable.GetString454(), StringTable.GetString455() },
                { StringTable.GetString456(), StringTable.GetString457() },
                { StringTable.GetString458(), StringTable.GetString459() },
                { StringTable.GetString460(), StringTable.GetString461() },
            };

        // Every read and write of the program lists happens under the lock because the
        // refresh thread replaces them while other threads read them.
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// ApplyGuide replaces this list as a whole and nothing modifies it in place, so a
        /// reference taken under the lock stays consistent.
        /// </summary>
        private static List<ScheduleService.ScheduleEntry> nationalPrograms = new List<ScheduleService.ScheduleEntry>();

        /// <summary>
        /// Regional programs are filtered by source when read, not when parsed, so a change of
        /// source takes effect without a new download.
        /// </summary>
        private static List<ChannelProgramPair> regionalPrograms = new List<ChannelProgramPair>();

        /// <summary>
        /// Set once by StartBackgroundRefresh; its loop has no exit, so the thread runs until the
        /// process ends.
        /// </summary>
        private static Thread refreshThread;

        private sealed class ChannelProgramPair
        {
            internal string Region;

            internal ScheduleService.ScheduleEntry Entry;
        }

        /// <summary>
        /// DataContractJsonSerializer leaves members absent from the JSON at their defaults, so a
        /// channel without programmes has a null Programmes array.
        /// </summary>
        [DataContract]
        internal sealed class Guide
        {
            [DataMember(Name = "channels")]
            public Channel[] Channels { get; set; }
        }

        [DataContract]
        internal sealed class Channel
        {
            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "programmes")]
            public Programme[] Programmes { get; set; }
        }

        [DataContract]
        internal sealed class Programme
        {
            /// <summary>
            /// Start and Stop are in seconds and are converted through Epoch in AddPrograms.
            /// </summary>
            [DataMember(Name = "start")]
            public long Start { get; set; }

            [DataMember(Name = "stop")]
            public long Stop { get; set; }

            [DataMember(Name = "title")]
            public string Title { get; set; }
        }

        /// <summary>
        /// All national programs plus the regional programs whose region matches the
        /// current source.
        /// </summary>
        internal static IList<ScheduleService.ScheduleEntry> GetSubscribedPrograms()
        {
            // The source terms come from LineupService before the lock is taken, so that call is
            // not made while SyncRoot is held.
            string[] sourceTerms = GetSourceTerms();
            lock (SyncRoot)
            {
                // The result is a new list, so callers can keep or change it without touching the
                // shared lists; with no source terms it holds national programs only.
                List<ScheduleService.ScheduleEntry> result = new List<ScheduleService.ScheduleEntry>(nationalPrograms);
                foreach (ChannelProgramPair pair in regionalPrograms)
                {
                    if (MatchesAny(pair.Region, sourceTerms))
                    {
                        result.Add(pair.Entry);
                    }
                }

                return result;
            }
        }

        internal static void StartBackgroundRefresh()
        {
            lock (SyncRoot)
            {
                // Once the thread exists, further calls do nothing.
                if (refreshThread != null)
                {
                    return;
                }

                refreshThread = new Thread(RefreshLoop);
                // As a background thread it does not keep the process alive.
                refreshThread.IsBackground = true;
                refreshThread.Name = StringTable.GetString426();
                refreshThread.Start();
            }
        }

        private static void RefreshLoop()
        {
            while (true)
            {
                bool succeeded = false;
                // An exception from any step is logged and counts as a failure, which selects the
                // shorter retry wait.
                try
                {
                    succeeded = RefreshOnce();
                }
                catch (Exception ex)
                {
                    AppLog.Error(StringTable.GetString427() + ex.Message);
                }

                // The first refresh runs immediately, and the wait follows each attempt.
                Thread.Sleep(succeeded ? RefreshIntervalMilliseconds : RetryIntervalMilliseconds);
            }
        }

        private static bool RefreshOnce()
        {
            // Both pages are fetched on every attempt, one after the other; a failure on the first
            // does not stop the second.
            string nationalPage = FetchPage(StringTable.GetString428());
            string regionalPage = FetchPage(StringTable.GetString429());
            ApplyGuide(nationalPage, regionalPage, DateTime.UtcNow);
            // Success depends only on the downloads: a page that downloads but does not parse
            // still counts, and ApplyGuide keeps the old list for it.
            return nationalPage != null && regionalPage != null;
        }

        internal static void ApplyGuide(string nationalPage, string regionalPage, DateTime now)
        {
            // Parsing happens before the lock; a null page, or one that does not parse, yields
            // null and leaves that list unchanged.
            List<ScheduleService.ScheduleEntry> national = nationalPage != null ? ParseNationalGuide(nationalPage, now) : null;
            List<ChannelProgramPair> regional = regionalPage != null ? ParseRegionalGuide(regionalPage, now) : null;
            int nationalCount, regionalCount;
            // The swap and both counts happen under one lock, so the log reports the lists as they
            // stand after this call.
            lock (SyncRoot)
            {
                if (national != null)
                {
                    nationalPrograms = national;
                }

                if (regional != null)
                {
                    regionalPrograms = regional;
                }

                nationalCount = nationalPrograms.Count;
                regionalCount = regionalPrograms.Count;
            }

            // Logs only if at least one page parsed; DescribeRegions takes the lock again on its
            // own.
            if (national != null || regional != null)
            {
                AppLog.Info(StringTable.GetString427() + nationalCount + StringTable.GetString430() + regionalCount + StringTable.GetString431() + DescribeRegions());
            }
        }

        private static string FetchPage(string page)
        {
            int status;
            string body, error;
            // Returns null after logging when the request cannot be sent, when the status is not
            // 200, or when the body is empty.
            if (!WebClientHelper.TrySendWithFallback(StringTable.GetString174(), StringTable.GetString432() + page, null, null, null, null, RequestTimeoutSeconds, false, out status, out body, out error))
            {
                AppLog.Info(StringTable.GetString427() + error);
                return null;
            }

            if (status != 200 || string.IsNullOrEmpty(body))
            {
                AppLog.Info(StringTable.GetString427() + page + StringTable.GetString433() + status);
                return null;
            }

            return body;
        }

        private static List<ScheduleService.ScheduleEntry> ParseNationalGuide(string json, DateTime now)
        {
            Guide guide = ParseGuide(json);
            if (guide == null)
            {
                return null;
            }

            List<ScheduleService.ScheduleEntry> result = new List<ScheduleService.ScheduleEntry>();
            // Names compare case-insensitively, and only the first channel with a given cleaned
            // name adds programs, even if a later duplicate carries different ones.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Channel channel in guide.Channels)
            {
                string name = NormalizeChannelName(channel.Name);
                // Channels that NormalizeChannelName rejects come back as null and are skipped.
                if (name != null && seen.Add(name))
                {
                    AddPrograms(result, name, channel, now);
                }
            }

            return result;
        }

        /// <summary>
        /// Regional channel names carry the network and the region; each program is kept with
        /// its region so it can be matched against the current source.
        /// </summary>
        private static List<ChannelProgramPair> ParseRegionalGuide(string json, DateTime now)
        {
            Guide guide = ParseGuide(json);
            if (guide == null)
            {
                return null;
            }

            List<ChannelProgramPair> result = new List<ChannelProgramPair>();
            foreach (Channel channel in guide.Channels)
            {
                // A regional name is only trimmed and, when it starts with the string-table
                // prefix, loses its first five characters before the pattern is applied.
                string name = (channel.Name ?? string.Empty).Trim();
                if (name.StartsWith(StringTable.GetString434(), StringComparison.Ordinal))
                {
                    name = name.Substring(5);
                }

                Match match = RegionalNamePattern.Match(name);
                if (!match.Success)
                {
                    continue;
                }

                // Group 2 is the region, trimmed; regions starting with one string-table prefix,
                // compared case-insensitively, are dropped together with their programs.
                string region = match.Groups[2].Value.Trim();
                if (region.StartsWith(StringTable.GetString435(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                List<ScheduleService.ScheduleEntry> programs = new List<ScheduleService.ScheduleEntry>();
                // The network is group 1, upper-cased; no alias table or duplicate check applies,
                // so two channels for the same network and region both contribute.
                AddPrograms(programs, match.Groups[1].Value.ToUpperInvariant(), channel, now);
                foreach (ScheduleService.ScheduleEntry program in programs)
                {
                    result.Add(new ChannelProgramPair { Region = region, Entry = program });
                }
            }

            return result;
        }

        private static void AddPrograms(List<ScheduleService.ScheduleEntry> target, string networkName, Channel channel, DateTime now)
        {
            if (channel.Programmes == null)
            {
                return;
            }

            // A program is kept if it overlaps the span from one hour before now to twelve hours
            // after: with now at 12:00 UTC, a show from 10:00 to 11:30 stays, while one from 09:00
            // to 10:30 is dropped.
            DateTime windowStart = now.AddHours(-1);
            DateTime windowEnd = now.AddHours(12);
            foreach (Programme programme in channel.Programmes)
            {
                // Blank titles are skipped, as are programs whose stop is not after their start.
                if (string.IsNullOrWhiteSpace(programme.Title) || programme.Stop <= programme.Start)
                {
                    continue;
                }

                DateTime start = Epoch.AddSeconds(programme.Start);
                DateTime end = Epoch.AddSeconds(programme.Stop);
                if (end < windowStart || start > windowEnd)
                {
                    continue;
                }

                target.Add(new ScheduleService.ScheduleEntry { ShowName = programme.Title.Trim(), NetworkName = networkName, StartTime = start, EndTime = end });
            }
        }

        /// <summary>
        /// The network name used for a guide channel, or null for a channel that is skipped
        /// or whose name reduces to nothing.
        /// </summary>
        internal static string NormalizeChannelName(string name)
        {
            // Null counts as empty, and names matching one string-table pattern are rejected
            // before any cleanup.
            string result = name ?? string.Empty;
            if (Regex.IsMatch(result, StringTable.GetString436(), RegexOptions.IgnoreCase))
            {
                return null;
            }

            // Removes the first five characters when the name starts with the string-table prefix,
            // then cuts everything from the first colon on, unless the colon is the first
            // character.
            if (result.StartsWith(StringTable.GetString434(), StringComparison.Ordinal))
            {
                result = result.Substring(5);
            }

            int colon = result.IndexOf(':');
            if (colon > 0)
            {
                result = result.Substring(0, colon);
            }

            // The first and third passes replace their matches with the separator string, the
            // second deletes its matches case-insensitively, and the result is trimmed at the end.
            result = Regex.Replace(result, StringTable.GetString437(), StringTable.GetString53());
            result = Regex.Replace(result, StringTable.GetString438(), string.Empty, RegexOptions.IgnoreCase);
            result = Regex.Replace(result, StringTable.GetString190(), StringTable.GetString53()).Trim();
            string alias;
            // The alias lookup sees the fully cleaned name, so alias keys have to be in that form.
            if (ChannelNameAliases.TryGetValue(result, out alias))
            {
                result = alias;
            }

            // A name that cleans down to nothing gives null, and the channel is skipped.
            return result.Length != 0 ? result : null;
        }

        private static string[] GetSourceTerms()
        {
            // Without a source name, a single default term is used only when LineupService reports
            // the source as unset; otherwise no regional program matches.
            string source = LineupService.GetSourceName();
            if (source == null)
            {
                return LineupService.IsSourceUnset() ? new string[] { StringTable.GetString439() } : new string[0];
            }

            // A source starting with one string-table prefix gets no terms, so regional programs
            // are left out.
            if (source.StartsWith(StringTable.GetString440(), StringComparison.Ordinal))
            {
                return new string[0];
            }

            List<string> terms = new List<string>();
            // The source name is split by a string-table pattern, and pieces of one or two
            // characters are dropped, so a name made only of such pieces yields no terms.
            foreach (string term in Regex.Split(source, StringTable.GetString441()))
            {
                if (term.Length > 2)
                {
                    terms.Add(term);
                }
            }

            return terms.ToArray();
        }

        private static bool MatchesAny(string text, string[] terms)
        {
            // Case-insensitive substring test; with no terms, nothing matches.
            foreach (string term in terms)
            {
                if (text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static string DescribeRegions()
        {
            // Lists each network that has a regional program in the current source, in first-seen
            // order without repeats, or returns a fixed string-table text when there are none.
            string[] sourceTerms = GetSourceTerms();
            List<string> networks = new List<string>();
            lock (SyncRoot)
            {
                foreach (ChannelProgramPair pair in regionalPrograms)
                {
                    if (MatchesAny(pair.Region, sourceTerms) && !networks.Contains(pair.Entry.NetworkName))
                    {
                        networks.Add(pair.Entry.NetworkName);
                    }
                }
            }

            return networks.Count != 0 ? string.Join(StringTable.GetString268(), networks.ToArray()) : StringTable.GetString139();
        }

        private static Guide ParseGuide(string json)
        {
            try
            {
                // The JSON is decoded from a UTF-8 byte copy of the string.
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Guide));
                    Guide guide = serializer.ReadObject(stream) as Guide;
                    // A document without a channels array is treated as unparsable, so callers
                    // only receive guides whose Channels is set.
                    return guide != null && guide.Channels != null ? guide : null;
                }
            }
            catch (Exception ex)
            {
                // Any deserialization error is logged and reported as null, which makes ApplyGuide
                // keep the previous list.
                AppLog.Info(StringTable.GetString442() + ex.Message);
                return null;
            }
        }
    }
}
