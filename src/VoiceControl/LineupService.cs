/*
 * Maintains two channel lists: a main list, kept only when it has at least 50 entries and
 * otherwise falling back to one built into the assembly, and a lineup chosen for the configured
 * ZIP code. Each list comes from an embedded resource, from a file saved under cacheDirectory, or
 * from an HTTP request to serverUrl made on one background thread. All state is static and guarded
 * by sync; the first reader loads it through EnsureLoaded, SetZipCode resets it and wakes the
 * fetch thread, and FetchLoop waits a day after a good refresh and ten minutes after a failed one.
 * version goes up on each change, so the panel knows to read the lists again.
 */
namespace VoiceControl
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;

	using TextResources;

    /// <summary>Ports the driver dials, and the secrets that sign the PC bridge's replies.</summary>
    internal static class DriverPorts
    {
        internal const int BasePort = 46310;

        internal const int ServicePort = 46320;

        internal static readonly string[] BridgeSecrets = new string[] { StringTable.GetString263() };

        internal static readonly int[] FallbackPorts = new int[] { 46311, 46312 };
    }

    /// <summary>Channel lineup for the configured ZIP code - fetched from the channel server, cached on the processor, with a built-in fallback.</summary>
    /// <remarks>Every failure leaves the lineup in use untouched.</remarks>
    internal static class LineupService
    {
        internal const string ZipCodeKey = "zipCode";

        private const string DefaultMarket = "tampa";

        /// <summary>
        /// Passed as the timeout on every server request.
        /// </summary>
        private const int RequestTimeout = 10;

        /// <summary>
        /// 24 × 60 × 60 × 1000 = 86,400,000 ms, the wait after a refresh that completed.
        /// </summary>
        private const int RefreshIntervalMs = 24 * 60 * 60 * 1000;

        // Retried sooner after a failed refresh.
        private const int RetryIntervalMs = 10 * 60 * 1000;

        /// <summary>
        /// Applies only to the main list from the server or cache: 49 lines are rejected and the
        /// list in use stays; a ZIP lineup needs just one channel.
        /// </summary>
        private const int MinimumChannels = 50;

        // Where a channel list came from - so the panel says which.
        private const string BuiltInSource = "built into the driver";

        private const string CachedSource = "the processor's copy";

        private const string ServerSource = "the channel server";

        /// <summary>
        /// IsRemoteServer checks this value for a marker; when the marker is there, no fetching
        /// happens and saved files are ignored.
        /// </summary>
        internal static string serverUrl = StringTable.GetString326();

        private static readonly Regex lineupIdPattern = new Regex(StringTable.GetString327());

        /// <summary>
        /// SetZipCode takes group 1 of the match as the ZIP code.
        /// </summary>
        private static readonly Regex zipPattern = new Regex(StringTable.GetString328());

        /// <summary>
        /// Cache file paths are this value with a fixed file name appended directly.
        /// </summary>
        internal static string cacheDirectory = StringTable.GetString119();

        /// <summary>
        /// When false, EnsureFetchThread never starts the loop, so RequestRefresh sets wake with
        /// nothing waiting on it.
        /// </summary>
        internal static bool autoRefresh = true;

        private static readonly object sync = new object();

        /// <summary>
        /// Auto-reset, so each Set ends one wait early, and several Sets before a wait count as
        /// one.
        /// </summary>
        private static readonly AutoResetEvent wake = new AutoResetEvent(false);

        /// <summary>
        /// Set once and never cleared, so at most one FetchLoop runs for the life of the process.
        /// </summary>
        private static Thread fetchThread;
        private static bool loaded;
        /// <summary>
        /// Null means no ZIP code; disabled is set separately, when the off word is given.
        /// </summary>
        private static string zipCode;
        private static bool disabled;
        private static string lineupId;
        private static string lineupName;
        private static string lineupSource;
        /// <summary>
        /// Never null: an empty array stands for no lineup.
        /// </summary>
        private static string[] lineupChannels = new string[0];
        /// <summary>
        /// Null until a main list is accepted from the server or the cache; readers then use
        /// defaultChannels.
        /// </summary>
        private static string[] zipChannels;
        private static string zipSource;
        private static string[] defaultChannels;
        private static string[] defaultLineupChannels;
        /// <summary>
        /// MinValue means no refresh has completed yet, which BuildStatusText reports differently.
        /// </summary>
        private static DateTime lastRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Set by RecordProblem and cleared by a completed refresh; only the first problem after a
        /// success is logged.
        /// </summary>
        private static string lastProblem;
        /// <summary>
        /// Lets ClearLineup log the fallback once per ZIP code instead of on every refresh.
        /// </summary>
        private static string lastClearedZip;

        // Incremented on every change, so the panel knows to ask again.
        private static int version = 1;

        private static string GetLineupCachePath()
        {
            return cacheDirectory + StringTable.GetString264();
        }

        private static string GetZipCachePath()
        {
            return cacheDirectory + StringTable.GetString265();
        }

        /// <summary>Bumped whenever the lineup's contents may have changed, so the panel knows to ask again.</summary>
        internal static int GetVersion()
        {
            // Reading the version also triggers the first load, so the first value a caller sees
            // already reflects it.
            lock (sync)
            {
                EnsureLoaded();
                return version;
            }
        }

        internal static string[] GetActiveLineup()
        {
            lock (sync)
            {
                EnsureLoaded();
                // Returns the stored array itself; the service replaces these arrays and does not
                // change them in place.
                return zipChannels ?? defaultChannels;
            }
        }

        internal static string[] GetLineupChannels()
        {
            lock (sync)
            {
                EnsureLoaded();
                // With a ZIP code set, its lineup is returned even when empty; without one, the
                // built-in default lineup is returned, or nothing when switched off.
                if (zipCode != null)
                {
                    return lineupChannels;
                }

                return disabled ? new string[0] : defaultLineupChannels;
            }
        }

        internal static bool IsSourceUnset()
        {
            lock (sync)
            {
                EnsureLoaded();
                // True only when no ZIP code is set and the lineup has not been switched off.
                return zipCode == null && !disabled;
            }
        }

        internal static bool HasDefaultSource()
        {
            lock (sync)
            {
                EnsureLoaded();
                // Also true when the current lineup's source equals one particular marker string.
                return zipCode == null && !disabled || lineupSource == StringTable.GetString266();
            }
        }

        /// <summary>Name of the lineup in use, or null when no ZIP code is set.</summary>
        internal static string GetSourceName()
        {
            lock (sync)
            {
                EnsureLoaded();
                if (zipCode == null)
                {
                    return null;
                }

                // Falls back to a prefix plus the ZIP code when the lineup carries no name.
                return lineupName ?? StringTable.GetString267() + zipCode;
            }
        }

        /// <summary>Feedback string for the panel - where channels are coming from, and how the last refresh went.</summary>
        internal static string BuildStatusText()
        {
            lock (sync)
            {
                EnsureLoaded();
                // One of four texts: switched off, no ZIP code, a ZIP code with no lineup found,
                // or a ZIP code with the lineup's name, channel count and source.
                string lineupText = disabled ? StringTable.GetString272() : zipCode == null ? StringTable.GetString271() : lineupId == null ? StringTable.GetString267() + zipCode + StringTable.GetString270() : StringTable.GetString267() + zipCode + StringTable.GetString4() + lineupName + StringTable.GetString268() + lineupChannels.Length.ToString() + StringTable.GetString269() + DescribeSource(lineupSource);
                string zipText = zipChannels == null ? StringTable.GetString274() : zipChannels.Length.ToString() + StringTable.GetString273() + DescribeSource(zipSource);
                // Empty when there is no remote server; before the first completed refresh it
                // shows the last problem if there is one, otherwise the local time of that
                // refresh.
                string refreshText = !IsRemoteServer() ? string.Empty : lastRefreshUtc == DateTime.MinValue ? StringTable.GetString277() + (lastProblem != null ? StringTable.GetString177() + lastProblem + StringTable.GetString20() : StringTable.GetString278()) : StringTable.GetString275() + lastRefreshUtc.ToLocalTime().ToString(StringTable.GetString276(), CultureInfo.InvariantCulture);
                return lineupText + StringTable.GetString279() + zipText + refreshText + StringTable.GetString280();
            }
        }

        private static string DescribeSource(string source)
        {
            // One source marker is shown as it is; every other source gets a prefix.
            if (!(source == StringTable.GetString281()))
            {
                return StringTable.GetString282() + source;
            }

            return StringTable.GetString281();
        }

        internal static void SetZipCode(string value)
        {
            // Null counts as empty and clears the ZIP code; the off word, in any case, switches
            // the lineup off; other text must match zipPattern, or an error is logged and nothing
            // changes.
            string text = (value ?? string.Empty).Trim();
            string zip = null;
            bool off = text.Equals(StringTable.GetString25(), StringComparison.OrdinalIgnoreCase);
            if (text.Length > 0 && !off)
            {
                Match match = zipPattern.Match(text);
                if (!match.Success)
                {
                    AppLog.Error(StringTable.GetString283());
                    return;
                }

                zip = match.Groups[1].Value;
            }

            lock (sync)
            {
                // Setting the same ZIP code and off state again does nothing, so it causes no
                // version bump and no refresh.
                if (loaded && zip == zipCode && off == disabled)
                {
                    return;
                }

                LoadBuiltIn();
                // Marking loaded here stops EnsureLoaded from running ResetForZip a second time.
                loaded = true;
                zipCode = zip;
                disabled = off;
                ResetForZip();
                version++;
            }

            AppLog.Info(StringTable.GetString284() + BuildStatusText());
            // The refresh is requested after the lock is released, and only when there is a remote
            // server to ask.
            if (IsRemoteServer())
            {
                RequestRefresh();
            }
        }

        /// <summary>Starts the refresher if it isn't running - a no-op once it is, and a no-op while disabled.</summary>
        internal static void EnsureFetchThread()
        {
            if (!autoRefresh || !IsRemoteServer())
            {
                return;
            }

            // Checked and started under the lock, so two callers at once still start only one
            // thread.
            lock (sync)
            {
                if (fetchThread != null)
                {
                    return;
                }

                fetchThread = new Thread(FetchLoop);
                fetchThread.IsBackground = true;
                fetchThread.Name = StringTable.GetString285();
                fetchThread.Start();
            }
        }

        /// <summary>Asks for a refresh now.</summary>
        internal static void RequestRefresh()
        {
            EnsureFetchThread();
            // Ends a wait in progress, or, if the loop is busy, makes its next wait return at
            // once.
            wake.Set();
        }

        internal static bool IsRemoteServer()
        {
            // Ordinal search; the server counts as remote when the marker is absent.
            return serverUrl.IndexOf(StringTable.GetString286(), StringComparison.Ordinal) < 0;
        }

        // Woken on request, or at the latest by the refresh interval. Exceptions can't get out of this thread.
        private static void FetchLoop()
        {
            while (true)
            {
                bool refreshed = false;
                try
                {
                    refreshed = RefreshLineup();
                }
                catch (Exception e)
                {
                    AppLog.Error(StringTable.GetString287() + e.Message);
                }

                // Waits 24 hours after a refresh that completed, and 10 minutes after a failure or
                // an exception; RequestRefresh can cut either wait short.
                wake.WaitOne(refreshed ? RefreshIntervalMs : RetryIntervalMs);
            }
        }

        /// <returns>True when the refresh completed - so the daily interval applies.</returns>
        internal static bool RefreshLineup()
        {
            if (!IsRemoteServer())
            {
                // With no remote server there is nothing to fetch, so the refresh counts as
                // complete.
                return true;
            }

            string zip;
            lock (sync)
            {
                EnsureLoaded();
                // The ZIP code is captured once; the publishing steps compare it with the live
                // value, so a change made during the requests is not overwritten.
                zip = zipCode;
            }

            string body;
            string error;
            // The main list comes first: 200 publishes it, 404 keeps the current one and goes on,
            // and any other status, 0 for no answer included, stops the refresh as a failure.
            int status = Request(StringTable.GetString288(), out body, out error);
            if (status == 200)
            {
                PublishZipChannels(body);
            }
            else if (status != 404)
            {
                return RecordProblem(error ?? StringTable.GetString289() + status.ToString());
            }

            // The lineup steps run only when a ZIP code is set.
            if (zip != null)
            {
                status = Request(StringTable.GetString290(), out body, out error);
                switch (status)
                {
                case 200:
                case 404:
                    // A 404 for the index is treated the same as an index with no entry for this
                    // ZIP code: the built-in lineup is used.
                    string foundId = status == 200 ? FindLineupId(body, zip) : null;
                    if (foundId == null)
                    {
                        ClearLineup(zip);
                    }
                    else
                    {
                        // A 404 for the lineup falls back to the built-in lineup; any other
                        // non-200, or a reply with no channels, counts as a failure.
                        status = Request(StringTable.GetString292() + foundId + StringTable.GetString87(), out body, out error);
                        if (status == 404)
                        {
                            ClearLineup(zip);
                        }
                        else if (status != 200)
                        {
                            return RecordProblem(error ?? StringTable.GetString292() + foundId + StringTable.GetString293() + status.ToString());
                        }
                        else if (!PublishLineup(zip, foundId, body))
                        {
                            return RecordProblem(StringTable.GetString292() + foundId + StringTable.GetString294());
                        }
                    }
                    break;
                default:
                    return RecordProblem(error ?? StringTable.GetString291() + status.ToString());
                }
            }

            lock (sync)
            {
                // A completed refresh stamps the time and clears the last problem, logging the
                // recovery only if there was one.
                lastRefreshUtc = DateTime.UtcNow;
                if (lastProblem != null)
                {
                    AppLog.Info(StringTable.GetString295());
                }

                lastProblem = null;
            }

            return true;
        }

        private static bool RecordProblem(string problem)
        {
            lock (sync)
            {
                // Only the first problem in a run of failures is logged; later ones just replace
                // the stored text.
                if (lastProblem == null)
                {
                    AppLog.Info(StringTable.GetString287() + problem + StringTable.GetString296() + DescribeLineupState() + StringTable.GetString297());
                }

                lastProblem = problem;
            }

            // Always false, so callers return it and FetchLoop uses the shorter retry interval.
            return false;
        }

        private static string DescribeLineupState()
        {
            // Reads shared fields without locking, so it relies on its caller holding sync, as
            // RecordProblem does.
            if (disabled)
            {
                return StringTable.GetString298();
            }

            if (zipCode == null)
            {
                return StringTable.GetString299();
            }

            if (lineupSource == null)
            {
                return StringTable.GetString298();
            }

            return StringTable.GetString300() + DescribeSource(lineupSource);
        }

        /// <returns>HTTP status code - 0 when nothing answered.</returns>
        private static int Request(string path, out string body, out string error)
        {
            int status;
            // When the helper reports failure, 0 is returned and the helper's error text is kept;
            // on success the error is cleared, so callers build their own message from the status.
            if (!WebClientHelper.TrySendWithFallback(StringTable.GetString174(), serverUrl + path, null, null, null, null, RequestTimeout, false, out status, out body, out error))
            {
                return 0;
            }

            error = null;
            return status;
        }

        /// <summary>Finds the lineup listed for a ZIP code - an exact match, otherwise one listed for its three-digit prefix.</summary>
        internal static string FindLineupId(string text, string zip)
        {
            string prefixMatch = null;
            foreach (string line in SplitLines(text))
            {
                // A line counts only when a key comes before a tab and the line doesn't start with
                // the marker that begins comment and header lines.
                int tab = line.IndexOf('\t');
                if (tab > 0 && !line.StartsWith(StringTable.GetString92(), StringComparison.Ordinal))
                {
                    string key = line.Substring(0, tab).Trim();
                    string id = line.Substring(tab + 1).Trim().ToLowerInvariant();
                    // The id is lowercased and must match lineupIdPattern, or the line is skipped.
                    if (lineupIdPattern.IsMatch(id))
                    {
                        if (key == zip)
                        {
                            return id;
                        }

                        // An exact match returns at once; otherwise the last three-digit prefix
                        // seen wins, so ZIP 33602 picks the id on a "336" line when no "33602"
                        // line exists.
                        if (key.Length == 3 && zip.StartsWith(key, StringComparison.Ordinal))
                        {
                            prefixMatch = id;
                        }
                    }
                }
            }

            return prefixMatch;
        }

        /// <summary>Falls back to the built-in lineup when the server has none for the ZIP code still in force.</summary>
        private static void ClearLineup(string zip)
        {
            bool hasLineup;
            lock (sync)
            {
                // Does nothing when the ZIP code changed while the requests were running.
                if (zip != zipCode)
                {
                    return;
                }

                // When the lineup isn't already from the built-in source, the saved copy is
                // deleted and the built-in lineup loaded, and the version goes up.
                if (lineupSource != StringTable.GetString281())
                {
                    DeleteCache(GetLineupCachePath());
                    LoadBuiltInLineup();
                    version++;
                }

                hasLineup = lineupId != null;
                // The fallback is logged only once for each ZIP code.
                if (lastClearedZip == zip)
                {
                    return;
                }

                lastClearedZip = zip;
            }

            AppLog.Info(StringTable.GetString301() + zip + StringTable.GetString279() + (hasLineup ? StringTable.GetString303() : StringTable.GetString302()));
        }

        /// <returns>False when the server's answer held no channels.</returns>
        private static bool PublishLineup(string zip, string id, string body)
        {
            string name;
            string[] channels = ParseChannels(body, out name);
            // False means the reply held no channels, which the caller treats as a failure.
            if (channels.Length == 0)
            {
                return false;
            }

            lock (sync)
            {
                if (zip != zipCode)
                {
                    // A ZIP code changed meanwhile drops the result but still reports success,
                    // since the server itself answered properly.
                    return true;
                }

                bool unchanged;
                // Counts as unchanged only when the id, the name and the joined channel lines all
                // match what is in use.
                if (id == lineupId && (name ?? id) == lineupName)
                {
                    unchanged = string.Join(StringTable.GetString89(), channels) == string.Join(StringTable.GetString89(), lineupChannels);
                }
                else
                {
                    unchanged = false;
                }

                // The source is set even when nothing else changed, so the status shows where the
                // current lineup came from.
                lineupSource = StringTable.GetString304();
                if (unchanged)
                {
                    return true;
                }

                lineupId = id;
                lineupName = name ?? id;
                lineupChannels = channels;
                version++;
                // The header lines hold the ZIP code, id and name that RestoreCachedLineup reads
                // back after a restart.
                SaveCache(GetLineupCachePath(), new string[] { StringTable.GetString305() + zip, StringTable.GetString306() + id, StringTable.GetString307() + lineupName }, channels);
            }

            AppLog.Info(StringTable.GetString284() + channels.Length.ToString() + StringTable.GetString308() + (name ?? id) + StringTable.GetString309() + zip + StringTable.GetString310());
            return true;
        }

        private static void PublishZipChannels(string body)
        {
            string name;
            string[] channels = ParseChannels(body, out name);
            // Fewer than 50 channels is logged and ignored, and the list in use stays.
            if (channels.Length < MinimumChannels)
            {
                AppLog.Info(StringTable.GetString311() + channels.Length.ToString() + StringTable.GetString312());
                return;
            }

            lock (sync)
            {
                bool unchanged = zipChannels != null && string.Join(StringTable.GetString89(), channels) == string.Join(StringTable.GetString89(), zipChannels);
                zipSource = StringTable.GetString304();
                if (unchanged)
                {
                    return;
                }

                zipChannels = channels;
                version++;
                // Saved with no header lines, since the main list isn't tied to a ZIP code.
                SaveCache(GetZipCachePath(), new string[0], channels);
            }

            AppLog.Info(StringTable.GetString284() + channels.Length.ToString() + StringTable.GetString313());
        }

        /// <summary>Loads the lists the driver ships with, once.</summary>
        private static void LoadBuiltIn()
        {
            // A missing resource parses to an empty array, not null, so a failed load is not
            // retried.
            if (defaultChannels != null)
            {
                return;
            }

            string name;
            defaultChannels = ParseChannels(ReadResource(StringTable.GetString288()), out name);
            defaultLineupChannels = ParseChannels(ReadResource(StringTable.GetString314()), out name);
            if (defaultChannels.Length == 0)
            {
                AppLog.Error(StringTable.GetString315());
            }
        }

        /// <summary>Drops the lineup of the previous ZIP code and picks up whatever is saved or built in for the current one.</summary>
        private static void ResetForZip()
        {
            // The caller holds sync; a saved main list is used only with a remote server and only
            // when it has at least 50 channels.
            zipChannels = null;
            zipSource = null;
            if (IsRemoteServer())
            {
                string name;
                string[] cached = ReadCachedChannels(GetZipCachePath(), out name);
                if (cached.Length >= MinimumChannels)
                {
                    zipChannels = cached;
                    zipSource = StringTable.GetString316();
                }
            }

            lineupSource = null;
            lineupName = null;
            lineupId = null;
            lineupChannels = new string[0];
            // With no ZIP code, the lineup stays empty.
            if (zipCode == null)
            {
                return;
            }

            // A saved lineup for this ZIP code is preferred; otherwise the built-in one is tried.
            if (IsRemoteServer() && RestoreCachedLineup())
            {
                return;
            }

            LoadBuiltInLineup();
        }

        /// <summary>Restores the saved lineup when it was fetched for the current ZIP code.</summary>
        private static bool RestoreCachedLineup()
        {
            string name;
            // The same saved file is read twice, once for its channels and once for its header
            // lines.
            string[] channels = ReadCachedChannels(GetLineupCachePath(), out name);
            string savedZip = null;
            string savedId = null;
            foreach (string line in ReadCachedHeaders(GetLineupCachePath()))
            {
                if (line.StartsWith(StringTable.GetString317(), StringComparison.Ordinal))
                {
                    // The fixed offsets 6 and 12 remove the header prefixes matched here, so they
                    // depend on the lengths of those prefixes.
                    savedZip = line.Substring(6).Trim();
                }
                else if (line.StartsWith(StringTable.GetString318(), StringComparison.Ordinal))
                {
                    savedId = line.Substring(12).Trim();
                }
            }

            // Rejected unless the saved ZIP code equals the current one, the id is present and
            // matches the pattern, and at least one channel was read.
            if (savedZip != zipCode || savedId == null || !lineupIdPattern.IsMatch(savedId) || channels.Length == 0)
            {
                return false;
            }

            lineupId = savedId;
            lineupName = name ?? savedId;
            lineupChannels = channels;
            lineupSource = StringTable.GetString316();
            return true;
        }

        /// <summary>Picks the built-in lineup for the current ZIP code, if one ships with the driver.</summary>
        private static void LoadBuiltInLineup()
        {
            // Cleared first, so a ZIP code missing from the built-in index leaves no lineup
            // instead of the previous one.
            lineupSource = null;
            lineupName = null;
            lineupId = null;
            lineupChannels = new string[0];
            string id = FindLineupId(ReadResource(StringTable.GetString290()), zipCode);
            if (id == null)
            {
                return;
            }

            string name;
            string[] channels = ParseChannels(ReadResource(StringTable.GetString319() + id + StringTable.GetString87()), out name);
            if (channels.Length == 0)
            {
                // A lineup listed in the index but with an empty or missing file is logged as an
                // error and leaves no lineup.
                AppLog.Error(StringTable.GetString320() + id + StringTable.GetString321() + id + StringTable.GetString87());
                return;
            }

            lineupId = id;
            lineupName = name ?? id;
            lineupChannels = channels;
            lineupSource = StringTable.GetString281();
        }

        private static void EnsureLoaded()
        {
            // The caller holds sync; loaded is set before loading, so the work runs only once.
            if (loaded)
            {
                return;
            }

            loaded = true;
            LoadBuiltIn();
            ResetForZip();
        }

        private static string ReadResource(string name)
        {
            try
            {
                // The resource name is a fixed prefix plus the name given; a missing resource or
                // any read error gives null, which the parsers treat as empty.
                using (Stream stream = typeof(LineupService).Assembly.GetManifestResourceStream(StringTable.GetString322() + name))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Channel lines of a listing, and the listing's own name when it gives one.</summary>
        private static string[] ParseChannels(string text, out string name)
        {
            name = null;
            List<string> channels = new List<string>();
            foreach (string line in SplitLines(text))
            {
                int tab;
                if (line.StartsWith(StringTable.GetString323(), StringComparison.OrdinalIgnoreCase))
                {
                    // The first 9 characters are removed; a name of 1 to 80 characters is kept,
                    // and a later name line replaces an earlier one.
                    string value = line.Substring(9).Trim();
                    if (value.Length > 0 && value.Length <= 80)
                    {
                        name = value;
                    }
                }
                else
                {
                    tab = line.LastIndexOf('\t');
                    // A channel line mustn't start with the header marker, must have a tab after
                    // its first character, and the text after its last tab must pass
                    // IsValidPairingCode; the whole trimmed line is stored.
                    if (!line.StartsWith(StringTable.GetString92(), StringComparison.Ordinal) && tab > 0 && LoungePairing.IsValidPairingCode(line.Substring(tab + 1).Trim()))
                    {
                        channels.Add(line);
                    }
                }
            }

            return channels.ToArray();
        }

        private static IEnumerable<string> SplitLines(string text)
        {
            // One fixed string is removed before splitting on '\n'; lines are trimmed, blank ones
            // dropped, and null text yields none.
            foreach (string line in (text ?? string.Empty).Replace(StringTable.GetString132(), string.Empty).Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.Length > 0)
                {
                    yield return trimmed;
                }
            }
        }

        /// <summary>As ParseChannels, from a saved file - an empty listing on a missing or bad file.</summary>
        private static string[] ReadCachedChannels(string path, out string name)
        {
            name = null;
            try
            {
                string text = CachedFileStore.ReadAllText(path);
                // A null read gives an empty listing, the same as a failed one.
                return text != null ? ParseChannels(text, out name) : new string[0];
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        /// <summary>The header lines of a saved file.</summary>
        private static IEnumerable<string> ReadCachedHeaders(string path)
        {
            try
            {
                string text = CachedFileStore.ReadAllText(path);
                if (text == null)
                {
                    return new string[0];
                }

                List<string> headers = new List<string>();
                foreach (string line in SplitLines(text))
                {
                    // Header lines begin with the marker that ParseChannels skips, so headers and
                    // channels can share one file.
                    if (line.StartsWith(StringTable.GetString92(), StringComparison.Ordinal))
                    {
                        headers.Add(line);
                    }
                }

                return headers;
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        /// <summary>Saves a listing with its header lines, so a restart still knows it.</summary>
        private static void SaveCache(string path, string[] headers, string[] channels)
        {
            try
            {
                List<string> lines = new List<string>();
                // The file starts with a fixed line, then the headers, then the channels; a
                // failure to write is only logged.
                lines.Add(StringTable.GetString324());
                lines.AddRange(headers);
                lines.AddRange(channels);
                CachedFileStore.WriteAllText(path, string.Join(StringTable.GetString89(), lines) + StringTable.GetString89());
            }
            catch (Exception e)
            {
                AppLog.Error(StringTable.GetString325() + e.Message);
            }
        }

        private static void DeleteCache(string path)
        {
            try
            {
                // A failed delete is ignored; ClearLineup goes on to the built-in lineup either
                // way.
                CachedFileStore.DeleteIfExists(path);
            }
            catch (Exception)
            {
            }
        }
    }
}
