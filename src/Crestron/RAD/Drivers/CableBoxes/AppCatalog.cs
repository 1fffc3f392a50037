using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using Crestron.RAD.Common;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.CableBox;
using Crestron.SimplSharp.CrestronIO;
using TextResources;
using VoiceControl;

namespace Crestron.RAD.Drivers.CableBoxes
{
	//Keeps the driver's media-service list in step with the apps the box reports: asked once when started, then re-asked on
	//a timer. Until the box answers, the last cached answer - or else the seed list - is offered.
	internal sealed class AppCatalog : IDisposable
	{
		/// <summary>
		/// Fast retries every 5 s for 24 failures (24 × 5 s = 2 minutes), then every 60 s; a good
		/// fetch re-asks after 3 600 000 ms, one hour.
		/// </summary>
		private const int RetryMs = 5000, FastRetries = 24, SlowRetryMs = 60000, RefreshMs = 3600000;

		private readonly ABasicCableBox _driver;
		private readonly VoiceRoute _route;
		private Thread _thread;
		private volatile bool _disposed;

		//One cache file per box, named by its port and id, so two boxes never overwrite each other's answer.
		private string CachePath
		{
			get
			{
				VoiceRoute.Box box = _route.Target;
				// With no box, or a box without an id, the shared per-kind cache is used, so its
				// answer can serve any box of that kind.
				if (box == null || box.Id == null) return KindCachePath(_route.IsShield);
				return CachedFileStore.ResolveCachedCopy(StringTable.GetString119(), StringTable.GetString120() + box.Port.ToString() + StringTable.GetString121() + FileSafe(box.Id) + StringTable.GetString87());
			}
		}

		private static string KindCachePath(bool shield)
		{
			return CachedFileStore.ResolveCachedCopy(StringTable.GetString119(), shield ? StringTable.GetString123() : StringTable.GetString122());
		}

		//Letters, digits and dashes only - anything else becomes '_'.
		private static string FileSafe(string text)
		{
			StringBuilder safe = new StringBuilder(text.Length);
			foreach (char c in text)
				safe.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
			return safe.ToString();
		}

		private readonly object _sync = new object();
		private string _service = string.Empty;
		private Dictionary<string, string> _bundleById = new Dictionary<string, string>(StringComparer.Ordinal);
		private List<string> _lines = new List<string>();
		private readonly AutoResetEvent _targetChanged = new AutoResetEvent(false);
		/// <summary>
		/// Until the first fetch or cache read, the route is given the fallback list so it never
		/// holds an empty list.
		/// </summary>
		internal AppCatalog(ABasicCableBox driver, VoiceRoute route)
		{
			_driver = driver;
			_route = route;
			_route.Apps = new List<string>(EndpointList.GetFallbackApps(_route.IsShield));
			_route.Changed += OnTargetChanged;
		}

		//Only wakes the worker, so the caller's thread is never held up by a fetch.
		private void OnTargetChanged()
		{
			_targetChanged.Set();
		}

		internal bool TryGetBundle(string tileId, out string bundleId)
		{
			lock (_sync) return _bundleById.TryGetValue(tileId ?? string.Empty, out bundleId);
		}

		//A copy, so no writer ever changes a list a caller already holds.
		internal static IList<string> Latest { get { lock (LatestSync) return new List<string>(_latest); } }

		internal void Start()
		{
			bool fetched = false;
			// The first fetch runs on the caller's thread; only when it fails is the cache read,
			// and only when that is missing too is the seed list used.
			try { fetched = Fetch(); }
			catch (Exception x)
			{
				AppLog.Error(StringTable.GetString124() + x.Message);
			}
			if (!fetched)
			{
				List<string> cached = ReadCache();
				if (cached != null) Apply(cached, StringTable.GetString125(), true);
				else Apply(new List<string>(EndpointList.GetFallbackApps(_route.IsShield)), StringTable.GetString126() + _route.DriverName + StringTable.GetString127(), false);
			}
			_thread = new Thread(delegate() { RefreshLoop(fetched); });
			_thread.IsBackground = true;
			_thread.Name = StringTable.GetString128();
			_thread.Start();
		}

		public void Dispose()
		{
			_disposed = true;
			_route.Changed -= OnTargetChanged;
			_targetChanged.Set();
		}

