#region

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using TextResources;

#endregion

namespace VoiceControl
{
	/// <summary>
	/// On-air matcher for "what's on?" — tvmaze's US schedule together with the local guide listings.
	/// The tvmaze part is cached for three hours (ten minutes after a failed fetch), never past local midnight.
	/// </summary>
	[SuppressMessage("ReSharper", "MemberCanBePrivate.Local")]
	[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Local")]
	internal static class ScheduleService
	{
		/// <summary>
		/// The date is appended in the StringTable format used by Get; the request carries no time
		/// part.
		/// </summary>
		private const string ScheduleUrl = "https://api.tvmaze.com/schedule?country=US&date=";
		private const int FreshHours = 5;
		private const int RetryShortMinutes = 10;
		private const int RetryLongMinutes = 180;
		private const int DefaultRuntimeMinutes = 30;
		private const int LeadBufferMinutes = 5;

		private static readonly object Lock = new object();
		private static IList<ScheduleEntry> _cache = new List<ScheduleEntry>();
		private static DateTime _expires = DateTime.MinValue;

		/// <summary>Everything on right now that matches the request — network and local listings together.</summary>
		internal static IList<ScheduleEntry> GetSchedule(string q)
		{
			// A copy, so adding the local listings never touches the shared cache list.
			var listings = new List<ScheduleEntry>(Listings());
			listings.AddRange(GuideService.GetSubscribedPrograms());
			return FilterAndRank(q, listings, DateTime.UtcNow);
		}

		private static IList<ScheduleEntry> Listings()
		{
			lock (Lock)
			{
				// Expiry is kept in UTC so a clock-change hour cannot stretch or shorten the
				// cache.
				if (DateTime.UtcNow < _expires) return _cache;

				var now = DateTime.Now; // schedule dates are local
				var cur = new List<ScheduleEntry>();
				// Get appends to cur only on success, so a failed fetch leaves cur as it was.
				var fetched = Get(now, cur);
				// Before 5am the previous day's late shows may still be airing
				if (fetched && now.Hour < FreshHours) Get(now.AddDays(-1), cur);
				// A failed fetch keeps the previous cache rather than emptying it; a success of
				// the previous day alone is not stored.
				if (fetched) _cache = cur;

				// Refresh after the retry interval, but never later than local midnight
				var next = DateTime.UtcNow.AddMinutes(fetched ? RetryLongMinutes : RetryShortMinutes);
				// Local midnight of today in UTC, so a new day's schedule is fetched soon after
				// the date changes.
				var midnight = now.Date.AddDays(1).ToUniversalTime();
				// Example: a success at 22:30 gives 01:30 by the interval, but the expiry is cut
				// to 00:00 local.
				_expires = next < midnight ? next : midnight;
				return _cache;
			}
		}

		private static bool Get(DateTime now, List<ScheduleEntry> cur)
		{
			var url = ScheduleUrl + now.ToString(StringTable.GetString79(), CultureInfo.InvariantCulture);
			if (!WebClientHelper.TrySendWithFallback(StringTable.GetString174(), url, null, null, null, null, 5, false, out var status, out var body, out var err)) { AppLog.Info(StringTable.GetString694() + err); return false; }

			// A non-200 reply and an unparsable body are logged and treated alike as failure.
			var entries = status == (int) HttpStatusCode.OK ? ParseEpisodes(body) : null;
			if (entries == null) { AppLog.Info(StringTable.GetString695() + status + StringTable.GetString696()); return false; }

			cur.AddRange(entries);
			AppLog.Info(StringTable.GetString694() + entries.Count + StringTable.GetString697() + now.ToString(StringTable.GetString79(), CultureInfo.InvariantCulture));
			return true;
		}

		/// <summary>tvmaze /schedule rows — only the fields we read.</summary>
		[DataContract]
		internal sealed class Episode
		{
			[DataMember(Name = "airstamp")] public string AirStamp { get; set; }
			[DataMember(Name = "runtime")] public int? Runtime { get; set; }
			[DataMember(Name = "show")] public ShowInfo Show { get; set; }
		}
		[DataContract]
		internal sealed class ShowInfo
		{
			[DataMember(Name = "name")] public string Name { get; set; }
			[DataMember(Name = "runtime")] public int? Runtime { get; set; }
			[DataMember(Name = "network")] public NetworkInfo Network { get; set; }
		}

		[DataContract]
		internal sealed class NetworkInfo { [DataMember(Name = "name")] public string Name { get; set; } }

		internal static IList<ScheduleEntry> ParseEpisodes(string body)
		{
			var eps = WebClientHelper.DeserializeJson<Episode[]>(body);
			// Null signals a parse failure, which Get treats as a failed fetch; an empty array
			// still counts as success.
			if (eps == null) return null;

			var res = new List<ScheduleEntry>();
			foreach (var e in eps)
			{
				// Rows without a network or a name are dropped, so NetworkName is never taken from
				// a null network.
				if (e.Show == null || e.Show.Network == null || string.IsNullOrEmpty(e.Show.Name)) continue;
				// Rows with no readable airstamp are skipped; an offset in the stamp is honoured
				// when converting to UTC.
				if (!DateTimeOffset.TryParse(e.AirStamp, CultureInfo.InvariantCulture, DateTimeStyles.None, out var a)) continue;

				// The episode runtime wins, then the show's, then 30 minutes; a zero runtime gives
				// an entry that has already ended.
				var min = e.Runtime ?? e.Show.Runtime ?? DefaultRuntimeMinutes;
				res.Add(new ScheduleEntry { ShowName = e.Show.Name, NetworkName = e.Show.Network.Name, StartTime = a.UtcDateTime, EndTime = a.UtcDateTime.AddMinutes(min) });
			}
			return res;
		}

		/// <summary>A listing with the UTC window it airs across.</summary>
		internal sealed class ScheduleEntry
		{
			internal string ShowName, NetworkName;
			internal DateTime StartTime, EndTime;
		}

		/// <summary>Who's on at <paramref name="now"/> of what's in there. Times are UTC both sides.</summary>
		internal static IList<ScheduleEntry> FilterAndRank(string q, IList<ScheduleEntry> all, DateTime now)
		{
			var nq = Norm(q);
			return all
				.Where(e => now >= e.StartTime.AddMinutes(-LeadBufferMinutes) && now < e.EndTime)
				.Select(e => new { e, rank = Rank(nq, Norm(e.ShowName)) })
				.Where(x => x.rank > 0)
				.OrderByDescending(x => x.rank)
				.Select(x => x.e)
				.ToList();
		}

		/// <param name="q">Normalised request.</param>
		/// <param name="t">Normalised title.</param>
		/// <returns>
		/// 0 NONE  · a title that doesn't overlap the request at all.
		/// 1 PART  · a multi-word request found on the title's word boundaries.
		/// 2 NEAR  · a spelling variant {off by 20 % of the longer } (needs 6+ ; fixes "ghosbusters" / "furious seven").
		/// 3 EXACT · sequences are identical.
		/// </returns>
		private static int Rank(string q, string t)
		{
			var qq = q.Replace(StringTable.GetString53(), string.Empty);
			var tt = t.Replace(StringTable.GetString53(), string.Empty);
			// Requests under three characters once spaces are removed never match anything.
			if (qq.Length < 3) return 0;
			if (qq == tt) return 3;
			// Both sides need six or more characters; the allowed distance is a fifth of the
			// longer length, rounded down, so 12 characters allow 2 edits and 9 allow 1.
			var near = qq.Length >= 6 && tt.Length >= 6 && EditDistance(qq, tt) <= Math.Max(qq.Length, tt.Length) / 5;
			if (near) return 2;
			// A single-word request never ranks as a part match; padding with separators makes the
			// match fall on whole words.
			return !q.Contains(StringTable.GetString53()) || !(StringTable.GetString53() + t + StringTable.GetString53()).Contains(StringTable.GetString53() + q + StringTable.GetString53()) ? 0 : 1;
		}

		/// <summary>Upper, strip a leading article, punctuation, and spacing into words (apostrophes joined up).</summary>
		private static string Norm(string s)
		{
			var b = new System.Text.StringBuilder();
			var u = (s ?? string.Empty).ToUpperInvariant().Replace(StringTable.GetString191(), StringTable.GetString698());
			for (var i = 0; i < u.Length; i++)
			{
				var c = u[i];
				if (char.IsLetterOrDigit(c)) b.Append(c);
				else if (c != '\'' && b.Length > 0 && b[b.Length - 1] != ' ') b.Append(' ');
			}
			var t = b.ToString().Trim();
			// Four characters are cut when the prefix matches, so the prefix string is expected to
			// be four long.
			return t.StartsWith(StringTable.GetString699(), StringComparison.Ordinal) ? t.Substring(4) : t;
		}

		/// <summary>Single-row DP — titles are short, there's nothing to gain from more.</summary>
		private static int EditDistance(string a, string b)
		{
			var row = new int[b.Length + 1];
			// Row j starts as the cost of building the first j characters of b from nothing.
			for (var j = 0; j <= b.Length; j++) row[j] = j;

			for (var i = 1; i <= a.Length; i++)
			{
				var prev = row[0];
				row[0] = i;
				for (var j = 1; j <= b.Length; j++)
				{
					var saved = row[j];
					// Deletion, insertion or substitution; prev holds the diagonal value from the
					// previous row.
					row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), prev + (a[i - 1] == b[j - 1] ? 0 : 1));
					prev = saved;
				}
			}
			return row[b.Length];
		}
	}
}
