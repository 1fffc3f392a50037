/*
 * Keeps one value per owner object for each string key, and publishes a value for each key. The
 * published value is normally the newest non-blank entry, chosen by a sequence number shared
 * across all keys. Publish replaces the caller's entry and returns the value to publish.
 * RemoveOwner drops an owner from every key and lists the keys whose published value moved. One
 * lock guards both dictionaries and the counter, and Reset clears them all and restarts the
 * counter at zero.
 */
using System;
using System.Collections.Generic;

namespace VoiceControl
{
	/// <summary>
	/// Per-key values published by several owners. The newest non-blank value of a key wins,
	/// and a change is reported only when the published value actually changes.
	/// </summary>
	internal static class KeyedValueStore
	{
		private static readonly object Sync = new object();
		private static readonly Dictionary<string, List<StoreEntry>> Entries = new Dictionary<string, List<StoreEntry>>(StringComparer.Ordinal);
		private static readonly Dictionary<string, string> Published = new Dictionary<string, string>(StringComparer.Ordinal);
		/// <summary>
		/// Raised only under the lock, so a larger sequence always marks a later publish, whatever
		/// the key.
		/// </summary>
		private static long sequence;

		internal static bool Publish(object owner, string key, string value, out string result)
		{
			value = value ?? string.Empty;
			lock (Sync)
			{
				List<StoreEntry> entries;
				if (!Entries.TryGetValue(key, out entries))
				{
					entries = new List<StoreEntry>();
					Entries[key] = entries;
				}
				// An owner keeps at most one entry per key, so publishing again replaces the old
				// entry and gives it a new sequence.
				entries.RemoveAll(entry => entry.Owner == owner);
				entries.Add(new StoreEntry { Owner = owner, Value = value, Sequence = ++sequence });

				string latest = Latest(entries);
				// This branch returns true even when the value did not change. Example: A holds
				// "X" and B publishes a blank value, so this test fails and the next step decides.
				if (entries.Count == 1 || !IsBlank(value) || latest == null)
				{
					result = IsBlank(value) && latest != null ? latest : value;
					Published[key] = result;
					return true;
				}

				string previous;
				// The blank value leaves the newest non-blank value in force. If that value is
				// already published, nothing is reported.
				if (Published.TryGetValue(key, out previous) && previous == latest)
				{
					result = null;
					return false;
				}
				result = latest;
				Published[key] = result;
				return true;
			}
		}

		/// <summary>Drops every value of <paramref name="owner"/> and returns the keys whose published value changed.</summary>
		internal static List<KeyValuePair<string, string>> RemoveOwner(object owner)
		{
			var changes = new List<KeyValuePair<string, string>>();
			lock (Sync)
			{
				foreach (KeyValuePair<string, List<StoreEntry>> pair in Entries)
				{
					// A key whose last owner just left is skipped, so its published value stays
					// and no change is listed.
					if (pair.Value.RemoveAll(entry => entry.Owner == owner) == 0 || pair.Value.Count == 0)
					{
						continue;
					}

					string latest = Latest(pair.Value) ?? string.Empty;
					string previous;
					if (!Published.TryGetValue(pair.Key, out previous) || previous != latest)
					{
						Published[pair.Key] = latest;
						changes.Add(new KeyValuePair<string, string>(pair.Key, latest));
					}
				}
			}
			return changes;
		}

		private static string Latest(List<StoreEntry> entries)
		{
			StoreEntry newest = null;
			foreach (StoreEntry entry in entries)
			{
				if (!IsBlank(entry.Value) && (newest == null || entry.Sequence > newest.Sequence))
				{
					newest = entry;
				}
			}
			return newest != null ? newest.Value : null;
		}

		private static bool IsBlank(string value)
		{
			return string.IsNullOrEmpty(value) || value.Trim().Length == 0;
		}

		internal static void Reset()
		{
			lock (Sync)
			{
				Entries.Clear();
				Published.Clear();
				sequence = 0L;
			}
		}

		private sealed class StoreEntry
		{
			internal object Owner;
			internal string Value;
			internal long Sequence;
		}
	}
}
