#region

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Crestron.RAD.Drivers.CableBoxes;
using Crestron.RAD.Common.BasicDriver;
using TextResources;

#endregion

namespace VoiceControl
{
	/// <summary>Sends commands to the box over its local query ports {46320 · 46330}, with the control-system console as fallback.</summary>
	[SuppressMessage("ReSharper", "EditorConfigKeyCorrectness"), SuppressMessage("ReSharper", "MemberCanBePrivate.Local")]
	[SuppressMessage("ReSharper", "RedundantAssignment")]
	internal static class VoiceRouter
	{
		private const int ReplyTimeoutMs = 400;
		private const int BackoffSeconds = 10;
		private const int LogThrottleSeconds = 30;

		private static readonly object Lock = new object();
		private static readonly object FailureLogLock = new object(); // guards the failure-log throttle

		#region  Methods

		/// <summary>
		/// Ending the backoff lets the next send try the port at once rather than waiting out ten
		/// seconds.
		/// </summary>
		internal static void ClearBackoff(int port) { lock (Lock) { BackoffUntil.Remove(port); } }

		/// <summary>Fire on the active box.</summary>
		internal static bool RouteCommand(string cmd) { return RouteCommandOn(VoiceRoute.Current, cmd); }

		/// <inheritdoc cref="RouteCommand(string)"/>
		internal static bool RouteCommandWithReply(string cmd, out string resp) { return RouteToBox(VoiceRoute.Current, cmd, out resp); }

		/// <summary>Fire a remote key/command on <paramref name="r"/>.</summary>
		internal static bool RouteCommandOn(VoiceRoute r, string cmd) { return RouteToBox(r, cmd, out var _); }

		/// <inheritdoc cref="RouteVoiceCommandOn"/>
		internal static bool RouteVoiceCommand(ReplyResolver.ResolvedAnswer answer, params object[] driverObjects) { return RouteVoiceCommandOn(VoiceRoute.Current, answer, driverObjects); }

		/// <summary>Execute a resolved answer on <paramref name="r"/> with the driver objects the adapter
		/// gathered at entry — the power-on fallback uses them.</summary>
		internal static bool RouteVoiceCommandOn(VoiceRoute r, ReplyResolver.ResolvedAnswer answer, params object[] driverObjects)
		{
			if (answer.Kind == StringTable.GetString700()) return RouteViaShield(r, answer.Value);
			if (answer.RedirectUrl != null) return RouteNetflix(r, answer);
			if (answer.IsLiveSports) return RouteWithFollowUp(r, answer.Text);
			if (answer.Text != StringTable.GetString231()) return RouteCommandOn(r, answer.Text);
			// The power-on fallback is only tried when the bridge power-on fails.
			return VoiceBridge.PowerOn(driverObjects) || RouteCommandOn(r, StringTable.GetString701());
		}

		/// <summary>The app's deep link first — if the reply says so, fall back to the plain command.</summary>
		private static bool RouteNetflix(VoiceRoute r, ReplyResolver.ResolvedAnswer answer)
		{
			if (RouteToBox(r, NetflixController.DescribeNetflixState(r, answer.RedirectUrl), out var resp)) return true;
			// Only a reply containing the marker text leads to the plain command; any other
			// failure ends here.
			if ((resp ?? string.Empty).IndexOf(StringTable.GetString702(), StringComparison.OrdinalIgnoreCase) < 0) return false;

			AppLog.Info(StringTable.GetString703() + (answer.Kind == StringTable.GetString182() ? StringTable.GetString705() : StringTable.GetString704()));
			if (!answer.IsLiveSports) return RouteCommandOn(r, answer.Text);
			return RouteWithFollowUp(r, answer.Text);
		}

		/// <summary>Send <paramref name="key"/>, then a follow-up key if no other key went out within <see cref="Window"/> ms.</summary>
		private static bool RouteWithFollowUp(VoiceRoute r, string key)
		{
			if (!RouteCommandOn(r, key)) return false;
			// The key count is read after our own key went out, so only a later key cancels the
			// follow-up.
			var expected = System.Threading.Interlocked.CompareExchange(ref _keysSent, 0, 0);
			Crestron.SimplSharp.CTimer t = null;
			t = new Crestron.SimplSharp.CTimer(_ =>
			{
				try
				{
					if (System.Threading.Interlocked.CompareExchange(ref _keysSent, 0, 0) != expected) return; // another key went out meanwhile
					AppLog.Info(StringTable.GetString1108());
					RouteCommandOn(r, StringTable.GetString814());
				}
				catch(Exception ex) { AppLog.Error(StringTable.GetString1109() + ex.Message); }
				finally { if (t != null) t.Dispose(); }
			}, Window);
			return true;
		}

