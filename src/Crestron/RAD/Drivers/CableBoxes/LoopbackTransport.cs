/*
 * Acts as a transport with no device behind it: Start and Stop only flip IsConnected and raise
 * ConnectionChanged, while SendMethod trims each non-blank message and hands it to
 * VoiceRouter.RouteCommandOn for Route, or for VoiceRoute.Default when Route is null.
 */
using System;
using Crestron.RAD.Common.Transports;

namespace Crestron.RAD.Drivers.CableBoxes
{
    internal sealed class LoopbackTransport : ATransportDriver
    {
        internal VoiceRoute Route { get; set; }

        public override void Start()
        {
            IsConnected = true;
            ConnectionChanged?.Invoke(true);
        }

        public override void Stop()
        {
            IsConnected = false;
            ConnectionChanged?.Invoke(false);
        }

        public override void SendMethod(string message, object[] paramaters)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            VoiceControl.VoiceRouter.RouteCommandOn(Route ?? VoiceRoute.Default, message.Trim());
        }
    }
}
