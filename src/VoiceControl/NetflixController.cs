/*
 * Keeps Netflix settings per VoiceRoute in a NetflixState and updates them from key/value
 * commands: one key enables or disables the feature, one sets a profile navigation sequence, and
 * four set wait times given in seconds and stored as milliseconds. Helper methods validate profile
 * sequences and wait values, clean spoken search text, and render the state as a status line.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.RAD.Drivers.CableBoxes;
using TextResources;

namespace VoiceControl
{
    internal static class NetflixController
    {
        internal const string NetflixPackageName = "com.netflix.Netflix";
        internal const string SelectProfileKey = "netflixSelectProfile";
        internal const string SearchPathKey = "netflixSearchPath";
        internal const string ProfileWaitKey = "netflixProfileWait";
        internal const string HomeWaitKey = "netflixHomeWait";
        internal const string SwitcherWaitKey = "netflixSwitcherWait";
        internal const string ResultsWaitKey = "netflixResultsWait";
        internal const string HomeSequence = "up,up,up,left,down";
        private const string ProfileSelectSequence = "down,select";
        private const int MaxProfileSteps = 20;
        private const double MaxWaitSeconds = 30d;

        /// <summary>
        /// SanitizeSearch cuts matches of this case-insensitive pattern from search text, after
        /// SpacePattern matches have been replaced.
        /// </summary>
        private static readonly Regex NoisePattern = new Regex(StringTable.GetString574(), RegexOptions.IgnoreCase);
        private static readonly Regex SpacePattern = new Regex(StringTable.GetString190());

        internal static bool IsNetflixCommand(string key)
        {
            // These six keys are exactly the ones HandleNetflixCommand branches on; any other key
            // passes through it with no effect.
            return key == StringTable.GetString535() || key == StringTable.GetString536() || key == StringTable.GetString537() || key == StringTable.GetString538() || key == StringTable.GetString539() || key == StringTable.GetString540();
        }

        /// <summary>
        /// Reads the route's state object once, so changes land on that route only; the wait keys
        /// fall back to 3000, 2000, 2000 and 1500 ms, the same as NetflixState's initial values.
        /// </summary>
        internal static void HandleNetflixCommand(string key, string value, Crestron.RAD.Drivers.CableBoxes.VoiceRoute route)
        {
            NetflixController.NetflixState netflix = route.Netflix;
            string text = (value ?? string.Empty).Trim();
            string routeLabel = Crestron.RAD.Drivers.CableBoxes.VoiceRoute.LiveCount > 1 ? StringTable.GetString177() + route.Name + StringTable.GetString20() : string.Empty;
            if (key == StringTable.GetString535())
            {
                string upperInvariant = text.ToUpperInvariant();
                // Four words disable the feature; every other value enables it, but a non-empty
                // value outside four accepted words also logs an error, so a typo still turns the
                // feature on.
                if (upperInvariant == StringTable.GetString25() || upperInvariant == StringTable.GetString541() || upperInvariant == StringTable.GetString542() || upperInvariant == StringTable.GetString505())
                    netflix.Enabled = false;
                else
                {
                    if (upperInvariant.Length != 0 && upperInvariant != StringTable.GetString543() && (upperInvariant != StringTable.GetString544() && upperInvariant != StringTable.GetString545()) && upperInvariant != StringTable.GetString546())
                        AppLog.Error(StringTable.GetString547());
                    netflix.Enabled = true;
                }
                AppLog.Info(StringTable.GetString548() + routeLabel + StringTable.GetString4() + (netflix.Enabled ? StringTable.GetString550() : StringTable.GetString549()));
            }
            else if (key == StringTable.GetString536())
            {
                string profile = NormalizeProfile(text);
                // An invalid sequence falls back to the default profile; the error is logged only
                // when some text was given, so an empty value resets silently.
                if (profile == null)
                {
                    if (text.Length != 0)
                        AppLog.Error(StringTable.GetString551() + MaxProfileSteps.ToString() + StringTable.GetString552() + StringTable.GetString553().ToUpperInvariant());
                    profile = StringTable.GetString553();
                }
                netflix.Profile = profile;
                AppLog.Info(StringTable.GetString548() + routeLabel + StringTable.GetString554() + profile.ToUpperInvariant());
            }
            else if (key == StringTable.GetString537())
                netflix.SearchWaitMs = ParseSeconds(text, 3000, StringTable.GetString555());
            else if (key == StringTable.GetString538())
                netflix.ProfileWaitMs = ParseSeconds(text, 2000, StringTable.GetString556());
            else if (key == StringTable.GetString539())
                netflix.HomeWaitMs = ParseSeconds(text, 2000, StringTable.GetString557());
            else if (key == StringTable.GetString540())
                netflix.ResultsWaitMs = ParseSeconds(text, 1500, StringTable.GetString558());
        }

        internal static string NormalizeProfile(string value)
        {
            // Splits on commas, spaces and semicolons and accepts 1 to 20 steps. Each step is
            // lowercased, two aliases are mapped to one token, and every step must be one of five
            // table words, or the whole sequence is rejected. The result is rejoined with a table
            // separator, so 21 steps or one unknown word return null.
            string[] strArray = (value ?? string.Empty).Split(new char[]
            {
                ',', ' ', ';'
            }, StringSplitOptions.RemoveEmptyEntries);
            if (strArray.Length == 0 || strArray.Length > MaxProfileSteps)
                return null;
            for (int index = 0; index < strArray.Length; ++index)
            {
                strArray[index] = strArray[index].ToLowerInvariant();
                if (strArray[index] == StringTable.GetString559() || strArray[index] == StringTable.GetString560())
                    strArray[index] = StringTable.GetString232();
                if (strArray[index] != StringTable.GetString249() && strArray[index] != StringTable.GetString250() && (strArray[index] != StringTable.GetString251() && strArray[index] != StringTable.GetString252()) && strArray[index] != StringTable.GetString232())
                    return null;
            }
            return string.Join(StringTable.GetString561(), strArray);
        }

        internal static int ParseSeconds(string value, int defaultMs, string settingName)
        {
            // Commas become dots so a decimal comma parses too: "1,5" gives 1500 ms and "2.25"
            // gives 2250 ms.
            string text = (value ?? string.Empty).Trim().Replace(',', '.');
            if (text.Length == 0)
                return defaultMs;
            double result;
            // Non-numbers, NaN and values outside 0 to 30 seconds, infinity included, fall back to
            // defaultMs; the error is logged only when settingName is given.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result) || double.IsNaN(result) || result < 0.0 || result > MaxWaitSeconds)
            {
                if (settingName != null)
                    AppLog.Error(StringTable.GetString562() + settingName + StringTable.GetString563() + MaxWaitSeconds.ToString() + StringTable.GetString564() + (defaultMs / 1000.0).ToString(CultureInfo.InvariantCulture));
                return defaultMs;
            }
            // Rounds to the nearest millisecond, so 0.0004 seconds becomes 0.
            return (int)Math.Round(result * 1000.0);
        }

        internal static string SanitizeSearch(string value)
        {
            StringBuilder stringBuilder = new StringBuilder();
            string input = value ?? string.Empty;
            for (int index = 0; index < input.Length; ++index)
            {
                char ch = input[index];
                // Control characters become spaces before the patterns run.
                stringBuilder.Append(char.IsControl(ch) ? ' ' : ch);
            }
            // The order matters: whitespace matches are replaced and edge punctuation is trimmed,
            // then noise matches are removed, then the edges are trimmed again to drop whatever
            // the removal left there.
            string str = NetflixController.NoisePattern.Replace(NetflixController.SpacePattern.Replace(stringBuilder.ToString(), StringTable.GetString53()).Trim(new char[]
            {
                ' ', '.', '!', '?', '"'
            }), string.Empty).Trim(new char[]
            {
                ' ', '.', '!', '?', '"'
            });
            // Empty text, text over 120 characters and one table word in any letter case all yield
            // null.
            if (str.Length == 0 || str.Length > 120 || str.Equals(StringTable.GetString565(), StringComparison.OrdinalIgnoreCase))
                return null;
            return str;
        }

        internal static string DescribeNetflixState(Crestron.RAD.Drivers.CableBoxes.VoiceRoute route, string suffix)
        {
            // A null route reports the default route's settings.
            NetflixController.NetflixState netflix = (route ?? Crestron.RAD.Drivers.CableBoxes.VoiceRoute.Default).Netflix;
            return StringTable.GetString566() + (netflix.Enabled ? StringTable.GetString232() : StringTable.GetString567()) + StringTable.GetString568() + netflix.SearchWaitMs.ToString() + StringTable.GetString569() + netflix.ProfileWaitMs.ToString() + StringTable.GetString570() + netflix.HomeWaitMs.ToString() + StringTable.GetString571() + netflix.ResultsWaitMs.ToString() + StringTable.GetString572() + netflix.Profile + StringTable.GetString573() + suffix;
        }

        internal sealed class NetflixState
        {
            /// <summary>
            /// Each field is volatile so updates show on other threads, but no lock ties the fields
            /// together, so a reader may see a mix of old and new values.
            /// </summary>
            internal volatile bool Enabled = true;
            internal volatile string Profile = StringTable.GetString553();
            internal volatile int SearchWaitMs = 3000;
            internal volatile int ProfileWaitMs = 2000;
            internal volatile int HomeWaitMs = 2000;
            internal volatile int ResultsWaitMs = 1500;
        }
    }
}
