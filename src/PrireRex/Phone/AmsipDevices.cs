/*
 * Enumerates the camera, recording and playback devices that the SipUA engine reports, keeps the
 * latest result for each kind in a static list, and resolves a configured name to a Device by
 * loose substring matching. Each enumerator walks the engine by passing one struct by ref and
 * raising its card field after every entry, until the engine returns a negative code, an empty
 * name or the pass cap. The ByName lookups reuse the stored list, while the public list methods
 * always enumerate again and replace it. The Notify methods only raise their events; nothing in
 * this class calls them.
 */
using PrireRex.Amsip;
using Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace PrireRex.Phone
{
    /// <summary>
    /// Caches device lists from amsip; the public getters re-enumerate, the ByName lookups
    /// enumerate only when their cache is empty.
    /// </summary>
    public static class AmsipDevices
    {
        /// <summary>
        /// Each refresh replaces the list reference instead of changing the list in place, so a
        /// list handed out by a public method is the stored list itself until the next refresh.
        /// </summary>
        private static List<Device> InDevices = new List<Device>();
        private static List<Device> OutDevices = new List<Device>();
        private static List<Device> CamDevices = new List<Device>();
        private static List<Device> _camDevices = new List<Device>();
        #region event 
        public delegate void DeviceChangedHandler();
        public static event DeviceChangedHandler OnAudioInDeviceListChanged;
        public static event DeviceChangedHandler OnAudioOutDeviceListChanged;
        public static event DeviceChangedHandler OnVideoDeviceListChanged;

        /// <summary>
        /// Handlers run synchronously on the caller's thread, before this method returns.
        /// </summary>
        public static void NotifyAudioInDeviceListChanged()
        {
            if (OnAudioInDeviceListChanged != null)
                OnAudioInDeviceListChanged();
        }

        public static void NotifyAudioOutDeviceListChanged()
        {
            if (OnAudioOutDeviceListChanged != null)
                OnAudioOutDeviceListChanged();
        }

        public static void NotifyVideoDeviceListChanged()
        {
            if (OnVideoDeviceListChanged != null)
                OnVideoDeviceListChanged();
        }

        #endregion event

        #region constant
        /// <summary>
        /// Joins the device name with the driver type in parentheses: for name "USB" and driver "X"
        /// it gives "USB (X)".
        /// </summary>
        private const string DISPLAYNAME_FORMAT = "{0} ({1})";
        #endregion constant

        #region constructor
        static AmsipDevices()
        {

        }
        #endregion constructor

        #region internal function
        /// <summary>
        /// While the phone is not initialised the enumeration returns an empty list, so every call
        /// enumerates again. A null name throws from Contains. An empty name matches the first
        /// device, because every string contains "".
        /// </summary>
        internal static Device DeviceInByName(string name)
        {
            if (InDevices.Count == 0)
                InDevices = getRecordingDevices();

            // Matching goes from loose to looser: substring in Name either way, then in
            // DisplayName either way, then the default device with ID 0.
            Device dvc = InDevices.Find(d => d.Name.Contains(name));
            if (dvc == null)
            {
                // Reverse containment covers a stored name that is longer than the device Name.
                // For example, "Mic (X)" finds the device named "Mic" even though the first test
                // failed.
                dvc = InDevices.Find(d => name.Contains(d.Name));
                if (dvc == null)
                {
                    dvc = InDevices.Find(d => d.DisplayName.Contains(name));
                    if (dvc == null)
                    {
                        dvc = InDevices.Find(d => name.Contains(d.DisplayName));
                        // The fallback Device is built fresh with card 0 and is never added to the
                        // list.
                        if (dvc == null)
                            return new Device(0, AMSIP_DEVICE_TYPE.INPUT, "Default Device");
                    }
                }
            }
            return dvc;
        }

        /// <summary>
        /// Uses the same four matching steps as DeviceInByName, applied to the playback list.
        /// </summary>
        internal static Device DeviceOutByName(string name)
        {
            if (OutDevices.Count == 0)
                OutDevices = getPlaybackDevices();

            Device dvc = OutDevices.Find(d => d.Name.Contains(name));
            if (dvc == null)
            {
                dvc = OutDevices.Find(d => name.Contains(d.Name));
                if (dvc == null)
                {
                    dvc = OutDevices.Find(d => d.DisplayName.Contains(name));
                    if (dvc == null)
                    {
                        dvc = OutDevices.Find(d => name.Contains(d.DisplayName));
                        if (dvc == null)
                            return new Device(0, AMSIP_DEVICE_TYPE.OUTPUT, "Default Device");
                    }
                }
            }
            return dvc;
        }

        /// <summary>
        /// Unlike the audio lookups, this one can return null. runReInit relies on that to try the
        /// static picture by name.
        /// </summary>
        internal static Device DeviceCamByName(string name)
        {
            if (CamDevices.Count == 0)
                CamDevices = getCamDevices();

            Device dvc = CamDevices.Find(d => d.Name.Contains(name));
            if (dvc == null)
            {
                dvc = CamDevices.Find(d => name.Contains(d.Name));
                if (dvc == null)
                {
                    dvc = CamDevices.Find(d => d.DisplayName.Contains(name));
                    if (dvc == null)
                    {
                        dvc = CamDevices.Find(d => name.Contains(d.DisplayName));
                        if (dvc == null)
                        {
                            // Last resort is the static picture entry; returns null if the engine
                            // does not list it.
                            dvc = CamDevices.Find(d => d.Name == "Static picture");
                        }
                    }
                }
            }
            return dvc;
        }
        #endregion internal function

        #region public function
        /// <summary>
        /// Always enumerates again, so a later DeviceCamByName sees this result rather than an
        /// older one.
        /// </summary>
        public static List<Device> CameraDevices()
        {
            CamDevices = getCamDevices();
            return CamDevices;
        }

        /// <summary>
        /// Refreshes the list that DeviceOutByName searches.
        /// </summary>
        public static List<Device> PlaybackDevices()
        {
            OutDevices = getPlaybackDevices();
            return OutDevices;
        }

        /// <summary>
        /// Refreshes the list that DeviceInByName searches.
        /// </summary>
        public static List<Device> RecordingDevices()
        {
            InDevices = getRecordingDevices();
            return InDevices;
        }
        #endregion public function


        #region private function
        private static List<Device> getCamDevices()
        {
            List<Device> lstDevices = new List<Device>();
            // Before the phone is initialised every list is empty, so the ByName lookups fall
            // through to their defaults.
            if (AmsipPhone.IsInitialized == false)
                return lstDevices;

            try
            {
                // The same struct goes back to the engine on every pass, with card starting at 0
                // and raised after each entry.
                am_camera cam = new am_camera();
                cam.card = 0;
                // The cap of 100 guards against an engine that never reports the end.
                for (int id = 0; id < 100; id++)
                {
                    int retVal = SipUA.OptionFindCamera(ref cam);
                    // A negative return or an empty name ends the walk, whichever comes first.
                    if (retVal < 0 || cam.name.Length == 0)
                    {
                        break;  // no more camera available
                    }

                    string camName = SipUA.GetString(cam.name);

                    // Duplicate names are skipped; card is advanced either way, so the next pass
                    // asks for the next index.
                    if (lstDevices.Find(x => x.Name.Contains(camName)) == null)
                    {
                        // The Device keeps cam.card as its ID, and runReInit passes that ID to
                        // OptionSelectCamera. The duplicate test is by substring, so with "Cam HD"
                        // already listed, a later "Cam" is skipped.
                        lstDevices.Add(new Device(cam.card, (AMSIP_DEVICE_TYPE.CAMERA), camName));
                    }
                    cam.card++;
                }
            }
            catch (Exception exp)
            {
                // An exception ends the walk but keeps the devices found before it.
                exp.Log("getCamDevices");
            }

            return lstDevices;
        }
        private static List<Device> getRecordingDevices()
        {
            List<Device> lstDevices = new List<Device>();
            if (AmsipPhone.IsInitialized == false)
                return lstDevices;

            try
            {
                // INPUT
                am_sndcard micDevice = new am_sndcard();
                for (int id = 0; id < 100; id++)
                {
                    // Here the return code is checked before the name is read, and an empty name
                    // is handled as a separate stop.
                    int retVal = SipUA.OptionFindInSoundCard(ref micDevice);
                    if (retVal < 0)
                    {
                        break;
                    }

                    string micName = SipUA.GetString(micDevice.name);

                    // empty means no more sound card available
                    if (micName.Length == 0)
                    {
                        break;
                    }

                    string displayName = string.Format(DISPLAYNAME_FORMAT, micName, SipUA.GetString(micDevice.driver_type));

                    // Recording devices are tagged OUTPUT and playback devices INPUT; callers read
                    // type as it is stored here.
                    lstDevices.Add(new Device(micDevice.card, (AMSIP_DEVICE_TYPE.OUTPUT), micName, displayName));
                    // card is raised after each listed entry, so the IDs follow the engine's
                    // order.
                    micDevice.card++;
                }
            }
            catch (Exception exp)
            {
                // As with cameras, a failure returns whatever was collected before it.
                exp.Log("getRecordingDevices");
            }

            return lstDevices;
        }

        /// <summary>
        /// Follows the same walk as getRecordingDevices, using OptionFindOutSoundCard and a
        /// separate struct.
        /// </summary>
        private static List<Device> getPlaybackDevices()
        {
            List<Device> lstDevices = new List<Device>();
            if (AmsipPhone.IsInitialized == false)
                return lstDevices;

            try
            {
                // OUTPUT
                am_sndcard sndDevice = new am_sndcard();
                for (int id = 0; id < 100; id++)
                {
                    int retVal = SipUA.OptionFindOutSoundCard(ref sndDevice);
                    if (retVal < 0)
                    {
                        break;
                    }

                    string sndName = SipUA.GetString(sndDevice.name);

                    // empty means no more sound card available
                    if (sndName.Length == 0)
                    {
                        break;
                    }

                    string displayName = string.Format(DISPLAYNAME_FORMAT, sndName, SipUA.GetString(sndDevice.driver_type));

                    lstDevices.Add(new Device(sndDevice.card, (AMSIP_DEVICE_TYPE.INPUT), sndName, displayName));

                    sndDevice.card++;
                }
            }
            catch (Exception exp)
            {
                exp.Log("getPlaybackDevices");
            }

            return lstDevices;
        }

        #endregion private function
    }
}
