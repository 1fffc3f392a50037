// Stand-in for the control system's SDK (Crestron.RAD): the base classes and types of a cable-box
// driver, written from the driver's calls. The host creates the driver, initializes and connects
// it and calls its commands; the base class hands each command on to the driver's protocol.
using System;
using System.Collections.Generic;
using System.Net;
using Crestron.DeviceDrivers.API;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common.Enums
{
    /// <summary>
    /// The enums, interfaces and data types carry only the members the driver uses. ABasicCableBox
    /// hands each host command through Send to whatever ACableBoxProtocol the driver has attached.
    /// Its Dispose disposes that protocol before stopping the transport.
    /// </summary>
    public enum ArrowDirections
    {
        Up,
        Down,
        Left,
        Right
    }

    public enum CommandAction
    {
        None,
        Hold,
        Release
    }

    public enum CommonCommandGroupType
    {
    }

    public enum MediaServiceStates
    {
    }

    public enum MediaServiceSubscriptionStates
    {
    }
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface ITcp
    {
        int Port { get; }

        void Initialize(IPAddress ipAddress, int port);
    }

    public interface ISerial
    {
    }

    public interface INavigation3
    {
        void Select(CommandAction action);
    }

    public interface IMediaServiceSupportedFeature
    {
    }

    public interface IMediaService
    {
        string Id { get; }

        string FriendlyName { get; }
    }
}

namespace Crestron.RAD.Common
{
    public class MediaService : IMediaService
    {
        public string Id { get; set; }

        public string FriendlyName { get; set; }

        public bool IsSelectable { get; set; }

        public bool IsBranded { get; set; }

        public MediaServiceStates State { get; set; }

        public MediaServiceSubscriptionStates SubscriptionStatus { get; set; }

        public List<IMediaServiceSupportedFeature> SupportedFeatures { get; set; }
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    public class ValidatedRxData
    {
        /// <summary>
        /// Both arguments are dropped and nothing is kept, unlike the SDK type, which exposes the
        /// readiness flag and the data it is given.
        /// </summary>
        public ValidatedRxData(bool ready, object data)
        {
        }
    }
}

namespace Crestron.RAD.Common.Transports
{
    public interface ISerialTransport
    {
        void Start();

        void Stop();
    }

    public abstract class ATransportDriver : ISerialTransport
    {
        public bool IsConnected { get; protected set; }

        /// <summary>Told of every connect and disconnect.</summary>
        public Action<bool> ConnectionChanged { get; set; }

        public abstract void Start();

        public abstract void Stop();

        public abstract void SendMethod(string message, object[] paramaters);
    }

    /// <summary>The checks a protocol applies to data that comes back.</summary>
    public class DataValidation
    {
    }

    public class ResponseValidation
    {
        public ResponseValidation(DataValidation dataValidation)
        {
            this.DataValidation = dataValidation;
        }

        public DataValidation DataValidation { get; set; }

        /// <summary>
        /// Always reports not ready with no data, whatever the response or group, so no reply ever
        /// counts as valid here. The SDK class checks the response against its DataValidation.
        /// </summary>
        public virtual ValidatedRxData ValidateResponse(string response, CommonCommandGroupType commandGroup)
        {
            return new ValidatedRxData(false, null);
        }
    }
}

namespace Crestron.RAD.DeviceTypes.CableBox
{
    public enum CableBoxStateObjects
    {
        Power
    }

    public class Power
    {
        public bool PowerIsOn { get; set; }
    }

    /// <summary>A cable box's protocol: one overridable member per host command, doing nothing here.</summary>
    public abstract class ACableBoxProtocol : IDisposable
    {
        /// <summary>
        /// The transport and id are ignored, and the base keeps neither. In the SDK the protocol
        /// base holds both and sends its commands through that transport.
        /// </summary>
        protected ACableBoxProtocol(ISerialTransport transportDriver, byte id)
        {
            this.ValidatedData = new DataValidation();
        }

        public ResponseValidation ResponseValidation { get; set; }

        public DataValidation ValidatedData { get; private set; }

        public bool PowerIsOn { get; protected set; }

        public bool EnableLogging { get; set; }

        /// <summary>Tells the host of a state change; this stand-in keeps none.</summary>
        protected void FireEvent(CableBoxStateObjects state, object value)
        {
        }

        protected void Log(string message)
        {
            if (this.EnableLogging)
            {
                CrestronConsole.PrintLine(message);
            }
        }

