/*
 * Turns cable-box driver calls into text commands that go out through VoiceRouter.RouteCommandOn
 * on the VoiceRoute shared with AppleTvShellTcp. Key input takes three forms: Tap releases any
 * held key and sends one command; Press records the key in _heldKey and sends a down command;
 * ReleaseHeld sends the up command for whatever is held. Keypad digits collect in _digits and are
 * tuned as one channel either on Enter or when the digit timer fires 2500 ms after the last digit.
 * _sync guards the digit buffer, the timer and the held key, and route commands are sent outside
 * it. SetUserAttribute passes settings to live-TV, Netflix or shared-setting handlers, while
 * NoFeedbackValidator marks every reply as not valid.
 */
namespace Crestron.RAD.Drivers.CableBoxes
{
    using System;
    using System.Text;
    using System.Threading;

    using Crestron.RAD.Common.Enums;
    using Crestron.RAD.Common.Interfaces;
    using Crestron.RAD.Common.Transports;
    using Crestron.RAD.DeviceTypes.CableBox;
    using Crestron.SimplSharp;

    using TextResources;
    using VoiceControl;

    /// <summary>Cable-box protocol that sends Apple TV key commands over the driver's voice route.</summary>
    public class AppleTvShellProtocol : ACableBoxProtocol
    {
        /// <summary>
        /// Each new digit restarts this window, so "1", "2", "3" pressed a second apart are tuned
        /// together as 123, 2500 ms after the "3".
        /// </summary>
        private const int DigitEntryTimeoutMs = 2500;
        /// <summary>
        /// A sixth digit empties the buffer before it is added, so pressing 1 2 3 4 5 6 leaves only
        /// "6" waiting to be tuned.
        /// </summary>
        private const int MaxDigits = 5;

        /// <summary>
        /// Guards _digits, _digitTimer and _heldKey, which are touched both from caller threads and
        /// from the timer callback.
        /// </summary>
        private readonly object _sync = new object();
        private readonly StringBuilder _digits = new StringBuilder();
        private readonly AppCatalog _apps;
        private readonly VoiceRoute _route;
        /// <summary>
        /// Created on the first digit, restarted on later ones, stopped by Clear and FlushDigits,
        /// and disposed and set to null in Dispose.
        /// </summary>
        private CTimer _digitTimer;
        /// <summary>
        /// The key currently pressed down, or null when none is; Tap and a different Press release
        /// it first, so at most one key is held at a time.
        /// </summary>
        private string _heldKey;

        // How long a wake waits for the route to be claimed before the wake command goes out.
        private const int ClaimWaitMs = 2000;

        internal AppleTvShellProtocol(ISerialTransport transportDriver, byte id, AppCatalog apps, VoiceRoute route)
            : base(transportDriver, id)
        {
            this._apps = apps;
            this._route = route;
            // No response feedback – the processor validates locally.
            this.ResponseValidation = new NoFeedbackValidator(this.ValidatedData);
            // Power is reported as on from the start and the event is raised at once so listeners
            // begin in that state; nothing in this class sets it back to off.
            this.PowerIsOn = true;
            this.FireEvent(CableBoxStateObjects.Power, new Power { PowerIsOn = this.PowerIsOn });
        }

        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            // The route is marked configured before the id is checked, so even ids that end up
            // ignored set it.
            this._route.Configured = true;
            // Checks run in a fixed order: the live-TV id, then Netflix ids, then the shared
            // settings; any other id is dropped without a log line.
            if (attributeId == StringTable.GetString218())
            {
                LiveTvRouter.ApplyLiveTvCommand(attributeValue, this._route);
                return;
            }

            if (NetflixController.IsNetflixCommand(attributeId))
            {
                NetflixController.HandleNetflixCommand(attributeId, attributeValue, this._route);
                return;
            }

            if (!IsShared(attributeId))
            {
                return;
            }

