/*
 * Supplies the Groq API key from three sources in priority order: the key set in memory by
 * SaveApiKey, the first line of the key file, then a built-in table value, with the file and
 * built-in values used only if IsValidKey accepts them. GetKeyStateMessage and GetKeyStatusLine
 * report which source wins by the same order. SaveApiKey never touches the file; WriteKeyFile and
 * DeleteKeyFile manage it separately, and the file is reread on every lookup.
 */
using System;
using System.Threading;
using Crestron.SimplSharp.CrestronIO;
using TextResources;

namespace VoiceControl
{
    internal static class GroqApiKeyStore
    {
        internal const string ApiKeyName = "groqApiKey";
        /// <summary>
        /// Volatile so a key saved on one thread is seen by lookups on other threads; null means
        /// there is no in-memory key.
        /// </summary>
        private static volatile string savedKey;
        private const string PlaceholderKey = "CHANGE_ME_RUN_CONFIGURE_GROQKEY";
        private sealed class KeyValidator
        {
            public string KeyText;
            internal void Validate()
            {
                string message;
                // TestConnection returns the HTTP status, or 0 when the request could not be sent,
                // so anything other than 200 is logged as an error.
                if (GroqClient.TestConnection(KeyText, out message) == 200)
                    AppLog.Info(StringTable.GetString1105() + message);
                else
                    AppLog.Error(StringTable.GetString1105() + message);
            }
        }
        private static string GetKeyFilePath() { return CachedFileStore.ResolveCachedCopy(StringTable.GetString119(), StringTable.GetString462(), null); }
        internal static string GetApiKey()
        {
            // A saved key is not checked again here because SaveApiKey stores only keys that
            // passed IsValidKey.
            string key = savedKey;
            if (key != null) return key;
            string fileKey = ReadKeyFile();
            if (IsValidKey(fileKey)) return fileKey;
            if (!IsValidKey(StringTable.GetString463())) return null;
            return StringTable.GetString463();
        }
        internal static string GetKeyStateMessage()
        {
            if (savedKey != null) return StringTable.GetString464();
            if (IsValidKey(ReadKeyFile()))
                return StringTable.GetString465();
            if (!IsValidKey(StringTable.GetString463()))
                return StringTable.GetString466();
            return StringTable.GetString281();
        }
        internal static string GetKeyStatusLine()
        {
            if (GetApiKey() != null) return StringTable.GetString467() + GetKeyStateMessage() + StringTable.GetString20();
            if (!Crestron.RAD.Drivers.CableBoxes.TsrVoiceProbe.BridgeInUse)
                return StringTable.GetString468();
            return StringTable.GetString469();
        }
        internal static void SaveApiKey(string key)
        {
            KeyValidator validator = new KeyValidator();
            validator.KeyText = (key ?? string.Empty).Trim();
            // One table word, in any letter case, counts as an empty key and clears the saved key.
            if (validator.KeyText.Equals(StringTable.GetString25(), StringComparison.OrdinalIgnoreCase))
                validator.KeyText = string.Empty;
            string previous = savedKey;
            if (validator.KeyText.Length == 0)
            {
                savedKey = null;
                if (previous != null)
                    AppLog.Info(StringTable.GetString470() + GetKeyStatusLine());
                return;
            }
            // An invalid key also discards any key saved before, so lookups fall back to the file
            // or the built-in value.
            if (!IsValidKey(validator.KeyText))
            {
                savedKey = null;
                AppLog.Error(StringTable.GetString471());
                return;
            }
            savedKey = validator.KeyText;
            // Saving the same key again skips the log line and the connection test, so repeated
            // saves start no extra threads.
            if (validator.KeyText == previous) 
                return;
            AppLog.Info(StringTable.GetString472());
            // The connection test runs on a background thread, so the caller does not wait on the
            // network and the thread does not block process exit.
            new Thread(validator.Validate) { IsBackground = true, Name = StringTable.GetString473() }.Start();
        }
        internal static void WriteKeyFile(string key)
        {
            CachedFileStore.EnsureDirectory(GetKeyFilePath());
            using (StreamWriter streamWriter = new StreamWriter(GetKeyFilePath(), false, System.Text.Encoding.ASCII))
                streamWriter.WriteLine(key);
        }
        internal static void DeleteKeyFile()
        {
            if (File.Exists(GetKeyFilePath()))
                File.Delete(GetKeyFilePath());
        }
        internal static bool IsValidKey(string key)
        {
            // A valid key has 20 to 200 characters of printable ASCII from 33 to 126, so no spaces
            // or control characters, and must not start with one table prefix; for example, a
            // 19-character key or a key containing a space fails.
            if (string.IsNullOrEmpty(key) || key.Length < 20 || key.Length > 200
                || key.StartsWith(StringTable.GetString474(), StringComparison.Ordinal))
                return false;
            for (int i = 0; i < key.Length; i++)
            {
                char ch = key[i];
                if (ch <= 32 || ch > 126)
                    return false;
            }
            return true;
        }
        private static string ReadKeyFile()
        {
            // Any read error is treated the same as a missing key file.
            try
            {
                if (!File.Exists(GetKeyFilePath())) return null;
                using (StreamReader streamReader = new StreamReader(GetKeyFilePath(), System.Text.Encoding.ASCII))
                {
                    string line = streamReader.ReadLine();
                    return line == null ? null : line.Trim();
                }
            }
            catch (Exception) { return null; }
        }
    }
}