        public virtual void Dispose() { }
        public virtual void SetUserAttribute(string attributeId, string attributeValue) { }
        public virtual void SelectMediaService(string mediaServiceId) { }
        public virtual void PowerOn() { }
        public virtual void Power() { }
        public virtual void PowerOff() { }
        public virtual void ArrowKey(ArrowDirections direction) { }
        public virtual void PressArrowKey(ArrowDirections direction) { }
        public virtual void ReleaseArrowKey() { }
        public virtual void Select() { }
        public virtual void Menu() { }
        public virtual void Back() { }
        public virtual void Exit() { }
        public virtual void Home() { }
        public virtual void Guide() { }
        public virtual void Play() { }
        public virtual void Pause() { }
        public virtual void PlayPause() { }
        public virtual void ChannelUp() { }
        public virtual void ChannelDown() { }
        public virtual void PressChannelUp() { }
        public virtual void PressChannelDown() { }
        public virtual void ReleaseChannel() { }
        public virtual void PageUp() { }
        public virtual void PageDown() { }
        public virtual void PressPageUp() { }
        public virtual void PressPageDown() { }
        public virtual void ReleasePage() { }
        public virtual void KeypadNumber(uint num) { }
        public virtual void Enter() { }
        public virtual void Clear() { }
        public virtual void SendKeypadString(string keys) { }
        public virtual void SetChannel(string channel) { }
    }

    /// <summary>A cable-box driver as the host sees it: its commands go to its CableBoxProtocol.</summary>
    public abstract class ABasicCableBox : IDisposable
    {
        private List<IMediaService> mediaServices = new List<IMediaService>();

        protected ABasicCableBox()
        {
            this.Capabilities = new DeviceCapabilities();
        }

        public DeviceCapabilities Capabilities { get; private set; }

        public int Port { get; protected set; }

        public byte Id { get; protected set; }

        public ISerialTransport ConnectionTransport { get; protected set; }

        public ACableBoxProtocol CableBoxProtocol { get; protected set; }

        public void Connect()
        {
            if (this.ConnectionTransport != null)
            {
                this.ConnectionTransport.Start();
            }
        }

        public virtual void Dispose()
        {
            if (this.CableBoxProtocol != null)
            {
                this.CableBoxProtocol.Dispose();
            }
            if (this.ConnectionTransport != null)
            {
                this.ConnectionTransport.Stop();
            }
        }

        /// <summary>The media services the driver offers.</summary>
        public List<IMediaService> GetMediaServices()
        {
            return this.mediaServices;
        }

        public void SetUserAttribute(string attributeId, string attributeValue) { this.Send(p => p.SetUserAttribute(attributeId, attributeValue)); }
        public void SelectMediaService(string mediaServiceId) { this.Send(p => p.SelectMediaService(mediaServiceId)); }
        public void PowerOn() { this.Send(p => p.PowerOn()); }
        public void Power() { this.Send(p => p.Power()); }
        public void PowerOff() { this.Send(p => p.PowerOff()); }
        public void ArrowKey(ArrowDirections direction) { this.Send(p => p.ArrowKey(direction)); }
        public void PressArrowKey(ArrowDirections direction) { this.Send(p => p.PressArrowKey(direction)); }
        public void ReleaseArrowKey() { this.Send(p => p.ReleaseArrowKey()); }
        public void Select() { this.Send(p => p.Select()); }
        public void Menu() { this.Send(p => p.Menu()); }
        public void Back() { this.Send(p => p.Back()); }
        public void Exit() { this.Send(p => p.Exit()); }
        public void Home() { this.Send(p => p.Home()); }
        public void Guide() { this.Send(p => p.Guide()); }
        public void Play() { this.Send(p => p.Play()); }
        public void Pause() { this.Send(p => p.Pause()); }
        public void PlayPause() { this.Send(p => p.PlayPause()); }
        public void ChannelUp() { this.Send(p => p.ChannelUp()); }
        public void ChannelDown() { this.Send(p => p.ChannelDown()); }
        public void PressChannelUp() { this.Send(p => p.PressChannelUp()); }
        public void PressChannelDown() { this.Send(p => p.PressChannelDown()); }
        public void ReleaseChannel() { this.Send(p => p.ReleaseChannel()); }
        public void PageUp() { this.Send(p => p.PageUp()); }
        public void PageDown() { this.Send(p => p.PageDown()); }
        public void PressPageUp() { this.Send(p => p.PressPageUp()); }
        public void PressPageDown() { this.Send(p => p.PressPageDown()); }
        public void ReleasePage() { this.Send(p => p.ReleasePage()); }
        public void KeypadNumber(uint num) { this.Send(p => p.KeypadNumber(num)); }
        public void Enter() { this.Send(p => p.Enter()); }
        public void Clear() { this.Send(p => p.Clear()); }
        public void SendKeypadString(string keys) { this.Send(p => p.SendKeypadString(keys)); }
        public void SetChannel(string channel) { this.Send(p => p.SetChannel(channel)); }

        private void Send(Action<ACableBoxProtocol> command)
        {
            // Commands that arrive before a protocol is attached go nowhere.
            if (this.CableBoxProtocol != null)
            {
                command(this.CableBoxProtocol);
            }
        }
    }
}