            string previous;
            // When Publish returns true, the value it hands back through previous is what
            // ApplyShared applies; when it returns false, only a log line is written.
            if (KeyedValueStore.Publish(this._route, attributeId, attributeValue, out previous))
            {
                ApplyShared(attributeId, previous);
                return;
            }

            AppLog.Info(StringTable.GetString176() + attributeId + StringTable.GetString219() + this._route.Name + StringTable.GetString220());
        }

        /// <summary>Settings shared by every instance of the driver.</summary>
        private static bool IsShared(string attributeId)
        {
            // These four ids must match the ones ApplyShared recognises, or a shared setting would
            // be stored but never applied.
            return attributeId == StringTable.GetString221()
                || attributeId == StringTable.GetString222()
                || attributeId == StringTable.GetString223()
                || attributeId == StringTable.GetString224();
        }

        /// <summary>Hands a shared setting to the component that uses it.</summary>
        internal static void ApplyShared(string attributeId, string value)
        {
            // Also called from AppleTvShellTcp.Dispose with each pair that
            // KeyedValueStore.RemoveOwner returns; an id matching none of the four does nothing.
            if (attributeId == StringTable.GetString221())
            {
                GroqApiKeyStore.SaveApiKey(value);
            }
            else if (attributeId == StringTable.GetString222())
            {
                VoiceBridge.SetTarget(value);
            }
            else if (attributeId == StringTable.GetString223())
            {
                LineupService.SetZipCode(value);
            }
            else if (attributeId == StringTable.GetString224())
            {
                LicenseGateway.ActivateLicense(value);
            }
        }

        public override void SelectMediaService(string mediaServiceId)
        {
            string bundleId;
            // An id the catalog doesn't know sends nothing and is only logged as an error.
            if (this._apps.TryGetBundle(mediaServiceId, out bundleId))
            {
                VoiceRouter.RouteCommandOn(this._route, StringTable.GetString225() + bundleId);
            }
            else
            {
                AppLog.Error(StringTable.GetString226() + mediaServiceId);
            }
        }

        public override void PowerOn()
        {
            AppLog.Info(StringTable.GetString227());
            this.WakeTarget();
        }

        public override void Power()
        {
            AppLog.Info(StringTable.GetString228());
            this.WakeTarget();
        }

        // Runs on its own thread, so waiting for the route to be claimed never holds up the caller.
        private void WakeTarget()
        {
            // The time is taken before NotePowerOn and passed to WaitForClaim together with the
            // 2000 ms limit.
            DateTime nudgedAt = DateTime.UtcNow;
            VoiceRoute route = this._route;
            // When NotePowerOn returns true, the thread skips the wait and sends the wake command
            // at once.
            bool alreadyOwned = route.NotePowerOn();
            new Thread(delegate()
            {
                if (!alreadyOwned)
                {
                    route.WaitForClaim(nudgedAt, ClaimWaitMs);
                }
                // The result of WaitForClaim is not checked, so the wake command is sent once the
                // wait ends, whether or not the route was claimed.
                VoiceRouter.RouteCommandOn(route, StringTable.GetString1102());
            }) { IsBackground = true, Name = StringTable.GetString229() }.Start();
        }

        public override void PowerOff()
        {
            AppLog.Info(StringTable.GetString230());
            // Unlike the wake path, the off command goes out on the caller's thread with no wait.
            VoiceRouter.RouteCommandOn(this._route, StringTable.GetString231());
        }

        public override void ArrowKey(ArrowDirections direction)
        {
            // A tap also releases any key still held from PressArrowKey.
            this.Tap(KeyFor(direction));
        }

        public override void PressArrowKey(ArrowDirections direction)
        {
            this.Press(KeyFor(direction));
        }

        public override void ReleaseArrowKey()
        {
            this.ReleaseHeld();
        }

        public override void Select()
        {
            this.Tap(StringTable.GetString232());
        }

        public override void Menu()
        {
            // Menu, Back and Exit all send the same key, and Home and Guide share another.
            this.Tap(StringTable.GetString233());
        }

