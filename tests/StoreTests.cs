/*
 * Covers four stores: the shared keyed store, where each owner publishes values and the newest
 * non-blank value wins; the reply cache, with lifetimes by reply type and a size limit; the file
 * store, which copies a shipped default once and records the copy in a receipt; and the cloud
 * key's shape rules. The keyed store and the reply cache are static, so the keyed test resets the
 * store at both ends, and the cache tests use times far apart from each other.
 */
using System;
using System.Collections.Generic;
using TextResources;
using VoiceControl;
using Xunit;

namespace AppleTvShell.Tests
{
    /// <summary>Shared settings, the reply cache, shipped defaults and the cloud key's shape.</summary>
    public sealed class StoreTests
    {
        [Fact]
        public void TheNewestNonBlankValueWinsAndRemovingAnOwnerReportsOnlyChangedKeys()
        {
            KeyedValueStore.Reset();
            object first = new object(), second = new object(), third = new object();
            string result;
            // Publish returns true when the winning value changes and gives that value in result.
            // When second blanks its value, first's "x" wins again, and an empty value from a new
            // owner changes nothing.
            Assert.True(KeyedValueStore.Publish(first, "key", "x", out result));
            Assert.True(KeyedValueStore.Publish(second, "key", "y", out result));
            Assert.Equal("y", result);
            Assert.True(KeyedValueStore.Publish(second, "key", " ", out result));
            Assert.Equal("x", result);
            Assert.False(KeyedValueStore.Publish(third, "key", string.Empty, out result));

            KeyedValueStore.Publish(first, "same", "v", out result);
            KeyedValueStore.Publish(second, "same", "v", out result);
            // Removing first leaves "key" with only a blank value, so it is reported as empty.
            // "same" still holds "v" from second, so it is not reported.
            Assert.Equal(new[] { new KeyValuePair<string, string>("key", string.Empty) }, KeyedValueStore.RemoveOwner(first));
            KeyedValueStore.Reset();
        }

