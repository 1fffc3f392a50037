/*
 * Runs a background UDP responder on the loopback address that answers probe datagrams, and offers
 * power-on and status queries for a media room. Route claims and power announcements go to
 * VoiceRouteBridge. A status request picks a VoiceRoute, signs in to a web API on the first host
 * that answers and fetches the media-room list. It then matches rooms against what RoomFinder
 * collected from the route's objects. PowerOn and GetRoomStatus call the web API only after
 * SetTarget has stored a non-local name, which is also sent as the sign-in credential.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Crestron.RAD.Drivers.CableBoxes;
using Crestron.SimplSharp;
using TextResources;

namespace VoiceControl
{
	/// <summary>
	/// Loopback responder for voice probes. Each probe is answered by signing in to the
	/// processor's own web API and resolving which media room the firing belongs to.
	/// </summary>
	internal static class VoiceBridge
	{
		internal const string WebApiToken = "webApiToken";
		internal const string OnState = "ON";
		internal const string OffState = "OFF";
		internal const string UnknownState = "UNKNOWN";

		private const int Port = 46321;
		private const string RoomProbe = "ATVR1|ROOM";
		private const string ProtocolPrefix = "ATVR1|";
		private const string TargetPrefix = "ATVR1|TARGET|";
		private const string PowerOnPrefix = "ATVR1|POWERON|";
		/// <summary>Back-off after a listener fault, so the responder cannot spin.</summary>
		private const int BindRetryBackoffMs = 15000;
		private const int WebApiTimeoutSec = 5;
		/// <summary>Media room that is never a voice target.</summary>
		private const int BasicRoomId = 1001;

		/// <summary>
		/// Volatile so the listener thread sees the name set by SetTarget. Null means the local
		/// room: PowerOn then returns false and GetRoomStatus returns the undecided answer.
		/// </summary>
		private static volatile string target;

		/// <summary>Guards <see cref="StartListener"/> against a second listener thread.</summary>
		private static bool started;

		/// <summary>
		/// Built once. RunSession takes the session token from capture group 1 of a match against
		/// the sign-in reply body.
		/// </summary>
		private static readonly Regex TokenRegex = new Regex(StringTable.GetString625(), RegexOptions.IgnoreCase);

		internal static void SetTarget(string registeredName)
		{
			// Null, blank, or text equal to StringTable.GetString25 (ignoring case) counts as the
			// local room and clears the target.
			string normalized = (registeredName ?? string.Empty).Trim();
			bool localRoom = normalized.Length == 0 || normalized.Equals(StringTable.GetString25(), StringComparison.OrdinalIgnoreCase);
			target = localRoom ? null : normalized;
			AppLog.Info(localRoom ? StringTable.GetString580() : StringTable.GetString579());
		}

		internal static bool PowerOn(params object[] driverObjects)
		{
			string name = target;
			// Reads the volatile field once, so the null check and the later use see the same
			// name. No web call is made when no target is set.
			return name != null && TryAllHosts(GetHosts(), name, driverObjects);
		}

		internal static bool TryAllHosts(IList<string> hosts, string name, params object[] driverObjects)
		{
			// The target name is sent as the sign-in credential. The result is false when no host
			// answers, sign-in fails, or the power request does not succeed.
			return RunSession(hosts, name, StringTable.GetString581(), (host, token) => PowerOnRoom(host, token, driverObjects));
		}

		internal static string GetRoomStatus(params object[] driverObjects)
		{
			string name = target;
			if (name != null)
			{
				return GetRoomStatusFromHosts(GetHosts(), name, driverObjects);
			}
			AppLog.Info(StringTable.GetString582());
			return StringTable.GetString583();
		}

		internal static string GetRoomStatusFromHosts(IList<string> hosts, string name, params object[] driverObjects)
		{
			// Starts as the undecided answer. It is returned unchanged when no host answers or
			// sign-in fails, because the lambda then never runs.
			string result = StringTable.GetString583();
			RunSession(hosts, name, StringTable.GetString584(), (host, token) =>
			{
				result = QueryRoomStatus(host, token, driverObjects);
				return true;
			});
			return result;
		}

		internal static void StartListener()
		{
			// After the first call, later calls return at once and no second thread starts.
			if (started)
			{
				return;
			}
			started = true;
			// A background thread, so it does not keep the process alive at shutdown.
			new Thread(ListenLoop) { IsBackground = true, Name = StringTable.GetString585() }.Start();
		}

		private static void ListenLoop()
		{
			// The outer loop rebinds after any fault. The inner loop serves datagrams one at a
			// time on this thread.
			while (true)
			{
				UdpClient socket = null;
				try
				{
					socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
					while (true)
					{
						IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
						byte[] datagram = socket.Receive(ref sender);
						// A datagram from a non-loopback sender, or one longer than 512 bytes, is
						// dropped without a reply.
						if (!IPAddress.IsLoopback(sender.Address) || datagram.Length > 512)
						{
							continue;
						}

						string request = Encoding.UTF8.GetString(datagram);
						if (request.StartsWith(StringTable.GetString586(), StringComparison.Ordinal))
						{
							// Splits into at most five parts, so the fifth part keeps any further
							// '|' characters. Fields that are missing are passed as null.
							string[] parts = request.Split(new[] { '|' }, 5);
							byte[] reply = Encoding.UTF8.GetBytes(StringTable.GetString587()
								+ VoiceRouteBridge.ClaimRoute(parts.Length > 2 ? parts[2] : null, parts.Length > 4 ? parts[4] : null));
							socket.Send(reply, reply.Length, sender);
						}
						else if (request.StartsWith(StringTable.GetString588(), StringComparison.Ordinal))
						{
							string[] parts = request.Split(new[] { '|' }, 5);
							byte[] reply = Encoding.UTF8.GetBytes(StringTable.GetString587()
								+ VoiceRouteBridge.AnnouncePower(parts.Length > 2 ? parts[2] : null, parts.Length > 4 ? parts[4] : null));
							socket.Send(reply, reply.Length, sender);
						}
						else if (request == StringTable.GetString589() || request.StartsWith(StringTable.GetString590(), StringComparison.Ordinal))
						{
							string box;
							VoiceRoute route = ResolveRoute(request, out box);
							// When no route resolves, the answer is the undecided one and no web
							// call is made. Otherwise the status comes from the route's objects,
							// or from an empty array when it has none.
							string status = route == null ? StringTable.GetString583() : GetRoomStatus(route.Objects ?? new object[0]);
							// The route name is added to the log only when more than one route is
							// live.
							AppLog.Info(StringTable.GetString591() + box + StringTable.GetString4() + status
								+ (route != null && VoiceRoute.LiveCount > 1 ? StringTable.GetString177() + route.Name + StringTable.GetString592() : string.Empty));
							byte[] reply = Encoding.UTF8.GetBytes(StringTable.GetString587() + status);
							socket.Send(reply, reply.Length, sender);
						}
					}
				}
				catch (Exception ex)
				{
					// Any socket or handling fault ends up here. The socket is closed, errors from
					// closing are ignored, and the thread waits 15 seconds before it binds again.
					AppLog.Error(StringTable.GetString593() + ex.Message);
					try
					{
						if (socket != null)
						{
							socket.Close();
						}
					}
					catch
					{
					}
					Thread.Sleep(BindRetryBackoffMs);
				}
			}
		}

		/// <summary>Picks the box a route request names, or the only live box when it names none.</summary>
		private static VoiceRoute ResolveRoute(string request, out string box)
		{
			// Splits into at most four parts, so the last part holds the rest of the request. The
			// request names a box only when it has four parts and the third part parses as an
			// integer.
			string[] parts = request.Split(new[] { '|' }, 4);
			int id = 0;
			VoiceRoute route = null;
			bool named = parts.Length == 4 && int.TryParse(parts[2], out id);
			if (named)
			{
				// Used here only as a label for the log line.
				box = new VoiceRoute.Box(id, parts[3], DateTime.MinValue).ToString();
				route = VoiceRoute.ForBox(id, parts[3]);
			}
			else
			{
				box = StringTable.GetString594();
			}
			if (route == null)
			{
				// A request that names an unknown box, or names none, falls back to
				// VoiceRoute.OnlyOne, which may itself be null.
				route = VoiceRoute.OnlyOne;
			}
			if (route == null)
			{
				AppLog.Info(StringTable.GetString595() + VoiceRoute.LiveCount.ToString() + StringTable.GetString596() + box
					+ (named ? StringTable.GetString598() : StringTable.GetString597()));
			}
			return route;
		}

		private static IList<string> GetHosts()
		{
			// Two hosts are tried in this order. The second one is built from this processor's own
			// address.
			return new[] { StringTable.GetString599(), StringTable.GetString600() + GetLocalAddress() };
		}

		/// <summary>
		/// Signs in on the first host that answers, runs <paramref name="action"/> with the
		/// session token and signs out again.
		/// </summary>
		private static bool RunSession(IList<string> hosts, string credential, string label, Func<string, string, bool> action)
		{
			foreach (string host in hosts)
			{
				string apiRoot = host + StringTable.GetString601();
				int code;
				string body;
				string transportError;
				// A transport failure moves on to the next host. Any host that answers ends the
				// loop, whether sign-in succeeds or not.
				if (!WebClientHelper.TrySendWithFallback(StringTable.GetString174(), apiRoot + StringTable.GetString602(), StringTable.GetString603(),
						credential, null, null, WebApiTimeoutSec, true, out code, out body, out transportError))
				{
					AppLog.Info(label + StringTable.GetString4() + transportError);
					continue;
				}

				// A non-200 code, or a body with no token match, counts as a failed sign-in and
				// stops without trying other hosts.
				Match match = code == 200 ? TokenRegex.Match(body ?? string.Empty) : Match.Empty;
				if (!match.Success)
				{
					AppLog.Error(label + StringTable.GetString604() + code.ToString() + StringTable.GetString20());
					return false;
				}
				// The action gets the API root, not the bare host, as its first argument.
				bool result = action(apiRoot, match.Groups[1].Value);
				// Signs out with the same token after the action. The outcome is ignored and only
				// the action's result is returned.
				WebClientHelper.TrySendWithFallback(StringTable.GetString174(), apiRoot + StringTable.GetString605(), StringTable.GetString606(),
					match.Groups[1].Value, null, null, WebApiTimeoutSec, true, out code, out body, out transportError);
				return result;
			}
			return false;
		}

		private static bool PowerOnRoom(string apiRoot, string token, object[] driverObjects)
		{
			int code;
			string body;
			string transportError;
			if (!WebClientHelper.TrySendWithFallback(StringTable.GetString174(), apiRoot + StringTable.GetString607(), StringTable.GetString606(),
					token, null, null, WebApiTimeoutSec, true, out code, out body, out transportError))
			{
				AppLog.Error(StringTable.GetString608() + transportError);
				return false;
			}

			// The body is decoded only for code 200. A null decode or a missing room array ends
			// the attempt.
			MediaRoomsReply roomList = code == 200 ? WebClientHelper.DeserializeJson<MediaRoomsReply>(body) : null;
			if (roomList == null || roomList.MediaRooms == null)
			{
				AppLog.Error(StringTable.GetString609() + code.ToString() + StringTable.GetString20());
				return false;
			}

			string problem;
			// Collects names and ids from the driver objects, which FindSingleRoom matches against
			// room names and RoomId values.
			RoomFinder.FoundItems found = RoomFinder.Look(driverObjects);
			MediaRoom room = FindSingleRoom(roomList.MediaRooms, found, body, out problem);
			if (room == null)
			{
				AppLog.Info(StringTable.GetString608() + problem);
				// On failure, the reply (bounded and on one line) and the walk report are logged
				// to help tell the rooms apart.
				AppLog.Info(StringTable.GetString610() + ReportSafe(body));
				AppLog.Info(StringTable.GetString611() + found.Report?.ToString());
				return false;
			}
			// The power request is addressed by the room's Id, not its RoomId.
			if (!WebClientHelper.TrySendWithFallback(StringTable.GetString482(), apiRoot + StringTable.GetString612() + room.Id.ToString() + StringTable.GetString613(),
					StringTable.GetString606(), token, null, null, WebApiTimeoutSec, true, out code, out body, out transportError))
			{
				AppLog.Error(StringTable.GetString608() + transportError);
				return false;
			}
			PowerReply power = WebClientHelper.DeserializeJson<PowerReply>(body);
			// Success needs code 200, a decoded reply, and a status equal to
			// StringTable.GetString614 ignoring case.
			bool answer = code == 200 && power != null
				&& string.Equals(power.Status, StringTable.GetString614(), StringComparison.OrdinalIgnoreCase);
			if (answer)
			{
				AppLog.Info(StringTable.GetString608() + room.Name);
			}
			else
			{
				AppLog.Error(StringTable.GetString608() + room.Name + StringTable.GetString615() + code.ToString() + StringTable.GetString616()
					+ (power == null ? StringTable.GetString617() : power.ErrorMessage));
			}
			return answer;
		}

		private static string QueryRoomStatus(string apiRoot, string token, object[] driverObjects)
		{
			int code;
			string body;
			string transportError;
			if (!WebClientHelper.TrySendWithFallback(StringTable.GetString174(), apiRoot + StringTable.GetString607(), StringTable.GetString606(),
					token, null, null, WebApiTimeoutSec, true, out code, out body, out transportError))
			{
				AppLog.Error(StringTable.GetString595() + transportError);
				return StringTable.GetString583();
			}

			MediaRoomsReply rooms = code == 200 ? WebClientHelper.DeserializeJson<MediaRoomsReply>(body) : null;
			if (rooms == null || rooms.MediaRooms == null)
			{
				AppLog.Error(StringTable.GetString618() + code.ToString() + StringTable.GetString20());
				return StringTable.GetString583();
			}

			// Unlike PowerOnRoom, this only reads the list and never sends a power request.
			string status = DescribeRoomMatch(rooms.MediaRooms, RoomFinder.Look(driverObjects));
			if (status == StringTable.GetString583())
			{
				AppLog.Info(StringTable.GetString619());
			}
			return status;
		}

		/// <summary>Power state of the room the firing names, or an undecided answer when no single room is named.</summary>
		internal static string DescribeRoomMatch(IList<MediaRoom> rooms, RoomFinder.FoundItems found)
		{
			// Room id 1001 is removed before any matching.
			List<MediaRoom> eligible = rooms.Where(room => room.Id != BasicRoomId).ToList();
			// A room matches if the walk found its name (ignoring case, through the set's
			// comparer) or its RoomId.
			List<MediaRoom> identity = eligible.Where(room => found.FoundNames.Contains(room.Name) || found.FoundIds.Contains(room.RoomId)).ToList();
			if (identity.Count == 1)
			{
				// Exactly one match decides the answer from that room's own power state.
				return IsPoweredOn(identity[0]) ? StringTable.GetString543() : StringTable.GetString25();
			}
			// With no match or several matches, an empty eligible list or any powered room gives
			// the undecided answer. If every eligible room is off, the answer is the one used for
			// an unpowered match. Example: three rooms, none matched, one powered gives the
			// undecided answer.
			if (eligible.Count <= 0 || eligible.Any(IsPoweredOn))
			{
				return StringTable.GetString583();
			}
			return StringTable.GetString25();
		}

		private static bool IsPoweredOn(MediaRoom room)
		{
			return string.Equals(room.CurrentPowerState, StringTable.GetString620(), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The one powered media room, else the one the firing names, else the one playing
		/// the matching source. Ambiguity returns null with the candidates in <paramref name="problem"/>.
		/// </summary>
		internal static MediaRoom FindSingleRoom(IList<MediaRoom> rooms, RoomFinder.FoundItems found, string body, out string problem)
		{
			problem = null;
			// Only powered rooms other than 1001 are candidates, so a single powered room wins
			// before any name matching. Example: two powered rooms, and the walk found one room's
			// name, so that room is chosen.
			List<MediaRoom> eligible = rooms.Where(room => room.Id != BasicRoomId && IsPoweredOn(room)).ToList();
			if (eligible.Count == 1)
			{
				return eligible[0];
			}
			if (eligible.Count == 0)
			{
				problem = StringTable.GetString621();
				return null;
			}

			List<MediaRoom> identity = eligible.Where(room => found.FoundNames.Contains(room.Name) || found.FoundIds.Contains(room.RoomId)).ToList();
			if (identity.Count == 1)
			{
				return identity[0];
			}
			// The last tie-breaker is the room whose active source name contains
			// StringTable.GetString659, read from the same reply body.
			List<MediaRoom> sourceIdentity = eligible.Where(room => ActiveSourceName(room.Id, body).IndexOf(
				StringTable.GetString659(), StringComparison.OrdinalIgnoreCase) >= 0).ToList();
			if (sourceIdentity.Count == 1) return sourceIdentity[0];

			// With zero or several rooms left after both tie-breakers, every powered candidate is
			// listed by name.
			problem = StringTable.GetString622() + string.Join(", ",
				eligible.Select(room => room.Name).ToArray())
				+ StringTable.GetString623();
			return null;
		}

		/// <summary>Name of the source currently selected by a decoded media-room source reply.</summary>
		private static string ActiveSourceName(int roomId, string body)
		{
			// Decodes the body again as RoomSourcesReply on each call. A room with no entry or no
			// source list gives an empty name.
			RoomSourcesReply reply = WebClientHelper.DeserializeJson<RoomSourcesReply>(body);
			RoomSources current = reply == null || reply.MediaRooms == null ? null : System.Linq.Enumerable.FirstOrDefault(reply.MediaRooms, candidate => candidate.Id == roomId);
			if (current == null || current.AvailableSources == null) return string.Empty;
			// A null CurrentSourceId never equals an int Id, so no source counts as active and the
			// result is empty.
			SourceInfo active = System.Linq.Enumerable.FirstOrDefault(current.AvailableSources, candidate => candidate.Id == current.CurrentSourceId);
			return active == null ? string.Empty : active.SourceName ?? string.Empty;
		}

		/// <summary>
		/// Makes a reply safe to log: bounded, and CR/LF-free.
		/// </summary>
		private static string ReportSafe(string s)
		{
			// Both CR and LF are replaced, so the logged reply stays on one log line.
			s = (s ?? string.Empty).Replace("\r", StringTable.GetString53()).Replace("\n", StringTable.GetString53());
			// A reply longer than 1400 characters keeps its first 1397 and gets a suffix. Example:
			// 2000 characters become 1397 plus that suffix.
			return s.Length <= 1400 ? s
				: s.Substring(0, 1397) + StringTable.GetString516();
		}

		/// <summary>
		/// Numeric IP of THIS processor's primary adaptor.
		/// </summary>
		internal static string GetLocalAddress()
		{
			try
			{
				// Reads the current address of adapter 0. Any exception returns the
				// StringTable.GetString624 text instead.
				return CrestronEthernetHelper.GetEthernetParameter(
					CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS, 0);
			}
			catch (Exception)
			{
				return StringTable.GetString624();
			}
		}

		/// <summary>
		/// Shape of the media-room list.
		/// </summary>
		[DataContract]
		internal sealed class MediaRoomsReply
		{
			[DataMember(Name = "mediaRooms")]
			public MediaRoom[] MediaRooms { get; set; }
		}

		/// <summary>A media room's identity and CURRENT power state.</summary>
		[DataContract]
		internal sealed class MediaRoom
		{
			/// <summary>Integer media-room id — used to request this room's active source.</summary>
			[DataMember(Name = "id")]
			public int Id { get; set; }

			[DataMember(Name = "name")]
			public string Name { get; set; }

			/// <summary>
			/// Walk ids are matched against this value, not against Id.
			/// </summary>
			[DataMember(Name = "roomId")]
			public int RoomId { get; set; }

			/// <summary>
			/// Compared against StringTable.GetString620, ignoring case, to decide whether a room
			/// is powered.
			/// </summary>
			[DataMember(Name = "currentPowerState")]
			public string CurrentPowerState { get; set; }
		}

		[DataContract]
		internal sealed class RoomSourcesReply
		{
			[DataMember(Name = "mediaRooms")]
			public RoomSources[] MediaRooms { get; set; }
		}

		/// <summary>Media-room id, optional available source ids, and selected source id.</summary>
		[DataContract]
		internal sealed class RoomSources
		{
			[DataMember(Name = "id")]
			public int Id { get; set; }

			/// <summary>Null means no source is selected.</summary>
			[DataMember(Name = "currentSourceId")]
			public int? CurrentSourceId { get; set; }

			[DataMember(Name = "availableSources")]
			public SourceInfo[] AvailableSources { get; set; }
		}

		/// <summary>Source id plus display name.</summary>
		[DataContract]
		internal sealed class SourceInfo
		{
			[DataMember(Name = "id")]
			public int Id { get; set; }

			[DataMember(Name = "sourceName")]
			public string SourceName { get; set; }
		}

		/// <summary>Response shape of a media room's power request.</summary>
		[DataContract]
		internal sealed class PowerReply
		{
			/// <summary>
			/// Compared against StringTable.GetString614 to judge the power request. ErrorMessage
			/// is logged when that check fails.
			/// </summary>
			[DataMember(Name = "status")]
			public string Status { get; set; }

			[DataMember(Name = "errorMessage")]
			public string ErrorMessage { get; set; }
		}
	}
}
