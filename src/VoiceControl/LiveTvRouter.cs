/*
 * Tracks which live-TV service voice requests should go to, per VoiceRoute, with a process-wide
 * fallback used when the current route has no setting of its own. ApplyLiveTvCommand turns a text
 * value into one of three settings and stores it on the route and in the globals.
 * ResolveLiveTvTarget then picks a service from that preference and from which services are
 * available. Both paths first run a one-time file deletion through CachedFileStore.
 */
using System;
using Crestron.RAD.Drivers.CableBoxes;
using TextResources;

namespace VoiceControl
{
    internal static class LiveTvRouter
    {
        internal const string LiveTvServiceKey = "liveTvService";
        internal const string DirecTvLabel = "DIRECTV";
        internal const string YouTubeTvLabel = "YouTube TV";
        private const string LegacyPreferenceFile = "\\user\\Data\\ProgData\\CleanAppleTV\\YouTubeTvPreferred.txt";
        private static readonly object syncRoot = new object();
        /// <summary>
        /// These two mirror the last setting applied to any route and serve routes whose
        /// LiveTvSetting is still null.
        /// </summary>
        private static volatile bool youTubeFirst;
        private static volatile string liveTvSetting = StringTable.GetString520();
        private static bool legacyChecked;

        internal static string GetLiveTvSetting()
        {
            return Crestron.RAD.Drivers.CableBoxes.VoiceRoute.Current.LiveTvSetting ?? LiveTvRouter.liveTvSetting;
        }

        internal static string ResolveLiveTvTarget(bool directvAvailable, bool youTubeTvAvailable)
        {
            LiveTvRouter.RemoveLegacyPreference();
            Crestron.RAD.Drivers.CableBoxes.VoiceRoute current = Crestron.RAD.Drivers.CableBoxes.VoiceRoute.Current;
            // The route's own flag wins when the route has a setting. The order is: YouTube TV
            // when it is preferred and available, else DirecTV if available, else YouTube TV, else
            // null. For example, with no preference, DirecTV missing and YouTube TV present, the
            // same value as the YouTube-first branch comes back.
            if ((current.LiveTvSetting != null ? current.LiveTvYouTubeFirst : LiveTvRouter.youTubeFirst) && youTubeTvAvailable)
                return StringTable.GetString517();
            if (directvAvailable)
                return StringTable.GetString518();
            if (youTubeTvAvailable)
                return StringTable.GetString517();
            return null;
        }

        internal static void ApplyLiveTvCommand(string value, Crestron.RAD.Drivers.CableBoxes.VoiceRoute route)
        {
            // The value is uppercased, two table strings are removed from it, and it is trimmed
            // before matching.
            string choice = (value ?? string.Empty).ToUpperInvariant().Replace(StringTable.GetString53(), string.Empty).Replace(StringTable.GetString519(), string.Empty).Trim();
            // Empty input and two words select the default setting; anything unrecognized logs an
            // error and falls back to the same default.
            if (choice.Length == 0 || choice == StringTable.GetString520() || choice == StringTable.GetString25())
            {
                LiveTvRouter.SetLiveTv(route, StringTable.GetString520(), false, StringTable.GetString521());
            }
            else if (choice == StringTable.GetString518() || choice == StringTable.GetString522())
            {
                LiveTvRouter.SetLiveTv(route, StringTable.GetString518(), false, StringTable.GetString523());
            }
            else if (choice == StringTable.GetString524() || choice == StringTable.GetString525() || choice == StringTable.GetString526())
            {
                LiveTvRouter.SetLiveTv(route, StringTable.GetString527(), true, StringTable.GetString528());
            }
            else
            {
                AppLog.Error(StringTable.GetString529());
                LiveTvRouter.SetLiveTv(route, StringTable.GetString520(), false, StringTable.GetString521());
            }
        }

        private static void SetLiveTv(Crestron.RAD.Drivers.CableBoxes.VoiceRoute route, string setting, bool preferYouTube, string description)
        {
            route.LiveTvYouTubeFirst = preferYouTube;
            route.LiveTvSetting = setting;
            LiveTvRouter.liveTvSetting = setting;
            LiveTvRouter.youTubeFirst = preferYouTube;
            LiveTvRouter.RemoveLegacyPreference();
            // The route name appears in the log only when more than one route is live.
            AppLog.Info(StringTable.GetString530() + (Crestron.RAD.Drivers.CableBoxes.VoiceRoute.LiveCount > 1 ? StringTable.GetString177() + route.Name + StringTable.GetString20() : string.Empty) + StringTable.GetString4() + description);
        }

        private static void RemoveLegacyPreference()
        {
            lock (LiveTvRouter.syncRoot)
            {
                // The flag is set under the lock before the file work, so only the first caller
                // ever attempts the deletion, even if that attempt throws; errors are logged, not
                // rethrown.
                if (LiveTvRouter.legacyChecked)
                    return;
                LiveTvRouter.legacyChecked = true;
            }
            try
            {
                if (!CachedFileStore.Exists(StringTable.GetString531()))
                    return;
                CachedFileStore.DeleteIfExists(StringTable.GetString531());
                AppLog.Info(StringTable.GetString532());
            }
            catch (Exception ex)
            {
                AppLog.Error(StringTable.GetString533() + ex.Message);
            }
        }
    }
}