		internal static bool RouteDirect(string term) { return RouteViaShield(VoiceRoute.Current, term); }

		internal static bool RouteViaShield(VoiceRoute r, string txt)
		{
			if (r.IsShield) return RouteCommandOn(r, StringTable.GetString706() + txt);
			using(VoiceRoute.Use(r)) return LoungePairing.BeginPairing(txt);
		}

		/// <summary>Send a command to the route's box — its query port first, then the console, then a search for a shield.</summary>
		internal static bool RouteToBox(VoiceRoute r, string cmd, out string resp)
		{
			resp = string.Empty;
			if (string.IsNullOrWhiteSpace(cmd)) return false;
			cmd = cmd.Trim();
			if (r == null) r = VoiceRoute.Default;

			var verb = cmd.Split(new[] { ' ' })[0].ToUpperInvariant();
			if (verb == StringTable.GetString707() || verb == StringTable.GetString708() || verb == StringTable.GetString709() || verb == StringTable.GetString710())
				System.Threading.Interlocked.Increment(ref _keysSent);

			var exempt = verb == StringTable.GetString707() && cmd.EndsWith(StringTable.GetString248(), StringComparison.OrdinalIgnoreCase);
			// Two verbs and the exempt form skip the key check; everything else needs a valid key
			// or fails with a fixed reply.
			if (verb != StringTable.GetString131() && verb != StringTable.GetString711() && !exempt && !LicenseGateway.ValidateKey(cmd))
			{
				resp = StringTable.GetString712();
				return false;
			}

			VoiceRoute.Box target = r.Target;
			// With no target the default port 46320 is used and no box id goes in the header.
			var port = target == null ? VoiceRouteBridge.AppleTvPort : target.Port;
			var boxId = target == null ? null : target.Id;
			var label = port == VoiceRouteBridge.ShieldPort ? StringTable.GetString714() : StringTable.GetString713();

			if (SendToPort(cmd, port, boxId, out resp))
			{
				if (port == VoiceRouteBridge.AppleTvPort) VoiceRoute.NoteAppleTvAnswered();
				LogPath(r, label + StringTable.GetString715() + port + (boxId == null ? string.Empty : StringTable.GetString716() + boxId + StringTable.GetString176()));
				return Report(cmd, resp, Tuned(resp));
			}

			// The console is only tried for the default port with no box id, and only a reply Live
			// accepts counts.
			if (port == VoiceRouteBridge.AppleTvPort && boxId == null && SendConsole(StringTable.GetString717() + cmd, out resp) && Live(resp))
			{
				VoiceRoute.NoteAppleTvAnswered();
				LogPath(r, StringTable.GetString718());
				return Report(cmd, resp, Tuned(resp));
			}

			if (target == null && VoiceRoute.MayLookForShield && SendToPort(StringTable.GetString711(), VoiceRouteBridge.ShieldPort, null, out var probe) && Tuned(probe))
			{
				VoiceRoute.OnShieldFound();
				// Recursion ends because OnShieldFound is expected to set a target, after which
				// this branch cannot run again.
				return RouteToBox(r, cmd, out resp);
			}

			// An empty reply is replaced by a no-answer message naming the port label.
			return Report(cmd, string.IsNullOrEmpty(resp) ? StringTable.GetString719() + label + StringTable.GetString720() : resp, false);
		}

