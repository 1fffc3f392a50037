// Stand-in for the control system's SDK (Crestron.DeviceDrivers.API): the capability registry
// through which the host finds a driver's extra interfaces, and the voice capability.
using System;
using System.Collections.Generic;

namespace Crestron.DeviceDrivers.API
{
    public interface IDeviceCapability
    {
    }

    /// <summary>The interfaces a driver registers, for the host to get back by type.</summary>
    public sealed class DeviceCapabilities
    {
        private readonly Dictionary<Type, object> registered = new Dictionary<Type, object>();

        public void RegisterInterface(Type type, object implementation)
        {
            lock (this.registered)
            {
                this.registered[type] = implementation;
            }
        }

        /// <summary>Null when nothing is registered for the type.</summary>
        public object GetInterface(Type type)
        {
            lock (this.registered)
            {
                object implementation;
                return this.registered.TryGetValue(type, out implementation) ? implementation : null;
            }
        }
    }
}

namespace Crestron.DeviceDrivers.API.Capabilities.Events
{
    public class ValueEventArgs<T> : EventArgs
    {
        public ValueEventArgs(T value)
        {
            this.Value = value;
        }

        public T Value { get; private set; }
    }
}

namespace Crestron.DeviceDrivers.API.Capabilities.VoiceControl
{
    using Crestron.DeviceDrivers.API.Capabilities.Events;

    /// <summary>Voice from the remote: the host begins a session, hands on its audio packets and ends it.</summary>
    public interface ITsrVoiceControllable
    {
        bool ReadyToBeginVoiceSession { get; }

        event EventHandler<ValueEventArgs<bool>> ReadyToBeginVoiceSessionChanged;

        void BeginVoiceSession();

        void SendVoiceData(byte[] audio);

        void EndVoiceSession();
    }
}
