using System;
using System.Collections.Generic;
using Crestron.SimplSharp.CrestronIO;
using System.Text;
using TextResources;

namespace VoiceControl
{
	/// <summary>
	/// Paths are built by plain concatenation with backslashes, so every folder constant is given
	/// without a trailing separator.
	/// </summary>
	static class CachedFileStore
	{
		internal const string ValdeBexFolder          = @"\user\Data\ThirdParty\ValdeBex";
		internal const string CleanAppleTvFolder          = @"\user\Data\ThirdParty\ValdeBex\CleanAppleTV";
		internal const string CleanAppleTvoiceFolder      = @"\user\Data\ThirdParty\ValdeBex\CleanAppleTVoice";
		internal const string ProgDataCleanAppleTvFolder  = @"\user\Data\ProgData\CleanAppleTV";
		const string Receipt = "CopiedFromEarlierVersions.txt";

		//Told about every shipped default that is copied into place, and about every copy that fails.
		internal static Action<string> MessageSink;

		//The path a file is read from. The first time a path is asked for and nothing is there yet, the shipped default is
		//copied in - once only: a receipt in the folder remembers what was copied, so a file deleted later is not brought back.
		static readonly HashSet<string> ResolvedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		internal static string ResolveCachedCopy(string folder, string relative, string shipped = null)
		{
			string target  = folder + StringTable.GetString88() + relative;
			string source  = shipped ?? StringTable.GetString114() + relative;
			string message = null;
			lock (ResolvedPaths)
			{
				// Only the first request for a path in this process may copy a default in; later
				// calls return the path without touching the disk.
				if (!ResolvedPaths.Add(target)) return target;
				try
				{
					if (!File.Exists(target) && File.Exists(source))
					{
						string receipt = folder + StringTable.GetString115();
						string listed = ReadAllText(receipt) ?? string.Empty;
						// A receipt line names the target, so each target gets its default once. A
						// line from an earlier run names the shipped file, which stands for the
						// target only when the default shipped path is used.
						if (!HasLine(listed, target) && !(shipped == null && HasLine(listed, source)))
						{
							EnsureDirectory(target);
							File.Copy(source, target);
							// The receipt is rewritten whole with the new line added, and only
							// after the copy worked, so a failed copy is tried again on the next
							// run.
							WriteAllText(receipt, listed + target + StringTable.GetString89());
							message = StringTable.GetString116() + source + StringTable.GetString117() + target;
						}
					}
				}
				catch (Exception x)
				{
					message = StringTable.GetString118() + source + StringTable.GetString117() + target + StringTable.GetString4() + x.Message;
				}
			}
			// The sink is read once into a local, and called outside the lock, so a slow or
			// throwing listener never blocks other path lookups.
			Action<string> notice = MessageSink;
			if (message != null && notice != null)
				try { notice(message); } catch (Exception) { }
			return target;
		}

		/// <summary>
		/// Lines are trimmed and compared ignoring case, so a receipt written with other line
		/// endings or casing still matches.
		/// </summary>
		static bool HasLine(string text, string wanted)
		{
			foreach (string line in text.Split('\n'))
				if (string.Equals(line.Trim(), wanted, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		internal static bool Exists(string path)
		{
			return File.Exists(path);
		}

		internal static DateTime GetModifiedTime(string path)
		{
			return File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.MinValue;
		}

		//null when there is no file.
		internal static string ReadAllText(string path)
		{
			if (!File.Exists(path)) return null;
			using (StreamReader r = new StreamReader(path, Encoding.UTF8)) return r.ReadToEnd();
		}

		internal static void WriteAllText(string path, string text)
		{
			EnsureDirectory(path);
			using (StreamWriter w = new StreamWriter(path, false, new UTF8Encoding(false))) w.Write(text);
		}

		internal static void DeleteIfExists(string path)
		{
			if (File.Exists(path)) File.Delete(path);
		}

		//Creates the containing folders.
		internal static void EnsureDirectory(string path)
		{
			// A path with no backslash, or with one only at its start, has no folder to create.
			int slash = path.LastIndexOf('\\');
			if (slash <= 0) return;
			string dir = path.Substring(0, slash);
			if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
		}
	}
}