		//A fetched list is re-asked slowly. A failed fetch is retried fast for ~2 minutes, then backed off.
		private void RefreshLoop(bool fetched)
		{
			int failures = 0;
			// After a good start the first re-ask waits a full hour; after a failed start the loop
			// fetches at once.
			if (fetched) WaitOrTargetChanged(RefreshMs);
			while (!_disposed)
			{
				bool ok = false;
				try { ok = Fetch(); }
				catch (Exception x) { AppLog.Error(StringTable.GetString129() + x.Message); }
				failures = ok ? 0 : failures + 1;
				// A target change resets the failure count, so a new box gets the fast retry pace
				// again.
				if (WaitOrTargetChanged(ok ? RefreshMs : (failures < FastRetries ? RetryMs : SlowRetryMs))) failures = 0;
			}
		}

		//Returns true when the wake was a target change rather than the clock running out; the cached answer for the new
		//target is offered right away.
		private bool WaitOrTargetChanged(int ms)
		{
			if (!_targetChanged.WaitOne(ms)) return false;
			// Dispose sets this event too; the loop's own check then ends it without reading a
			// cache.
			if (_disposed) return true;
			List<string> cached = ReadCache();
			if (cached != null) Apply(cached, StringTable.GetString130() + _route.DeviceName, true);
			return true;
		}

		private bool Fetch()
		{
			string reply;
			if (!VoiceRouter.RouteToBox(_route, StringTable.GetString131(), out reply)) return false;
			string[] rows = reply.Replace(StringTable.GetString132(), string.Empty).Split('\n');
			// The reply must start with the expected header row; the header itself is never taken
			// as an app.
			if (rows.Length == 0 || !rows[0].StartsWith(StringTable.GetString133(), StringComparison.Ordinal)) return false;
			List<string> lines = new List<string>();
			for (int i = 1; i < rows.Length; i++)
				if (rows[i].IndexOf('\t') > 0) lines.Add(rows[i]);
			// An empty list counts as a failure except for a Shield, where no apps can be a real
			// answer.
			if (lines.Count == 0 && !_route.IsShield) return false;
			// The cache is written only when the list actually changed, so an unchanged answer
			// costs no disk write.
			if (Apply(lines, _route.DriverName, true)) SaveCache(lines);
			return true;
		}

		private bool Apply(List<string> lines, string source, bool fromAppleTv)
		{
			List<IMediaService> services = new List<IMediaService>();
			Dictionary<string, string> bundles = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (string raw in lines)
			{
				int tab = raw.IndexOf('\t');
				if (tab <= 0) continue;
				string id = raw.Substring(0, tab).Trim(), name = raw.Substring(tab + 1).Replace('\u00A0', ' ').Trim();
				if (id.Length == 0 || name.Length == 0) continue;
				string bundle;
				bool branded = BrandedIds.TryGetValue(id, out bundle);
				string native = branded ? bundle : id;
				// Two lines that map to the same native id, such as a branded id and its bundle,
				// keep only the first.
				if (bundles.ContainsKey(native)) continue;	//the same id listed twice
				bundles[native] = id;
				services.Add(new MediaService { Id = native, FriendlyName = name, IsSelectable = true, IsBranded = branded, State = default(MediaServiceStates), SubscriptionStatus = default(MediaServiceSubscriptionStates), SupportedFeatures = new List<IMediaServiceSupportedFeature>() });
			}
			if (services.Count == 0 && !_route.IsShield) return false;
			bool changed;
			lock (_sync)
			{
				// The comparison is of the raw lines, in order, so a reordered list also counts as
				// a change.
				changed = !SameLines(_lines, lines);
				if (changed)
				{
					_lines = new List<string>(lines);
					_bundleById = bundles;
				}
			}
			if (!changed) return false;
			// The route and the shared latest list are set outside the lock and only on a change.
			_route.Apps = lines;
			lock (LatestSync) _latest = new List<string>(lines);
			if (fromAppleTv) NoteTvService(lines);
			string field = WriteBaseList(services);
			AppLog.Info(services.Count.ToString() + StringTable.GetString134() + source + (VoiceRoute.LiveCount > 1 ? StringTable.GetString135() + _route.Name : string.Empty) + (field != null ? StringTable.GetString137() : StringTable.GetString136()));
			return true;
		}

