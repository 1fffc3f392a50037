/*
 * Creates the Apple TV cable-box driver and ties it to TSR voice control. The constructor builds
 * one VoiceRoute and shares it with a TsrVoiceProbe and an AppCatalog, then registers the probe as
 * the voice interface. Initialize must run before commands work: it puts a loopback transport on
 * the route, builds the protocol, registers the route and starts the background services. Dispose
 * undoes the registration and reapplies the shared settings handed back for this route.
 */
namespace Crestron.RAD.Drivers.CableBoxes
{
    using System;
    using System.Collections.Generic;

    using Crestron.RAD.Common.Enums;
    using Crestron.RAD.Common.Interfaces;
    using Crestron.RAD.DeviceTypes.CableBox;
    using Crestron.DeviceDrivers.API;
    using Crestron.DeviceDrivers.API.Capabilities.VoiceControl;

    using TextResources;
    using VoiceControl;

    /// <summary>
    /// Apple TV cable-box driver that also exposes TSR voice control.
    /// </summary>
    public class AppleTvShellTcp : ABasicCableBox, ITcp, ISerial, IDisposable, INavigation3, IDeviceCapability
    {
        private readonly VoiceRoute _route;
        private readonly TsrVoiceProbe _voice;
        private readonly AppCatalog _apps;
        private AppleTvShellProtocol _protocol;

        /// <summary>
        /// Any failure during setup is logged and rethrown, so a half-built driver is never
        /// returned.
        /// </summary>
        public AppleTvShellTcp()
        {
            AppLog.Warn(StringTable.GetString253());
            try
            {
                VoiceRouteBridge.InstallHooks();
                this._route = new VoiceRoute();
                this._voice = new TsrVoiceProbe { Driver = this, Route = this._route };
                // The route holds both the voice probe and this driver in its object list.
                this._route.Objects = new object[] { this._voice, this };
                this.Capabilities.RegisterInterface(typeof(ITsrVoiceControllable), this._voice);
                this._apps = new AppCatalog(this, this._route);
                AppLog.Info(StringTable.GetString254() + this._route.Name + StringTable.GetString20());
            }
            catch (Exception e)
            {
                AppLog.Error(StringTable.GetString255() + e);
                throw;
            }
        }

        public void Initialize(System.Net.IPAddress ipAddress, int port)
        {
            this.Port = port;
            // Commands run over a loopback transport on the route; the IP address is only passed
            // on as the voice bridge address, and the port is only stored.
            LoopbackTransport transport = new LoopbackTransport { Route = this._route };
            this.ConnectionTransport = transport;
            // The route is registered only after the protocol exists, so commands arriving through
            // the route find a protocol in place.
            this._protocol = new AppleTvShellProtocol(transport, this.Id, this._apps, this._route);
            this.CableBoxProtocol = this._protocol;
            this._route.Register();
            this._voice.SetBridgeAddress(ipAddress.ToString());
            this._apps.Start();
            VoiceBridge.StartListener();
            ConsoleRegistrar.Start();
            GuideService.StartBackgroundRefresh();
            LineupService.EnsureFetchThread();
            LicenseGateway.RefreshLicense();
        }

        public void Select(CommandAction action)
        {
            AppLog.Info(StringTable.GetString260() + action.ToString() + StringTable.GetString261());
            // Before Initialize there is no protocol, so the call is logged and otherwise ignored.
            if (this._protocol != null)
            {
                this._protocol.Select(action);
            }
        }

        public override void Dispose()
        {
            AppLog.Info(this._route.Name + StringTable.GetString262());
            this._route.Unregister();
            // Each setting that RemoveOwner returns for this route is passed back through
            // ApplyShared once the route is unregistered.
            foreach (KeyValuePair<string, string> setting in KeyedValueStore.RemoveOwner(this._route))
            {
                AppleTvShellProtocol.ApplyShared(setting.Key, setting.Value);
            }

            this._apps.Dispose();
            this._voice.Dispose();
            base.Dispose();
        }

        int ITcp.Port
        {
            // Returns the port stored by Initialize.
            get { return base.Port; }
        }
    }
}
