/*
 * Tracks which box each live driver instance sends its voice traffic to, choosing between the
 * AppleTvPort box and the ShieldPort box. Claims and power notices arrive through the static
 * OnClaim and OnPowerNotice and through each instance's NotePowerOn. All three match an event to a
 * live instance by power-on timing under one shared lock, and events that match no instance wait
 * briefly in Pending or PowerPending. An instance's Target falls back from its own box to the
 * process-wide last box, which is persisted through the SaveLast and LoadLast hooks, and then to a
 * discovered ShieldPort box. After a change, each instance whose target moved gets its Changed
 * event, raised outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TextResources;
using VoiceControl;

namespace Crestron.RAD.Drivers.CableBoxes
{
    internal sealed class VoiceRoute
    {
        /// <summary>
        /// Taken from VoiceRouteBridge so that ports stored in boxes, ports parsed from the
        /// remembered text and the IsShield test all use the same two values.
        /// </summary>
        internal const int AppleTvPort = VoiceRouteBridge.AppleTvPort;
        internal const int ShieldPort = VoiceRouteBridge.ShieldPort;

        /// <summary>
        /// Has two uses: the window after an instance's power-on in which a claim may still attach
        /// to it, and how long an unmatched claim stays in Pending.
        /// </summary>
        internal const int ClaimWindowMs = 5000;

        /// <summary>
        /// Has the same two uses for power notices: the match window in OnPowerNotice and the
        /// lifetime of PowerPending entries.
        /// </summary>
        internal const int PowerWindowMs = 2000;

        /// <summary>
        /// Process-wide box from the latest claim, matched power notice or power-pending take.
        /// Instances with no own box fall back to it, and LoadLocked restores it once from
        /// LoadLast.
        /// </summary>
        private static Box _last;

        /// <summary>
        /// Set once by OnShieldFound and cleared only by ResetForTests. It is the last fallback in
        /// TargetLocked.
        /// </summary>
        private static Box _detected;

        /// <summary>
        /// Once true, MayLookForShield stays false until ResetForTests.
        /// </summary>
        private static bool _appleTvAnswered;

        private const int ShieldLookDelayMs = 30000;

        /// <summary>
        /// Hook returning the remembered text. LoadLocked calls it at most once and does nothing
        /// while it is null.
        /// </summary>
        internal static Func<string> LoadLast;

        private static bool _loaded;
        /// <summary>
        /// Counter for generated names. It uses Interlocked because the constructor runs outside
        /// Sync, and ResetForTests leaves it alone.
        /// </summary>
        private static int _numbered;

        private List<string> _apps = new List<string>();
        /// <summary>
        /// This instance's own box, set by a claim, a matched power notice or NotePowerOn. Its Utc
        /// is compared with _poweredOnUtc to tell whether this power-on has already been answered.
        /// </summary>
        private Box _own;
        /// <summary>
        /// Stops Register from adding the instance to Live twice.
        /// </summary>
        private bool _live;
        private string _lastPath;
        /// <summary>
        /// MinValue means never powered on, and the match loops skip such instances.
        /// </summary>
        private DateTime _poweredOnUtc = DateTime.MinValue;

        internal readonly NetflixController.NetflixState Netflix = new NetflixController.NetflixState();

        internal VoiceRoute() : this(null)
        {
        }
        private VoiceRoute(string name)
        {
            // Default passes an explicit name. Every other instance gets
            // StringTable.GetString937() followed by 1, 2, 3 and so on, in order of construction.
            Name = name ?? StringTable.GetString937() + Interlocked.Increment(ref _numbered);
        }

        internal string Name { get; private set; }

        internal object[] Objects { get; set; }

        internal bool Configured { get; set; }

        internal string LiveTvSetting { get; set; }

        internal bool LiveTvYouTubeFirst { get; set; }

        internal event Action Changed;

        // The instance whose work is running, or the driver's own.
        internal static VoiceRoute Current
        {
            // The AsyncLocal value flows with the current async context, so work started inside
            // Use keeps seeing that route across awaits.
            get { return Ambient.Value ?? Default; }
        }

        /// <summary>
        /// Callers must dispose the result, in reverse order when scopes are nested. Each scope
        /// restores exactly the value it saw on entry, so disposing an outer scope first would
        /// later put the inner scope's entry value back.
        /// </summary>
        internal static IDisposable Use(VoiceRoute route)
        {
            AmbientScope scope = new AmbientScope(Ambient.Value);
            Ambient.Value = route;
            return scope;
        }

        // The box serving us: our own report, a claim over it, or the
        // route this instance last used.
        internal Box Target
        {
            get
            {
                lock (Sync)
                {
                    // Loading the remembered box here lets a fresh instance target the last used
                    // box before any claim arrives.
                    LoadLocked();
                    return TargetLocked(this);
                }
            }
        }

        private static Box TargetLocked(VoiceRoute route)
        {
            // Null only when there is no own box, no shared last box and no discovered box.
            return route._own ?? _last ?? _detected;
        }

        internal static void NoteAppleTvAnswered()
        {
            lock (Sync)
            {
                _appleTvAnswered = true;
            }
        }

        internal static bool MayLookForShield
        {
            get
            {
                lock (Sync)
                {
                    // Example: with the first Register at t=0 and no answer noted, this is false
                    // at 29.9 s and true from 30 s on. Before any Register it is false.
                    return !_appleTvAnswered && _firstRegisteredUtc > DateTime.MinValue
                        && (Clock() - _firstRegisteredUtc).TotalMilliseconds
                            >= ShieldLookDelayMs;
                }
            }
        }

        internal static void OnShieldFound()
        {
            List<VoiceRoute> moved;
            lock (Sync)
            {
                // Only the first discovery counts; later calls change nothing and do not log.
                if (_detected != null)
                {
                    return;
                }
                var before = TargetsLocked();
                // The box has a null id and the current time. Only instances with neither an own
                // box nor a _last box move to it.
                _detected = new Box(ShieldPort, null, Clock());
                moved = MovedLocked(before);
            }
            Log(StringTable.GetString938());
            Raise(moved);
        }

        // Which box this instance's device packets are aimed at.
        internal int Port
        {
            get
            {
                Box box = Target;
                // With no target at all, packets default to AppleTvPort.
                return box != null ? box.Port : AppleTvPort;
            }
        }
        internal string BoxId
        {
            get
            {
                Box box = Target;
                return box != null ? box.Id : null;
            }
        }
        /// <summary>
        /// Derived from Port, so an instance with no target is not IsShield.
        /// </summary>
        internal bool IsShield { get { return Port == ShieldPort; } }

        // What is said to the TV about the box on the other end: its own
        // name, and its driver's.
        internal string DeviceName { get { return IsShield ? StringTable.GetString940() : StringTable.GetString939(); } }
        internal string DriverName { get { return IsShield ? StringTable.GetString714() : StringTable.GetString713(); } }

        internal bool HasOwnBox
        {
            get { lock (Sync) { return _own != null; } }
        }
        internal System.Collections.Generic.IList<string> Apps
        {
            get
            {
                lock (Sync)
                {
                    // Copies on read and on write so callers never share the internal list.
                    // Assigning null stores an empty list.
                    return new System.Collections.Generic.List<string>(_apps);
                }
            }
            set
            {
                lock (Sync)
                {
                    _apps = value == null
                        ? new System.Collections.Generic.List<string>()
                        : new System.Collections.Generic.List<string>(value);
                }
            }
        }

        // True when the path differs from the last one noted.
        internal bool NotePath(string path)
        {
            lock (Sync)
            {
                // Uses plain string equality. A null first path returns false because _lastPath
                // starts null.
                if (path == _lastPath)
                {
                    return false;
                }
                _lastPath = path;
                return true;
            }
        }

        internal void Register()
        {
            lock (Sync)
            {
                if (_live)
                {
                    return;
                }
                _live = true;
                Live.Add(this);
                // Only the first Register after start or ResetForTests sets the time
                // MayLookForShield counts from, and Unregister does not clear it.
                if (_firstRegisteredUtc == DateTime.MinValue)
                {
                    _firstRegisteredUtc = Clock();
                }
            }
        }
        internal void Unregister()
        {
            lock (Sync)
            {
                // Leaves _own and _poweredOnUtc as they are, so a later Register resumes with the
                // same box.
                _live = false;
                Live.Remove(this);
            }
        }
        internal static int LiveCount
        {
            get { lock (Sync) { return Live.Count; } }
        }

        internal static VoiceRoute OnlyOne
        {
            get { lock (Sync) { return OnlyOneLocked(); } }
        }

        private static VoiceRoute OnlyOneLocked()
        {
            // A single live instance is chosen even when it is not Configured.
            if (Live.Count == 1)
            {
                return Live[0];
            }
            // Otherwise the one Configured instance wins, and zero or several Configured give
            // null. Example: with three live instances and only B Configured, the result is B.
            VoiceRoute only = null;
            foreach (VoiceRoute route in Live)
            {
                if (route.Configured)
                {
                    if (only != null)
                    {
                        return null;
                    }
                    only = route;
                }
            }
            return only;
        }

        internal static VoiceRoute ForBox(int port, string boxId)
        {
            // Utc is irrelevant here because Same compares only port and id, with null ids equal.
            Box wanted = new Box(port, boxId, DateTime.MinValue);
            lock (Sync)
            {
                foreach (VoiceRoute route in Live)
                {
                    if (route._own != null && route._own.Same(wanted))
                    {
                        return route;
                    }
                }
            }
            return null;
        }

        internal static string Describe()
        {
            lock (Sync)
            {
                LoadLocked();
                if (Live.Count == 0)
                {
                    return StringTable.GetString941();
                }
                var lines = new List<string>();
                foreach (VoiceRoute route in Live)
                {
                    // Each line holds the name, a marker when not Configured, and the box the
                    // instance would use. When that box is the shared last box or the discovered
                    // one, a suffix says which.
                    lines.Add(route.Name + (route.Configured ? string.Empty : StringTable.GetString942())
                        + StringTable.GetString943()
                        + (route._own != null ? route._own.ToString()
                            : _last != null ? _last + StringTable.GetString946()
                            : _detected != null ? _detected + StringTable.GetString945()
                            : StringTable.GetString944()));
                }
                return string.Join(StringTable.GetString279(), lines.ToArray());
            }
        }

        internal bool NotePowerOn()
        {
            Box box;
            List<VoiceRoute> moved;
            bool remember = false;
            string source;
            lock (Sync)
            {
                LoadLocked();
                DateTime now = Clock();
                // Stored before any match so that, when nothing is queued, a claim or power notice
                // arriving within its window can still attach to this instance.
                _poweredOnUtc = now;
                // Expired entries go first so a stale claim or notice is never taken.
                DropOldPendingLocked(now);
                var before = TargetsLocked();
                if (Pending.Count > 0)
                {
                    // Takes the oldest queued claim. OnClaim already set and saved _last for it,
                    // so nothing is remembered here.
                    box = Pending[0];
                    Pending.RemoveAt(0);
                    source = StringTable.GetString947();
                }
                else if (PowerPending.Count > 0)
                {
                    // The newest power notice wins and the rest are discarded. It becomes the
                    // shared last box and is saved only when its port or id differs.
                    box = PowerPending[PowerPending.Count - 1];
                    PowerPending.Clear();
                    remember = _last == null || !_last.Same(box);
                    _last = box;
                    source = StringTable.GetString948();
                }
                else
                {
                    // No box was taken, so nothing is raised, but the power-on time stays
                    // recorded.
                    return false;
                }
                _own = box;
                moved = MovedLocked(before);
            }
            if (remember)
            {
                // Saved after leaving Sync so the file write never holds the lock.
                SaveLast(box.Port + StringTable.GetString89() + (box.Id ?? string.Empty));
            }
            Log(Name + StringTable.GetString943() + box + StringTable.GetString4() + source);
            Raise(moved);
            return true;
        }

        internal static string OnPowerNotice(int port, string boxId)
        {
            Box box;
            VoiceRoute powered = null;
            bool remember = false;
            List<VoiceRoute> moved;
            lock (Sync)
            {
                LoadLocked();
                DateTime now = Clock();
                box = new Box(port, boxId, now);
                var before = TargetsLocked();
                foreach (VoiceRoute route in Live)
                {
                    // A negative elapsed time, such as when Clock steps back, does not count as
                    // recent.
                    double elapsedMs = (now - route._poweredOnUtc).TotalMilliseconds;
                    bool poweredRecently = route._poweredOnUtc > DateTime.MinValue
                        && elapsedMs >= 0 && elapsedMs <= PowerWindowMs;
                    // The instance counts as answered when its own box is no older than this
                    // power-on, so one power-on takes at most one box.
                    bool answered = route._own != null
                        && route._own.Utc >= route._poweredOnUtc;
                    // The earliest power-on wins. Example: A powers on at t=0 and B at t=1 s. A
                    // notice at t=1.5 s picks A. At t=2.5 s, A is 2500 ms past power-on, outside
                    // the 2000 ms window, so B is picked.
                    if (poweredRecently && !answered
                        && (powered == null || route._poweredOnUtc < powered._poweredOnUtc))
                    {
                        powered = route;
                    }
                }
                if (powered != null)
                {
                    powered._own = box;
                    remember = _last == null || !_last.Same(box);
                    _last = box;
                }
                else
                {
                    // An unmatched notice waits in PowerPending for a NotePowerOn, and _last is
                    // left unchanged.
                    DropOldPendingLocked(now);
                    PowerPending.Add(box);
                }
                moved = MovedLocked(before);
            }
            if (remember)
            {
                SaveLast(box.Port + StringTable.GetString89() + (box.Id ?? string.Empty));
            }
            if (powered != null)
            {
                Log(powered.Name + StringTable.GetString943() + box + StringTable.GetString949());
            }
            Raise(moved);
            return powered != null ? powered.Name : null;
        }

        internal void WaitForClaim(DateTime since, int timeoutMs)
        {
            // Uses the real clock rather than Clock and polls every 100 ms. It returns either on a
            // new own box or at the deadline without saying which, so callers re-read Target. A
            // timeout of zero or less returns at once.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                lock (Sync)
                {
                    if (_own != null && _own.Utc >= since)
                    {
                        break;
                    }
                }
                Thread.Sleep(100);
            }
        }

        // A claim arrived. It belongs to the only live instance, or failing
        // that the one that powered on just before it, or one already on the
        // same box; with more live instances and none of these the claim is
        // kept until one of them powers on.
        internal static string OnClaim(int port, string boxId)
        {
            Box claimed;
            string outcome;
            bool remember;
            List<VoiceRoute> movedInstances;
            lock (Sync)
            {
                LoadLocked();
                DateTime now = Clock();
                claimed = new Box(port, boxId, now);
                var before = TargetsLocked();

                // A single live instance, or the single Configured one, takes any claim without
                // timing checks.
                VoiceRoute claiming = OnlyOneLocked();
                if (claiming == null)
                {
                    foreach (VoiceRoute route in Live)
                    {
                        double elapsedMs = (now - route._poweredOnUtc).TotalMilliseconds;
                        // Applies the same earliest-unanswered rule as OnPowerNotice, but with the
                        // longer ClaimWindowMs.
                        bool poweredRecently = route._poweredOnUtc > DateTime.MinValue
                            && elapsedMs >= 0 && elapsedMs <= ClaimWindowMs;
                        bool answered = route._own != null
                            && route._own.Utc >= route._poweredOnUtc;
                        if (poweredRecently && !answered
                            && (claiming == null || route._poweredOnUtc < claiming._poweredOnUtc))
                        {
                            claiming = route;
                        }
                    }

                    if (claiming == null)
                    {
                        foreach (VoiceRoute route in Live)
                        {
                            if (route._own != null && route._own.Same(claimed))
                            {
                                claiming = route;
                                break;
                            }
                        }
                    }
                }

                // With one live instance, OnlyOneLocked has already picked it. So a claim is
                // queued only when two or more instances are live; with none, only _last changes.
                if (claiming != null)
                {
                    claiming._own = claimed;
                }
                else if (Live.Count > 1)
                {
                    DropOldPendingLocked(now);
                    Pending.Add(claimed);
                }

                // Every claim, matched or not, becomes the shared last box, so instances without
                // an own box follow it at once.
                remember = _last == null || !_last.Same(claimed);
                _last = claimed;

                movedInstances = MovedLocked(before);

                outcome = claiming != null
                    ? StringTable.GetString952() + claiming.Name
                    : Live.Count == 0 ? StringTable.GetString951() : StringTable.GetString950();
            }
            if (remember)
            {
                SaveLast(claimed.Port + StringTable.GetString89() + (claimed.Id ?? string.Empty));
            }
            Raise(movedInstances);
            return outcome;
        }

        /// <summary>
        /// Snapshot of each live instance's target, taken before a change so MovedLocked can
        /// compare.
        /// </summary>
        private static Dictionary<VoiceRoute, Box> TargetsLocked()
        {
            var map = new Dictionary<VoiceRoute, Box>();
            foreach (VoiceRoute route in Live)
            {
                map[route] = TargetLocked(route);
            }
            return map;
        }
        private static List<VoiceRoute> MovedLocked(Dictionary<VoiceRoute, Box> before)
        {
            var moved = new List<VoiceRoute>();
            foreach (KeyValuePair<VoiceRoute, Box> pair in before)
            {
                Box now = TargetLocked(pair.Key);
                // Moved means a target appeared, vanished or changed port or id. A fresh box with
                // the same port and id does not count.
                if (pair.Value == null ? now != null : !pair.Value.Same(now))
                {
                    moved.Add(pair.Key);
                }
            }
            return moved;
        }
        private static void Raise(List<VoiceRoute> moved)
        {
            // Runs outside Sync. An exception is logged and the remaining instances still get
            // their events, though it skips any later handlers on that same instance's delegate.
            foreach (VoiceRoute route in moved)
            {
                Action changed = route.Changed;
                if (changed != null)
                {
                    try
                    {
                        changed();
                    }
                    catch (Exception any)
                    {
                        Log(StringTable.GetString953() + any.Message);
                    }
                }
            }
        }

        private static void DropOldPendingLocked(DateTime now)
        {
            // Example: a claim queued at t=0 can still be taken at t=5 s and is dropped by any
            // call after that. Power notices expire after 2 s.
            Pending.RemoveAll(box => (now - box.Utc).TotalMilliseconds > ClaimWindowMs);
            PowerPending.RemoveAll(box => (now - box.Utc).TotalMilliseconds > PowerWindowMs);
        }
        private static void LoadLocked()
        {
            // While LoadLast is unset, this returns without setting _loaded, so a hook installed
            // later still gets loaded.
            if (_loaded || LoadLast == null)
            {
                return;
            }
            // Set before reading so a failed or empty load is never retried.
            _loaded = true;
            try
            {
                string text = LoadLast();
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }
                // Removes the StringTable.GetString132() text and splits on line feeds. The first
                // line must parse as one of the two ports, and the optional second line is the id,
                // which Box turns to null when empty.
                string[] lines = text.Replace(StringTable.GetString132(), string.Empty).Split('\n');
                int port;
                if (!Int32.TryParse(lines[0].Trim(), out port)
                    || (port != AppleTvPort && port != ShieldPort))
                {
                    return;
                }
                _last = new Box(port, lines.Length > 1 ? lines[1].Trim() : null,
                    DateTime.MinValue);
            }
            catch (Exception any)
            {
                Log(StringTable.GetString954() + any.Message);
            }
        }

        internal static void ResetForTests()
        {
            lock (Sync)
            {
                // Clears the shared state but not Default's or other instances' fields, the name
                // counter or the hooks. Ambient is cleared only for the calling context.
                Live.Clear();
                Pending.Clear();
                PowerPending.Clear();
                _last = null;
                _detected = null;
                _appleTvAnswered = false;
                _firstRegisteredUtc = DateTime.MinValue;
                _loaded = false;
            }
            Ambient.Value = null;
        }

        private static readonly object Sync = new object();
        /// <summary>
        /// Registered instances in registration order, which is the order Describe lists them in.
        /// </summary>
        private static readonly List<VoiceRoute> Live = new List<VoiceRoute>();
        /// <summary>
        /// Claims no instance could take yet, oldest first, waiting for NotePowerOn.
        /// </summary>
        private static readonly List<Box> Pending = new List<Box>();
        /// <summary>
        /// Power notices that matched no instance. NotePowerOn takes the newest and discards the
        /// rest.
        /// </summary>
        private static readonly List<Box> PowerPending = new List<Box>();

        private static readonly System.Threading.AsyncLocal<VoiceRoute>
            Ambient = new System.Threading.AsyncLocal<VoiceRoute>();
        private static DateTime _firstRegisteredUtc = DateTime.MinValue;

        /// <summary>
        /// Replaceable hooks. By default, logging and saving do nothing and Clock returns the
        /// system UTC time.
        /// </summary>
        internal static Action<string> Log = text => { };
        internal static Action<string> SaveLast = text => { };
        internal static Func<DateTime> Clock = () => DateTime.UtcNow;

        // The instance the driver itself is, used where nothing is
        // running this instance's work.
        internal static readonly VoiceRoute Default = new VoiceRoute(StringTable.GetString955());

        /// <summary>
        /// Immutable port, optional id and arrival time. An empty id is stored as null, so Same
        /// treats empty and missing ids alike.
        /// </summary>
        internal sealed class Box
        {
            internal Box(int port, string id, DateTime utc)
            {
                Port = port;
                Id = string.IsNullOrEmpty(id) ? null : id;
                Utc = utc;
            }
            internal int Port { get; private set; }
            internal string Id { get; private set; }
            internal DateTime Utc { get; private set; }
            internal bool Same(Box other)
            {
                // Ignores Utc, so the same box reported twice counts as one box.
                return other != null && other.Port == Port
                    && string.Equals(other.Id, Id, StringComparison.Ordinal);
            }
            public override string ToString()
            {
                return (Port == ShieldPort ? StringTable.GetString940() : StringTable.GetString939())
                    + (Id == null ? string.Empty : StringTable.GetString739() + Id + StringTable.GetString176())
                    + StringTable.GetString1110() + Port + StringTable.GetString20();
            }
        }

        private sealed class AmbientScope : IDisposable
        {
            private readonly VoiceRoute _previous;

            /// <summary>
            /// Holds the value Ambient had when Use was called and puts it back on Dispose.
            /// Disposing twice restores it again.
            /// </summary>
            internal AmbientScope(VoiceRoute previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                Ambient.Value = _previous;
            }
        }
    }
}