        public override void Back()
        {
            this.Tap(StringTable.GetString233());
        }

        public override void Exit()
        {
            this.Tap(StringTable.GetString233());
        }

        public override void Home()
        {
            this.Tap(StringTable.GetString234());
        }

        public override void Guide()
        {
            this.Tap(StringTable.GetString234());
        }

        /// <summary>Action-aware select: a hold keeps the key down, a release lets it go, anything else taps.</summary>
        internal void Select(CommandAction action)
        {
            // A repeated Hold for the same key sends nothing more, since Press returns early while
            // that key is already held.
            if (action == CommandAction.Hold)
            {
                this.Press(StringTable.GetString232());
            }
            else if (action == CommandAction.Release)
            {
                this.ReleaseHeld();
            }
            else
            {
                this.Tap(StringTable.GetString232());
            }
        }

        // Apple TV has one play/pause key.
        public override void Play()
        {
            // Play, Pause and PlayPause all send the same key.
            this.Tap(StringTable.GetString235());
        }

        public override void Pause()
        {
            this.Tap(StringTable.GetString235());
        }

        public override void PlayPause()
        {
            this.Tap(StringTable.GetString235());
        }

        public override void ChannelUp()
        {
            this.Tap(StringTable.GetString236());
        }

        public override void ChannelDown()
        {
            this.Tap(StringTable.GetString237());
        }

        public override void PressChannelUp()
        {
            this.Press(StringTable.GetString236());
        }

        public override void PressChannelDown()
        {
            this.Press(StringTable.GetString237());
        }

        public override void ReleaseChannel()
        {
            this.ReleaseHeld();
        }

        public override void PageUp()
        {
            this.Tap(StringTable.GetString238());
        }

        public override void PageDown()
        {
            this.Tap(StringTable.GetString239());
        }

        public override void PressPageUp()
        {
            this.Press(StringTable.GetString238());
        }

        public override void PressPageDown()
        {
            this.Press(StringTable.GetString239());
        }

        public override void ReleasePage()
        {
            this.ReleaseHeld();
        }

        public override void KeypadNumber(uint num)
        {
            // Values above 9 are ignored; the digit character is built as '0' + num, so 7 becomes
            // '7'.
            if (num > 9)
            {
                return;
            }

            lock (this._sync)
            {
                if (this._digits.Length >= MaxDigits)
                {
                    this._digits.Length = 0;
                }

                this._digits.Append((char)('0' + num));
                if (this._digitTimer == null)
                {
                    // The first digit creates the one-shot timer, and later digits restart its
                    // 2500 ms countdown instead of creating another.
                    this._digitTimer = new CTimer(this.OnDigitTimeout, DigitEntryTimeoutMs);
                }
                else
                {
                    this._digitTimer.Reset(DigitEntryTimeoutMs);
                }
            }
        }

        public override void Enter()
        {
            // With buffered digits, Enter tunes them at once; with none, it acts as Select.
            if (!this.FlushDigits())
            {
                this.Tap(StringTable.GetString232());
            }
        }

        public override void Clear()
        {
            lock (this._sync)
            {
                // Stopping the timer as well as emptying the buffer means a pending timeout has
                // nothing left to tune.
                this._digits.Length = 0;
                if (this._digitTimer != null)
                {
                    this._digitTimer.Stop();
                }
            }
        }

        public override void SendKeypadString(string keys)
        {
            if (!string.IsNullOrEmpty(keys))
            {
                this.SetChannel(keys);
            }
        }

        public override void SetChannel(string channel)
        {
            // Clearing first drops half-typed keypad digits, so the timer cannot tune them later
            // over this channel.
            this.Clear();
            this.Tune(channel);
        }

        public override void Dispose()
        {
            lock (this._sync)
            {
                if (this._digitTimer != null)
                {
                    this._digitTimer.Dispose();
                }

                // Setting the field to null under the lock means a digit arriving afterwards would
                // create a new timer instead of using the disposed one.
                this._digitTimer = null;
            }

            base.Dispose();
        }