		//The base driver keeps its media list in a private field: the first one that holds an IList<IMediaService> is refilled
		//in place, or replaced when it is missing or read-only. Returns the field's name, or null when none was written.
		private string WriteBaseList(List<IMediaService> services)
		{
			try
			{
				foreach (FieldInfo field in typeof(ABasicCableBox).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
				{
					if (!typeof(IList<IMediaService>).IsAssignableFrom(field.FieldType)) continue;
					IList<IMediaService> list = field.GetValue(_driver) as IList<IMediaService>;
					// A missing or read-only list cannot be refilled, so a fresh list is put in
					// the field instead.
					if (list == null || list.IsReadOnly)
					{
						field.SetValue(_driver, new List<IMediaService>(services));
						return field.Name;
					}
					// The existing list is locked while it is cleared and refilled, so any reader
					// locking on the same list never sees it half-filled.
					lock (list)
					{
						list.Clear();
						foreach (IMediaService service in services) list.Add(service);
					}
					return field.Name;
				}
			}
			catch (Exception x) { AppLog.Error(StringTable.GetString138() + x.Message); }
			return null;
		}

		//Logs the service the box's list points at, only when it changes.
		private void NoteTvService(List<string> lines)
		{
			string service;
			// The hint is looked up with this route made current, so it applies to this box and
			// not to another live one.
			using (VoiceRoute.Use(_route))
				service = ReplyResolver.GetPlatformHint(lines) ?? StringTable.GetString139();
			lock (_sync)
			{
				if (service == _service) return;
				_service = service;
			}
			string device = _route.DeviceName;
			AppLog.Info(StringTable.GetString140() + (VoiceRoute.LiveCount > 1 ? StringTable.GetString135() + _route.Name : string.Empty) + StringTable.GetString4() + (service == StringTable.GetString139() ? StringTable.GetString143() + device + StringTable.GetString20() : service + StringTable.GetString141() + device + StringTable.GetString142()));
		}

		private static bool SameLines(List<string> a, List<string> b)
		{
			if (a.Count != b.Count) return false;
			for (int i = 0; i < a.Count; i++)
				if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
			return true;
		}

		//null means "no file", never an empty list.
		private List<string> ReadCache()
		{
			List<string> cached = ReadCacheFile(CachePath);
			// When no per-box cache exists yet, the per-kind cache is tried next.
			if (cached == null && _route.BoxId != null) cached = ReadCacheFile(KindCachePath(_route.IsShield));
			return cached;
		}

		private static List<string> ReadCacheFile(string path)
		{
			try
			{
				if (!File.Exists(path)) return null;
				List<string> list = new List<string>();
				using (StreamReader reader = new StreamReader(path, Encoding.UTF8))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
						if (line.IndexOf('\t') > 0) list.Add(line);
				}
				// A file with no tab-separated lines is treated like no file, so the caller falls
				// back instead of showing nothing.
				return list.Count > 0 ? list : null;
			}
			catch (Exception x) { AppLog.Error(StringTable.GetString144() + x.Message); return null; }
		}

		private void SaveCache(List<string> lines)
		{
			try
			{
				string path = CachePath;
				CachedFileStore.EnsureDirectory(path);
				using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
					foreach (string line in lines) writer.WriteLine(line);
			}
			catch (Exception x) { AppLog.Error(StringTable.GetString145() + x.Message); }
		}

		private static readonly Dictionary<string, string> BrandedIds = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			{ StringTable.GetString146(), StringTable.GetString147() },
			{ StringTable.GetString148(), StringTable.GetString149() },
			{ StringTable.GetString150(), StringTable.GetString151() },
			{ StringTable.GetString152(), StringTable.GetString153() },
			{ StringTable.GetString154(), StringTable.GetString155() },
			{ StringTable.GetString156(), StringTable.GetString157() },
			{ StringTable.GetString158(), StringTable.GetString159() },
			{ StringTable.GetString160(), StringTable.GetString151() },
			{ StringTable.GetString161(), StringTable.GetString153() },
			{ StringTable.GetString162(), StringTable.GetString155() },
			{ StringTable.GetString163(), StringTable.GetString157() }
		};
		private static readonly object LatestSync = new object();
		private static List<string> _latest = new List<string>(EndpointList.GetFallbackApps(false));
	}
}
