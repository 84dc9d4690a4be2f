/*
 * Adapts a headset SDK to the phone's device-provider interface. Button presses on the SDK's
 * headset become accept, hang-up and mute events. The call-state methods set ringing, in-call and
 * mute flags on the headset that HookDeviceChange selected, and do nothing while no headset is
 * selected. Subclasses supply the ID and the device list. Jabra lists its device only while a
 * client is connected, and Plantronics only while its session is attached.
 */
using System.Collections.Generic;
using System.Linq;
using Headsets;

namespace PrireRex.Phone
{
    /// <summary>
    /// A headset SDK as IDeviceProvider: lists the SDK's headsets, raises their buttons for the
    /// selected headset and signals the call state to it.
    /// </summary>
    abstract class HeadsetHandler : IDeviceProvider
    {
        /// <summary>
        /// Set only by HookDeviceChange. It is null when the id is not in Devices at that moment;
        /// for example, a Jabra id chosen before ConnectClient gives null.
        /// </summary>
        private Headset _selected;

        /// <summary>
        /// Buttons of every headset of the SDK are raised; AmsipHid keeps those of the selected
        /// provider.
        /// </summary>
        protected HeadsetHandler(Headset device)
        {
            // The handler does not compare the pressing headset with _selected, so presses are
            // forwarded even when nothing is selected.
            device.ButtonPressed += headset_ButtonPressed;
        }

        public event HidProviderHandler OnCallAccept;
        public event HidProviderHandler OnCallHangup;
        public event HidCallMuteHandler OnCallMute;

        public abstract string ID { get; }

        protected abstract IEnumerable<Headset> Devices { get; }

        public virtual void Dispose()
        {
            // Selecting null matches no headset with a non-null Id, so this clears the selection.
            HookDeviceChange(null);
        }

        public Dictionary<string, string> HookDeviceList()
        {
            // Maps the display name to the id that HookDeviceChange expects; ToDictionary throws
            // if two headsets share a name.
            return Devices.ToDictionary(h => h.Name, h => h.Id);
        }

        public bool IsOwnDevice(string deviceId)
        {
            // Checks the current list, so a disconnected Jabra client gives false even for its own
            // device's id.
            return Devices.Any(h => h.Id == deviceId);
        }

        public void HookDeviceChange(string deviceId)
        {
            _selected = Devices.FirstOrDefault(h => h.Id == deviceId);
        }

        public void CallIncomming()
        {
            if (_selected != null)
                _selected.IsRinging = true;
        }

        /// <summary>
        /// Unlike CallStarted, this leaves IsRinging as it is.
        /// </summary>
        public void Callinitiate()
        {
            if (_selected != null)
                _selected.IsInCall = true;
        }

        public void CallStarted()
        {
            if (_selected != null)
            {
                // Clears the ringing flag that CallIncomming set when an incoming call is
                // accepted.
                _selected.IsRinging = false;
                _selected.IsInCall = true;
            }
        }

        public void CallEnded()
        {
            if (_selected != null)
            {
                _selected.IsRinging = false;
                _selected.IsInCall = false;
                // Mute is reset too, so the next call starts unmuted.
                _selected.IsMuted = false;
            }
        }

        public void CallMute(bool value)
        {
            if (_selected != null)
                _selected.IsMuted = value;
        }

        private void headset_ButtonPressed(Headset headset, HeadsetButton button)
        {
            switch (button)
            {
                case HeadsetButton.Answer:
                    if (OnCallAccept != null)
                        OnCallAccept(this);
                    break;
                case HeadsetButton.HangUp:
                    if (OnCallHangup != null)
                        OnCallHangup(this);
                    break;
                case HeadsetButton.Mute:
                    if (OnCallMute != null)
                        OnCallMute(this, headset.IsMuted);
                    break;
            }
        }
    }

    /// <summary>
    /// Jabra headsets; they are listed while the client is connected.
    /// </summary>
    class JabraHandler : HeadsetHandler
    {
        public JabraHandler() : base(JabraSdk.Device)
        {
        }

        public override string ID { get { return "Jabra"; } }

        protected override IEnumerable<Headset> Devices { get { return JabraSdk.Devices; } }

        public void ConnectClient()
        {
            JabraSdk.Connect();
        }

        public void DisconnectClient()
        {
            JabraSdk.Disconnect();
        }
    }

    /// <summary>
    /// Plantronics headsets; the session is attached while the handler lives.
    /// </summary>
    class PlantronicsHandler : HeadsetHandler
    {
        public PlantronicsHandler() : base(PlantronicsSdk.Device)
        {
            // Runs after the base constructor has subscribed to the device.
            PlantronicsSdk.Attach();
        }

        public override string ID { get { return "Plantronics"; } }

        protected override IEnumerable<Headset> Devices { get { return PlantronicsSdk.Devices; } }

        public override void Dispose()
        {
            // The selection is cleared while the session is still attached.
            base.Dispose();
            PlantronicsSdk.Detach();
        }
    }
}