        /// <summary>
        /// Runs on the timer's thread once the entry window passes with no new digit.
        /// </summary>
        private void OnDigitTimeout(object state)
        {
            this.FlushDigits();
        }

        private bool FlushDigits()
        {
            // The digits are copied and cleared under the lock, and Tune runs outside it so the
            // route call never holds _sync; returns true only when there were digits to tune.
            string channel;
            lock (this._sync)
            {
                if (this._digitTimer != null)
                {
                    this._digitTimer.Stop();
                }

                if (this._digits.Length == 0)
                {
                    return false;
                }

                channel = this._digits.ToString();
                this._digits.Length = 0;
            }

            this.Tune(channel);
            return true;
        }

        private void Tune(string channel)
        {
            // A null result from NormalizeChannel means the text is unusable; it is logged and
            // nothing is sent.
            string number = TsrVoiceProbe.NormalizeChannel(channel);
            if (number == null)
            {
                this.Log(StringTable.GetString240());
                return;
            }

            // The delivery result is only logged; a failed send is not retried.
            bool delivered = VoiceRouter.RouteCommandOn(this._route, StringTable.GetString241() + number);
            AppLog.Info(StringTable.GetString242() + number + StringTable.GetString243() + delivered.ToString());
        }

        private void Tap(string key)
        {
            // Releasing first means a tap never goes out while another key is still held down.
            this.ReleaseHeld();
            if (this.EnableLogging)
            {
                AppLog.Info(StringTable.GetString244() + key + StringTable.GetString245());
            }

            VoiceRouter.RouteCommandOn(this._route, StringTable.GetString246() + key + StringTable.GetString245());
        }

        private void Press(string key)
        {
            lock (this._sync)
            {
                // Pressing the key already held sends nothing, so repeated press events don't send
                // repeated down commands.
                if (this._heldKey == key)
                {
                    return;
                }
            }

            // A different held key gets its up command before the new key is recorded and sent
            // down.
            this.ReleaseHeld();
            lock (this._sync)
            {
                this._heldKey = key;
            }

            if (this.EnableLogging)
            {
                AppLog.Info(StringTable.GetString244() + key + StringTable.GetString247());
            }

            VoiceRouter.RouteCommandOn(this._route, StringTable.GetString246() + key + StringTable.GetString247());
        }

        private void ReleaseHeld()
        {
            string held;
            lock (this._sync)
            {
                // Swapping the key for null under the lock lets only one caller send the up
                // command; with nothing held nothing is sent.
                held = this._heldKey;
                this._heldKey = null;
            }

            if (held == null)
            {
                return;
            }

            if (this.EnableLogging)
            {
                AppLog.Info(StringTable.GetString244() + held + StringTable.GetString248());
            }

            VoiceRouter.RouteCommandOn(this._route, StringTable.GetString246() + held + StringTable.GetString248());
        }

        private static string KeyFor(ArrowDirections direction)
        {
            switch (direction)
            {
                // Up, Down and Left are mapped one by one; every other value, Right included, gets
                // the fourth key.
                case ArrowDirections.Up:
                    return StringTable.GetString249();
                case ArrowDirections.Down:
                    return StringTable.GetString250();
                case ArrowDirections.Left:
                    return StringTable.GetString251();
                default:
                    return StringTable.GetString252();
            }
        }
    }

    /// <summary>Commands execute without feedback – no response is ever validated.</summary>
    public class NoFeedbackValidator : ResponseValidation
    {
        public NoFeedbackValidator(DataValidation dataValidation)
            : base(dataValidation)
        {
            this.DataValidation = dataValidation;
        }

        public override Crestron.RAD.Common.BasicDriver.ValidatedRxData ValidateResponse(string response, CommonCommandGroupType commandGroup)
        {
            // Always reports the data as not valid with no payload, whatever text or command group
            // is passed in.
            return new Crestron.RAD.Common.BasicDriver.ValidatedRxData(false, null);
        }
    }
}