		/// <summary>
		/// One datagram to the local query port, tagged with a sequence id; only a reply carrying that id counts.
		/// A port that doesn't answer is skipped for ten seconds.
		/// </summary>
		private static bool SendToPort(string cmd, int port, string boxId, out string resp)
		{
			resp = string.Empty;
			lock (Lock)
			{
				// While the port's deadline is in the future the send is skipped without touching
				// the socket.
				if (BackoffUntil.TryGetValue(port, out var dead) && DateTime.UtcNow < dead) return false; // backing off
				try
				{
					// Bound to loopback on an ephemeral port; Receive throws once the 400 ms
					// timeout passes.
					if (_client == null) { _client = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)); _client.Client.ReceiveTimeout = ReplyTimeoutMs; }

					// The id rises on every send, so a reply to an earlier, timed-out send never
					// matches.
					var id = (++_seq).ToString(); // one in flight at a time, but a stale one must not count

					var header = boxId == null
						? StringTable.GetString722() + id + StringTable.GetString688()
						: StringTable.GetString721() + id + StringTable.GetString688() + boxId + StringTable.GetString688();
					var msg = Encoding.UTF8.GetBytes(header + cmd);
					_client.Send(msg, msg.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, port));

					var until = DateTime.UtcNow.AddMilliseconds(ReplyTimeoutMs);
					while (DateTime.UtcNow < until)
					{
						var from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
						var buf = _client.Receive(ref from);
						// At most three fields, so a reply body containing '|' is kept whole in
						// parts[2].
						var parts = Encoding.UTF8.GetString(buf).Split(new[] { '|' }, 3);
						if (parts.Length != 3) continue;
						if (parts[0] != StringTable.GetString723() && parts[0] != StringTable.GetString724()) continue;
						if (parts[1] != id) continue; // someone else's answer arriving late

						resp = parts[2];
						return true;
					}
				}
				catch(Exception) { } // timeout, unreachable, ICMP port-unreachable surfaced as an exception — all the same shape

				// Any failure, including no matching reply within the window, marks the port dead
				// for ten seconds.
				BackoffUntil[port] = DateTime.UtcNow.AddSeconds(BackoffSeconds);
				try { if (_client != null) _client.Close(); } catch{ }

				// The socket is rebuilt on the next send, which drops any stale datagrams still
				// queued.
				_client = null;
				return false;
			}
		}

		private static bool Tuned(string r) { var t = r.TrimStart(); return t.StartsWith(StringTable.GetString365(), StringComparison.Ordinal); }

		private static bool Live(string r) { var t = r.TrimStart(); return t.StartsWith(StringTable.GetString365(), StringComparison.Ordinal) || t.StartsWith(StringTable.GetString650(), StringComparison.Ordinal); }

		/// <summary>Run a command on the control-system console.</summary>
		private static bool SendConsole(string cmd, out string resp)
		{
			resp = string.Empty;
			try { var ok = Crestron.SimplSharp.CrestronConsole.SendControlSystemCommand(cmd, ref resp); resp = (resp ?? string.Empty).Trim(); return ok; }
			catch(Exception ex) { resp = ex.Message; return false; }
		}

		/// <summary>Pass the result through; failures are logged at most once every thirty seconds.</summary>
		private static bool Report(string cmd, string resp, bool boxLive)
		{
			if (boxLive) return true;

			lock (FailureLogLock)
			{
				// Within thirty seconds of the last logged failure the result is still false, just
				// not logged.
				if ((DateTime.UtcNow - FailedAtUtc).TotalSeconds < LogThrottleSeconds) return false;
				FailedAtUtc = DateTime.UtcNow;
			}
			var line = StringTable.GetString176() + cmd + StringTable.GetString725() + resp.Replace(StringTable.GetString132(), StringTable.GetString53()).Replace(StringTable.GetString89(), StringTable.GetString53());
			if (cmd.Equals(StringTable.GetString131(), StringComparison.OrdinalIgnoreCase)) AppLog.Info(line);
			else AppLog.Error(line);
			return false;
		}

		private static void LogPath(VoiceRoute r, string note)
		{
			// NotePath decides whether this path is worth logging; a false return suppresses the
			// line.
			if (!r.NotePath(note)) return;
			AppLog.Info(note + (VoiceRoute.LiveCount > 1 ? StringTable.GetString177() + r.Name + StringTable.GetString20() : string.Empty)); // multi-box — say which
		}

		#endregion

		private static int _keysSent; // keys sent so far — a pending follow-up stands down once this moves

		private static DateTime FailedAtUtc = DateTime.MinValue; // throttle on failure log

		#region  Fields

		private static readonly Dictionary<int, DateTime> BackoffUntil = new Dictionary<int, DateTime>(); // per-port backoff deadline

		private static System.Net.Sockets.UdpClient _client;
		private const int Window = 4000;
		private static int _seq;

		#endregion
	}
}