        [Fact]
        public void CachedRepliesLiveByTheirTypeAndExpiredOnesAreHidden()
        {
            DateTime now = new DateTime(2090, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Lookups ignore case and trailing punctuation, so "Channel?" is found as "channel".
            // Lifetimes by type are as follows: channel over 19 but under 21 minutes, answer over
            // 2 but under 4, link over 6 but under 8 days.
            ActionReplyCache.Store("Channel?", Reply(StringTable.GetString534()), now);
            ActionReplyCache.Store("Answer!", Reply(StringTable.GetString139()), now);
            ActionReplyCache.Store("Link.", Reply("link"), now);
            Assert.NotNull(ActionReplyCache.GetCached("channel", now.AddMinutes(19)));
            Assert.Null(ActionReplyCache.GetCached("channel", now.AddMinutes(21)));
            Assert.NotNull(ActionReplyCache.GetCached("answer", now.AddMinutes(2)));
            Assert.Null(ActionReplyCache.GetCached("answer", now.AddMinutes(4)));
            Assert.NotNull(ActionReplyCache.GetCached("link", now.AddDays(6)));
            Assert.Null(ActionReplyCache.GetCached("link", now.AddDays(8)));
        }

        [Fact]
        public void AFullCacheDropsExpiredEntriesFirstAndOtherwiseClears()
        {
            DateTime now = new DateTime(2100, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            for (int i = 0; i < 300; i++)
            {
                ActionReplyCache.Store("short" + i, Reply(StringTable.GetString139()), now);
            }
            // At +4 minutes the 300 short answers have expired, so storing "keep" in the full
            // cache drops them and keeps the new entry.
            ActionReplyCache.Store("keep", Reply("link"), now.AddMinutes(4));
            Assert.NotNull(ActionReplyCache.GetCached("keep", now.AddMinutes(5)));

            for (int i = 0; i < 299; i++)
            {
                ActionReplyCache.Store("long" + i, Reply("link"), now.AddMinutes(5));
            }
            // With 299 links plus "keep" the cache holds 300 live entries. "last" finds it full
            // with nothing expired, so the cache is cleared: "keep" is gone and only "last"
            // remains.
            ActionReplyCache.Store("last", Reply("link"), now.AddMinutes(5));
            Assert.Null(ActionReplyCache.GetCached("keep", now.AddMinutes(6)));
            Assert.NotNull(ActionReplyCache.GetCached("last", now.AddMinutes(6)));
        }

        [Fact]
        public void AShippedDefaultIsCopiedOnceAndAReceiptedOneIsNotBroughtBack()
        {
            // Names are unique so that runs and tests never share files.
            string shipped = "shipped-" + Guid.NewGuid().ToString("N");
            CachedFileStore.WriteAllText(shipped, "default");
            string folder = "store-" + Guid.NewGuid().ToString("N");
            string copy = CachedFileStore.ResolveCachedCopy(folder, "a.txt", shipped);
            Assert.Equal("default", CachedFileStore.ReadAllText(copy));
            // The first resolve copies the shipped default into the folder and writes the copy's
            // path into the folder's receipt file.
            Assert.Contains(copy, CachedFileStore.ReadAllText(folder + StringTable.GetString115()));
            CachedFileStore.DeleteIfExists(copy);
            // The receipt lists the deleted copy, so resolving the same target again does not
            // bring it back.
            Assert.False(CachedFileStore.Exists(CachedFileStore.ResolveCachedCopy(folder, "a.txt", shipped)));
            // Another target in the folder still gets the same shipped default.
            Assert.Equal("default", CachedFileStore.ReadAllText(CachedFileStore.ResolveCachedCopy(folder, "b.txt", shipped)));

            // A receipt from an earlier run, in other casing and line endings, names the default shipped file.
            string earlier = "store-" + Guid.NewGuid().ToString("N");
            string relative = Guid.NewGuid().ToString("N") + ".txt";
            CachedFileStore.WriteAllText(StringTable.GetString114() + relative, "default");
            CachedFileStore.WriteAllText(earlier + StringTable.GetString115(), "other\r\n" + (StringTable.GetString114() + relative).ToUpperInvariant() + "\r\n");
            // The receipt entry matches the default shipped path even though its casing and line
            // endings differ, so no copy is made.
            Assert.False(CachedFileStore.Exists(CachedFileStore.ResolveCachedCopy(earlier, relative)));
            CachedFileStore.DeleteIfExists(StringTable.GetString114() + relative);
        }

        [Fact]
        public void ACloudKeyIsTwentyToTwoHundredPrintableCharactersWithoutThePlaceholderPrefix()
        {
            // Keys of 20 to 200 characters pass. Null, a length outside that range, the
            // placeholder prefix, a space or a non-ASCII character each fail the check.
            Assert.True(GroqApiKeyStore.IsValidKey(new string('k', 20)));
            Assert.True(GroqApiKeyStore.IsValidKey(new string('k', 200)));
            Assert.False(GroqApiKeyStore.IsValidKey(null));
            Assert.False(GroqApiKeyStore.IsValidKey(new string('k', 19)));
            Assert.False(GroqApiKeyStore.IsValidKey(new string('k', 201)));
            Assert.False(GroqApiKeyStore.IsValidKey(StringTable.GetString474() + new string('k', 20)));
            Assert.False(GroqApiKeyStore.IsValidKey("kkkkkkkkkk kkkkkkkkkk"));
            Assert.False(GroqApiKeyStore.IsValidKey("kkkkkkkkkkkkkkkkkkkk\u00e9"));
        }

        private static ReplyResolver.ActionReply Reply(string type)
        {
            // Only Type changes the cache's behaviour here, because the lifetime depends on it;
            // Value is the same in every reply.
            return new ReplyResolver.ActionReply { Type = type, Value = "value" };
        }
    }
}
