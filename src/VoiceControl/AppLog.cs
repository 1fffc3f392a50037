using System;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using TextResources;

namespace VoiceControl
{
    /// <summary>
    /// Best-effort logging for the voice domain: the console, the error
    /// log and one shared file log. Logging never throws.
    /// </summary>
    internal static class AppLog
    {
        /// User-writable log directory on the target.
        private const string DebugDirectory = @"\user\Data\ThirdParty\ValdeBex\CleanAppleTVoice";

        /// One shared diagnostic log file for the whole voice domain.
        private const string DebugLogFile = @"\user\Data\ThirdParty\ValdeBex\CleanAppleTVoice\CleanAppleTVoiceLog.txt";

        /// <summary>
        /// Serializes file appends so lines from the session, worker and listener threads never
        /// interleave.
        /// </summary>
        private static readonly object LogSync = new object();
        /// <summary>
        /// False until the first successful write, so each process start truncates the file once
        /// and then appends.
        /// </summary>
        private static bool logOpened;

        /// Informational line: the error log plus the file log.
        internal static void Info(string line)
        {
            Emit(StringTable.GetString647(), line);
            try { ErrorLog.Notice(StringTable.GetString648() + line); } catch { }
        }

        /// Warning line: the error log plus the file log.
        internal static void Warn(string line)
        {
            Emit(StringTable.GetString649(), line);
            try { ErrorLog.Warn(StringTable.GetString648() + line); } catch { }
        }

        /// Error line: the error log plus the file log.
        internal static void Error(string line)
        {
            Emit(StringTable.GetString650(), line);
            try { ErrorLog.Error(StringTable.GetString648() + line); } catch { }
        }

        private static void Emit(string level, string line)
        {
            // The console line carries no level tag; the level reaches only the file log.
            try { CrestronConsole.PrintLine(StringTable.GetString648() + line); } catch { }

            lock (LogSync)
            {
                try
                {
                    // The directory is recreated on demand, so deleting it at runtime only loses
                    // lines until the next write.
                    if (!Directory.Exists(StringTable.GetString119()))
                    {
                        Directory.CreateDirectory(StringTable.GetString119());
                    }

                    // The append flag is false on the first write, which overwrites any log left
                    // by a previous run.
                    using (StreamWriter writer = new StreamWriter(StringTable.GetString651(), logOpened, System.Text.Encoding.UTF8))
                    {
                        writer.WriteLine(DateTime.Now.ToString(StringTable.GetString652()) + StringTable.GetString53() + level + StringTable.GetString53() + line);
                    }

                    // Set only after the write succeeded, so a failed first attempt still
                    // truncates on the next try.
                    logOpened = true;
                }
                catch
                {
                    // Logging must never break the button path.
                }
            }
        }
    }
}
