// Stand-in for the Jabra and Plantronics headset SDKs and their devices. Each SDK presents one
// headset; a caller presses its buttons (answer, hang up, mute) and reads what the phone signalled
// to it (ringing, in call, mute). No USB or HID device is touched.
using System;
using System.Collections.Generic;

namespace Headsets
{
    public enum HeadsetButton
    {
        Answer,
        HangUp,
        Mute
    }

    /// <summary>
    /// One headset: its buttons and the state the phone signalled to it.
    /// </summary>
    public class Headset
    {
        public Headset(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public bool IsRinging { get; set; }
        public bool IsInCall { get; set; }
        public bool IsMuted { get; set; }

        public event Action<Headset, HeadsetButton> ButtonPressed;

        /// <summary>
        /// A press of a headset button, as the user would make it; the mute button switches the
        /// headset's own mute first.
        /// </summary>
        public void Press(HeadsetButton button)
        {
            if (button == HeadsetButton.Mute)
                IsMuted = !IsMuted;
            var handler = ButtonPressed;
            if (handler != null)
                handler(this, button);
        }
    }

    /// <summary>
    /// The Jabra SDK: its headset is listed only while a client is connected.
    /// </summary>
    public static class JabraSdk
    {
        public static readonly Headset Device = new Headset("jabra-standin", "Jabra stand-in headset");
        public static bool IsConnected { get; private set; }

        public static void Connect() { IsConnected = true; }
        public static void Disconnect() { IsConnected = false; }

        public static IEnumerable<Headset> Devices
        {
            get { return IsConnected ? new[] { Device } : new Headset[0]; }
        }
    }

    /// <summary>
    /// The Plantronics SDK: its headset is listed from the moment a session is attached.
    /// </summary>
    public static class PlantronicsSdk
    {
        public static readonly Headset Device = new Headset("plantronics-standin", "Plantronics stand-in headset");
        public static bool IsAttached { get; private set; }

        public static void Attach() { IsAttached = true; }
        public static void Detach() { IsAttached = false; }

        public static IEnumerable<Headset> Devices
        {
            get { return IsAttached ? new[] { Device } : new Headset[0]; }
        }
    }
}
