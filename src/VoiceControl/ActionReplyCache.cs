/*
 * Remembers action replies for recently seen phrases, keyed by the text after
 * ChannelLookup.KeepAlphanumeric, so phrases that differ only in spacing or punctuation share one
 * entry. Store and GetCached both lock syncRoot and compare expiry with a time the caller passes
 * in, so callers must pass times from the same clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TextResources;

namespace VoiceControl
{
    internal static class ActionReplyCache
    {
        private const int MaxEntries = 300;
        private static readonly TimeSpan DefaultLifetime = TimeSpan.FromDays(7);
        private static readonly TimeSpan MediumLifetime = TimeSpan.FromMinutes(20);
        private static readonly TimeSpan ShortLifetime = TimeSpan.FromMinutes(3);
        private static readonly object syncRoot = new object();

        private static readonly Dictionary<string, CacheEntry> entries = new Dictionary<string, CacheEntry>(StringComparer.Ordinal);

        private sealed class CacheEntry
        {
            internal ReplyResolver.ActionReply Reply;
            internal DateTime Expiry;
        }

        internal static void Store(string text, ReplyResolver.ActionReply reply, DateTime now)
        {
            string normalized = ChannelLookup.KeepAlphanumeric(text ?? string.Empty);
            if (normalized.Length == 0 || reply == null)
                return;
            // Lifetime depends on reply.Type: one type lives 20 minutes, another 3 minutes, and
            // every other type 7 days.
            TimeSpan lifetime = reply.Type == StringTable.GetString534() ? MediumLifetime : (reply.Type == StringTable.GetString139() ? ShortLifetime : DefaultLifetime);
            lock (syncRoot)
            {
                // Keeps the map at 300 entries or fewer: expired entries are swept first, and if
                // all 300 are still live the whole cache is dropped before the new entry goes in.
                if (entries.Count >= MaxEntries)
                {
                    foreach (string key in entries.Where(entry => entry.Value.Expiry <= now).Select(entry => entry.Key).ToList())
                        entries.Remove(key);
                    if (entries.Count >= MaxEntries)
                        entries.Clear();
                }
                entries[normalized] = new CacheEntry()
                {
                    Reply = reply,
                    Expiry = now.Add(lifetime)
                };
            }
        }

        internal static ReplyResolver.ActionReply GetCached(string text, DateTime now)
        {
            string normalized = ChannelLookup.KeepAlphanumeric(text ?? string.Empty);
            lock (syncRoot)
            {
                CacheEntry entry;
                // Expired entries are not removed here; they stay until a Store on a full cache
                // sweeps them.
                return (entries.TryGetValue(normalized, out entry) && now < entry.Expiry) ? entry.Reply : null;
            }
        }
    }
}
