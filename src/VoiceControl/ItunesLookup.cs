/*
 * Turns a spoken request into a search link in three stages. ResolveAppName accepts a request only
 * when it contains one of two service strings and the box's app list has the matching id, then
 * strips phrases to leave the name. SearchItunes sends that name as a query, reads the JSON reply
 * into SearchReply and Song, and passes the results to PickBestViewUrl. The caller gets one kind
 * of answer carrying the URL, or another kind carrying the app id when nothing matched. No state
 * is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using TextResources;

namespace VoiceControl
{
	//Music requests, answered from the public iTunes search: a spoken title, album or artist becomes a link the box's
	//music app can open.
	internal static class ItunesLookup
	{
		internal const string MusicAppId = "com.apple.TVMusic";

		/// <summary>
		/// Passed as the timeout argument of each search request.
		/// </summary>
		private const int LookupTimeout = 6;

		//The name asked for, with the request's leading phrases and the service words stripped - or null when the request
		//is not one for the music service, or the box does not list it.
		internal static string ResolveAppName(string text, IList<string> lines)
		{
			// A Shield route gets no name at all, before any text is parsed.
			if (VoiceRouteBridge.CurrentIsShield()) return null;
			string request = Normalize(text);
			// Checked on the normalized lower-case text with ordinal matching, so either service
			// string must appear in exactly that form.
			if (request.IndexOf(StringTable.GetString164(), StringComparison.Ordinal) < 0 && request.IndexOf(StringTable.GetString165(), StringComparison.Ordinal) < 0) return null;
			bool listed = false;
			// A null list counts as empty, so listed stays false and the result is null. A null
			// line becomes empty and has no tab, so the short-circuit skips Substring for it.
			foreach (string line in lines ?? new string[0])
			{
				int tab = (line ?? string.Empty).IndexOf('\t');
				if (tab > 0 && line.Substring(0, tab).Trim() == StringTable.GetString166()) listed = true;
			}
			if (!listed) return null;
			// StripPrefix removes at most one matching entry each time, so this drops one lead
			// phrase, then one filler.
			string name = StripPrefix(StripPrefix(request, LeadPhrases), Fillers);
			// Words are handled in array order, so each word sees the name as earlier words left
			// it. A word is cut as a leading word or after any joint at the end, and the name is
			// cleared when it is nothing but that word.
			foreach (string word in ServiceWords)
			{
				if (name.StartsWith(word + StringTable.GetString53(), StringComparison.Ordinal)) name = name.Substring(word.Length + 1);
				foreach (string joint in new string[] { StringTable.GetString41(), StringTable.GetString167(), StringTable.GetString168(), StringTable.GetString53() })
					if (name.EndsWith(joint + word, StringComparison.Ordinal)) name = name.Substring(0, name.Length - joint.Length - word.Length);
				if (name == word) name = string.Empty;
			}
			// Drops a fixed four characters after the match, so this count is tied to the length
			// of the checked string.
			if (name.StartsWith(StringTable.GetString169(), StringComparison.Ordinal)) name = name.Substring(4);
			name = StripPrefix(StripPrefix(name, LeadPhrases), Fillers);
			name = name.Replace(StringTable.GetString170(), StringTable.GetString53()).Trim();
			// Anything shorter than two characters, or equal to either rejected string, gives
			// null.
			if (name.Length >= 2 && name != StringTable.GetString171() && name != StringTable.GetString172()) return name;
			return null;
		}

		internal static ReplyResolver.ResolvedAnswer SearchItunes(string query, StringBuilder log)
		{
			// The query is percent-escaped, so "abba gold" is sent as "abba%20gold".
			string path = StringTable.GetString173() + Uri.EscapeDataString(query);
			int code;
			string body, error;
			string url = null;
			string match = null;
			// Only a reply with status 200 is parsed. A failed send or any other status leaves url
			// null.
			if (WebClientHelper.TrySendWithFallback(StringTable.GetString174(), path, null, null, null, null, LookupTimeout, false, out code, out body, out error) && code == 200)
			{
				SearchReply reply = WebClientHelper.DeserializeJson<SearchReply>(body);
				url = PickBestViewUrl(reply == null ? null : reply.Results, query, out match);
			}
			if (url == null)
			{
				// A nonzero status other than 200 is logged. When the status is 0 or 200, only the
				// error text is added, and only if there is one.
				log.Append(StringTable.GetString175() + query + StringTable.GetString176() + (code != 200 && code != 0 ? StringTable.GetString178() + code.ToString() + StringTable.GetString20() : string.IsNullOrEmpty(error) ? string.Empty : StringTable.GetString177() + error + StringTable.GetString20()) + StringTable.GetString179());
				// The fallback answer carries the same app id that ResolveAppName looks for in the
				// box's list.
				return new ReplyResolver.ResolvedAnswer { Kind = StringTable.GetString172(), Value = StringTable.GetString166(), Text = StringTable.GetString180() };
			}
			log.Append(StringTable.GetString181() + match + StringTable.GetString177() + url + StringTable.GetString20());
			return new ReplyResolver.ResolvedAnswer { Kind = StringTable.GetString182(), Value = url, Text = StringTable.GetString183() + url };
		}

		//Artist first, then album, then track; else the first result.
		internal static string PickBestViewUrl(IList<Song> songs, string query, out string match)
		{
			match = null;
			// With no results, match stays null as well.
			if (songs == null || songs.Count == 0) return null;
			// Both sides are compacted, so "The Beatles" and "the beatles!" both become
			// "thebeatles".
			string wanted = Compact(query);
			foreach (Song song in songs)
			{
				if (!string.IsNullOrEmpty(song.ArtistViewUrl) && Compact(song.ArtistName) == wanted)
				{
					match = StringTable.GetString184() + song.ArtistName;
					return CleanUrl(song.ArtistViewUrl);
				}
			}
			foreach (Song song in songs)
			{
				string album = Compact(Regex.Replace(song.CollectionName ?? string.Empty, StringTable.GetString185(), string.Empty));
				if (!string.IsNullOrEmpty(song.CollectionViewUrl) && album.Length > 0)
				{
					// The album may stand alone or be followed by the artist. For a name the
					// pattern leaves unchanged, "abbey road the beatles" gives
					// "abbeyroadthebeatles", which equals album plus artist.
					if (wanted == album || wanted == album + Compact(song.ArtistName))
					{
						match = StringTable.GetString186() + song.CollectionName;
						return Regex.Replace(CleanUrl(song.CollectionViewUrl), StringTable.GetString187(), string.Empty);
					}
				}
			}
			foreach (Song song in songs)
			{
				string title = Compact(song.TrackName);
				string artist = Compact(song.ArtistName);
				// The query must contain the title, and then either equal it or also contain the
				// artist. "yesterday the beatles" passes; "yesterday beatles" does not contain
				// "thebeatles".
				if (!string.IsNullOrEmpty(song.TrackViewUrl) && title.Length > 0 && wanted.Contains(title))
				{
					if (wanted == title || artist.Length > 0 && wanted.Contains(artist))
					{
						match = StringTable.GetString188() + song.TrackName + StringTable.GetString170() + song.ArtistName;
						return CleanUrl(song.TrackViewUrl);
					}
				}
			}
			Song first = songs[0];
			// Only the first result is tried here. If it has no track URL, the result is null even
			// when later songs have one, and match stays null.
			if (string.IsNullOrEmpty(first.TrackViewUrl)) return null;
			match = StringTable.GetString188() + first.TrackName + StringTable.GetString170() + first.ArtistName;
			return CleanUrl(first.TrackViewUrl);
		}

		private static string Normalize(string text)
		{
			// Lower-cases, applies two pattern replacements that each put in the separator string,
			// then trims.
			return Regex.Replace(Regex.Replace((text ?? string.Empty).ToLowerInvariant(), StringTable.GetString189(), StringTable.GetString53()), StringTable.GetString190(), StringTable.GetString53()).Trim();
		}

		private static string StripPrefix(string text, string[] prefixes)
		{
			foreach (string prefix in prefixes)
				if (text.StartsWith(prefix + StringTable.GetString53(), StringComparison.Ordinal)) return text.Substring(prefix.Length + 1);
			return text;
		}

		//Lower case, letters and digits only.
		private static string Compact(string text)
		{
			StringBuilder compact = new StringBuilder();
			// One replacement runs before filtering, so its output is kept only as far as it is
			// letters or digits.
			string lower = (text ?? string.Empty).ToLowerInvariant().Replace(StringTable.GetString191(), StringTable.GetString192());
			foreach (char c in lower)
				if (char.IsLetterOrDigit(c)) compact.Append(c);
			return compact.ToString();
		}

		private static string CleanUrl(string url)
		{
			// Two pattern passes: the first removes matches, the second rewrites them.
			return Regex.Replace(Regex.Replace(url ?? string.Empty, StringTable.GetString193(), string.Empty), StringTable.GetString194(), StringTable.GetString195());
		}

		private static readonly string[] ServiceWords = new string[] { StringTable.GetString196(), StringTable.GetString164(), StringTable.GetString165() };
		private static readonly string[] LeadPhrases = new string[] {
			StringTable.GetString197(), StringTable.GetString198(), StringTable.GetString199(),
			StringTable.GetString200(), StringTable.GetString201(), StringTable.GetString202(),
			StringTable.GetString203(), StringTable.GetString204(), StringTable.GetString205(),
			StringTable.GetString206(), StringTable.GetString207(), StringTable.GetString208(),
			StringTable.GetString209(), StringTable.GetString210(), StringTable.GetString211() };
		private static readonly string[] Fillers = new string[] {
			StringTable.GetString212(), StringTable.GetString213(), StringTable.GetString214(),
			StringTable.GetString215(), StringTable.GetString216(), StringTable.GetString217() };

		/// <summary>
		/// Member names match the reply's JSON keys. A missing "results" key leaves Results null,
		/// which PickBestViewUrl treats as no results.
		/// </summary>
		[DataContract]
		internal sealed class SearchReply
		{
			[DataMember(Name = "results")] public List<Song> Results { get; set; }
		}

		[DataContract]
		internal sealed class Song
		{
			[DataMember(Name = "trackName")] public string TrackName { get; set; }
			[DataMember(Name = "artistName")] public string ArtistName { get; set; }
			[DataMember(Name = "collectionName")] public string CollectionName { get; set; }
			[DataMember(Name = "trackViewUrl")] public string TrackViewUrl { get; set; }
			[DataMember(Name = "collectionViewUrl")] public string CollectionViewUrl { get; set; }
			[DataMember(Name = "artistViewUrl")] public string ArtistViewUrl { get; set; }
		}
	}
}
