/*
 * Manages call audio for a SIP phone: the codec table, ringing and ring-back tones, sound-file
 * playback, session recording, and sound-card volume and device selection. Most setters do not
 * call the native layer directly. They either queue a named SipUA method call or raise a flag with
 * a pending value. The background polling thread started by Init turns those flags into queued
 * calls and runs one queued call per pass while the phone is initialized. StartCalls captures the
 * current sound-card volumes and EndCalls queues them back, so the two should bracket a call
 * period. UpdateRinger maps call states onto Ring, which tracks whether incoming or outgoing
 * ringing is active so that a player stop is issued only while that ringing is marked active.
 */
using static PrireRex.Number.Spliter;
using Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace PrireRex.Phone
{
    public static class AmsipSound
    {
        private static SortedList<int, int> recordingVolumes = new SortedList<int, int>();
        private static SortedList<int, int> playbackVolumes = new SortedList<int, int>();
        /// <summary>
        /// Fallback volume returned by GetLyncVolumeFromRegistry when no device subkey is found or
        /// reading the registry throws.
        /// </summary>
        private static readonly int Silence = 30;

        /// <summary>
        /// Set by Dispose and tested at the end of each polling pass, so the thread leaves after at
        /// most one more 250 ms sleep.
        /// </summary>
        private static bool endThread = false;
        /// <summary>
        /// Set and cleared by the polling thread itself; Init reads it to avoid starting a second
        /// thread.
        /// </summary>
        private static bool isRunPropThread = false;
        /// <summary>
        /// Pending SipUA calls, each a method name plus arguments, run first in first out by
        /// propertyThread, one per pass.
        /// </summary>
        private static readonly ConcurrentQueue<propertyObject> propertyTable = null;
        /// <summary>
        /// Sound-card volumes captured by GetWindowsVolumes and restored by EndCalls.
        /// </summary>
        private static int _windowsRecordingVolume = 0;
        private static int _windowsPlaybackVolume = 0;
        private static int _windowsRingerVolume = 0;

        /// <summary>
        /// True between StartCalls and EndCalls; it keeps a repeated StartCalls from overwriting
        /// the captured volumes.
        /// </summary>
        private static bool _inCall = false;
        /// <summary>
        /// Latest requested volumes; a later Change call made before the polling thread picks up
        /// the flag replaces the earlier value.
        /// </summary>
        private static int _tempRecordingVolume = 0;
        private static int _tempPlaybackVolume = 0;
        private static int _tempRingerVolume = 0;

        /// <summary>
        /// Set by the Change methods and cleared by propertyThread when it queues the matching
        /// volume and unmute calls.
        /// </summary>
        private static bool _isInVolumeChanged = false;
        private static bool _isPlayBackVolumeChanged = false;
        private static bool _isRingerVolumeChanged = false;

        /// <summary>
        /// Raised by SetRecordingDevice and SetPlaybackDevice so that the polling thread queues a
        /// sound-card selection.
        /// </summary>
        private static volatile bool _isRecordingDeviceChanged = false;
        private static volatile bool _isPlaybackDeviceChanged = false;

        public delegate void RecordingHandler(Guid UUID, ParsedAddress number, string fullFilePath);
        /// <summary>
        /// Raised by RecordingStop with the call id, number and WAV path, but only when the
        /// recording is kept.
        /// </summary>
        public static event RecordingHandler OnRecorded;

        /// <summary>
        /// When true, Ring skips starting incoming ringing; stopping is unaffected.
        /// </summary>
        public static bool IsMuteRinger { get; set; }

        /// <summary>
        /// Ring handles RingInRegular, RingInSecond and RingInPriority identically.
        /// </summary>
        private enum RingType
        {
            RingInStop,
            RingInRegular,
            RingInSecond,
            RingInPriority,
            RingOut,
            RingOutStop
        }

        /// <summary>
        /// Runs after the Codecs field initializer, so the list exists before the table is filled.
        /// The constructor arguments are name, label, payload, vbr, cng, mode, freq and optional
        /// dtx, and getCodec later finds entries by the second one, the label.
        /// </summary>
        static AmsipSound()
        {
            propertyTable = new ConcurrentQueue<propertyObject>();
            #region codecs
            Codecs.Add(new AUDIO_CODEC_INFO("PCMU", "PCMU", 0, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("GSM", "GSM", 3, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("g723", "g723", 4, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("PCMA", "PCMA", 8, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("g729", "g729", 18, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("iLBC", "iLBC", 97, 0, 0, 30, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("speex", "speex_8", 99, 1, 1, 6, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("speex_16", "speex_16", 100, 1, 1, 6, 16000));
            Codecs.Add(new AUDIO_CODEC_INFO("speex_32", "speex_32", 102, 1, 1, 6, 32000));
            Codecs.Add(new AUDIO_CODEC_INFO("g721", "g721", 103, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("g726-16", "g726_16", 104, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("g726-24", "g726_24", 105, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("g726-32", "g726_32", 106, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("g726-40", "g726_40", 107, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("SILK", "SILK_8", 108, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("SILK_16", "SILK_16", 109, 0, 0, 0, 16000));
            Codecs.Add(new AUDIO_CODEC_INFO("OPUS", "OPUS", 110, 0, 0, 1, 48000, 1));
            Codecs.Add(new AUDIO_CODEC_INFO("G722", "G722", 9, 0, 0, 0, 8000));
            Codecs.Add(new AUDIO_CODEC_INFO("AMR", "AMR", 112, 0, 0, 0, 8000));
            #endregion

            // Empty paths make File.Exists false, so no tone or announcement plays until a path is
            // set.
            MusicOnHoldFilePath = string.Empty;

            RingerInWavFile = string.Empty;
            RingerOutWavFile = string.Empty;
            AnnouncementWavFile = string.Empty;
            SignalingWavFile = string.Empty;
        }

        /// <summary>
        /// Only asks the polling thread to stop; it does not wait for the thread to finish.
        /// </summary>
        internal static void Dispose()
        {
            endThread = true;
        }

        /// <summary>
        /// Captures the current volumes and starts the polling thread unless one is already marked
        /// running; isRunPropThread is set inside the thread once it begins.
        /// </summary>
        internal static void Init()
        {
            endThread = false;
            GetWindowsVolumes();
            if (!isRunPropThread)
            {
                ThreadUtils.StartBackgroundThread(propertyThread, t => t.Name = "AmsipSound_Property_Polling", true);
            }
        }

        /// <summary>
        /// Аудиоустройства вызываются словно состоят в вызове
        /// </summary>
        public static void StartCalls()
        {
            // Only the first call of a call period captures volumes, so EndCalls restores the
            // levels from before that period.
            if (!_inCall)
            {
                GetWindowsVolumes();
                _inCall = true;
            }
        }

        /// <summary>
        /// Each getter returns 0 while the phone is not initialized, so volumes captured that early
        /// are 0.
        /// </summary>
        private static void GetWindowsVolumes()
        {
            _windowsRecordingVolume = GetInVolume();
            _windowsPlaybackVolume = GetPlaybackVolume();
            _windowsRingerVolume = GetRingerVolume();
        }

        /// <summary>
        /// Records the session to a new GUID-named WAV under path, creating the directory first.
        /// fullFileName is assigned even when false is returned. False means an invalid did (0 or
        /// less), a name clash, or SessionRecord returning a negative code.
        /// </summary>
        internal static bool RecordingStart(int did, string path, out string fullFileName)
        {
            if(!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            fullFileName = Path.Combine(path, string.Format("{0}.wav", Guid.NewGuid().ToString()));
            if (File.Exists(fullFileName) || did <= 0) { return false; }
            if (PrireRex.Amsip.SipUA.SessionRecord(did, fullFileName) < 0) { return false; }
            // Вкл и Выкл точно знаем. Здесь: "запись начата"
            // И если файл announcement существует, то воспроизводим его.
            if (File.Exists(AnnouncementWavFile))
            {
                // Only flags the playback volume for the polling thread; the announcement starts
                // immediately, before that queued volume change runs.
                ChangeCallVolumePlayback(VolumePlaySettings);
                PrireRex.Amsip.SipUA.SessionPlayFile(did, AnnouncementWavFile);
            }
            return true;
        }

        /// <summary>
        /// Returns false if stopping fails or no file exists. With delete set, the file is removed
        /// and OnRecorded is not raised.
        /// </summary>
        internal static bool RecordingStop(Guid UUID, int did, ParsedAddress number, bool delete, string fullFileName)
        {
            if (PrireRex.Amsip.SipUA.SessionStopRecord(did) < 0) { return false; }
            // Вкл и Выкл точно знаем.
            if (!File.Exists(fullFileName)) { return false;}
            if(delete) { File.Delete(fullFileName); return true;}
            if (OnRecorded != null)
            {
                OnRecorded(UUID, number, fullFileName);
            }
            return true;
        }

        public static string MusicOnHoldFilePath { get; set; }

        /// <summary>
        /// Входящий звонок
        /// </summary>
        public static string RingerInWavFile { get; set; }
        /// <summary>
        /// Исходящий звонок
        /// </summary>
        public static string RingerOutWavFile { get; set; }
        public static string AnnouncementWavFile { get; set; }
        public static string SignalingWavFile { get; set; }

        #region Мелодии и собственно аудиоустройства
        /// <summary>
        /// Looks up the ringer output device by name on each call, so a SetRingerDevice change
        /// applies to the next ring without any flag.
        /// </summary>
        public static bool PlayRinger(string path, bool loop, bool start)
        {
            return PlayRinger(AmsipDevices.DeviceOutByName(RingerDeviceID).ID, path, loop, start);
        }

        public static bool PlayBack(string path, bool loop, bool start)
        {
            return Play(AmsipDevices.DeviceOutByName(PlaybackDeviceID).ID, path, loop, start);
        }

        /// <summary>
        /// With start false, path is ignored and the player on deviceId is stopped. With start
        /// true, a missing file returns false before any volume change is flagged.
        /// </summary>
        private static bool Play(int deviceId, string path, bool loop, bool start)
        {
            if (start)
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                ChangeCallVolumePlayback(VolumePlaySettings);
                PrireRex.Amsip.SipUA.PlayerStart(deviceId, path, loop);
            }
            else
            {
                PrireRex.Amsip.SipUA.PlayerStop(deviceId);
            }
            return true;
        }

        /// <summary>
        /// Same as Play except that the ringer volume, VolumeRingSettings, is flagged instead of
        /// the playback volume.
        /// </summary>
        private static bool PlayRinger(int deviceId, string path, bool loop, bool start)
        {
            if (start)
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                ChangeCallVolumeRinger(VolumeRingSettings);
                PrireRex.Amsip.SipUA.PlayerStart(deviceId, path, loop);
            }
            else
            {
                PrireRex.Amsip.SipUA.PlayerStop(deviceId);
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Mutes the session's audio by dialog id, unlike the private device-level Mute overload
        /// below.
        /// </summary>
        internal static void Mute(int did)
        {
            PrireRex.Amsip.SipUA.SessionMute(did);
        }

        internal static void UnMute(int did)
        {
            PrireRex.Amsip.SipUA.SessionUnmute(did);
        }

        /// <summary>
        /// Incoming alerts start ring-in and outgoing ringing without media plays ring-back.
        /// Ringing with media, connect and disconnect stop the tones.
        /// </summary>
        public static void UpdateRinger(Call_State state, Call_Direction callDirection, bool hasMedia)
        {
            switch (state)
            {
                case Call_State.ALERTING:
                    // Ring treats all ring-in kinds alike, so this choice only labels the case;
                    // what actually differs is Ring's own connected-call check.
                    if (AmsipCalls.GetConnectedCallsCount() >= 1)
                    {
                        Ring(RingType.RingInRegular); // can be set to Priority...
                    }
                    else
                    {
                        Ring(RingType.RingInSecond);
                    }
                    break;
                case Call_State.RINGING:
                    // Once the remote side provides media, the local ring-back is stopped instead
                    // of started.
                    if (!hasMedia)
                    {
                        Ring(RingType.RingOut);
                    }
                    else
                    {
                        Ring(RingType.RingOutStop);
                    }
                    break;
                // Both stops run because the call direction is not checked here.
                case Call_State.CONNECTED:
                    Ring(RingType.RingOutStop);
                    Ring(RingType.RingInStop);
                    break;
                case Call_State.DISCONNECTED:
                    Ring(RingType.RingOutStop);
                    Ring(RingType.RingInStop);
                    break;
                case Call_State.UNKNOWN:
                    break;
            }
        }

        private static bool IsRingingIn { get; set; }
        private static bool IsRingingOut { get; set; }

        /// <summary>
        /// The IsRinging flags make starts idempotent and keep stops from calling PlayerStop when
        /// nothing was started; the HID ringer is reset on every stop.
        /// </summary>
        private static void Ring(RingType ringType)
        {
            switch (ringType)
            {
                case RingType.RingInStop:
                    if (IsRingingIn)
                    {
                        IsRingingIn = false;
                        // An empty path with start false stops the player on the ringer device.
                        PlayRinger(string.Empty, false, false);
                    }
                    PrireRex.Amsip.SipUA.HidHooksSetRinger(0);
                    break;
                case RingType.RingOutStop:
                    if (IsRingingOut)
                    {
                        IsRingingOut = false;
                        PlayBack(string.Empty, false, false);
                    }
                    PrireRex.Amsip.SipUA.HidHooksSetRinger(0);
                    break;
                case RingType.RingInRegular:
                case RingType.RingInSecond:
                case RingType.RingInPriority:
                    // The flag is set even when the WAV file is missing, so a later RingInStop
                    // still issues a stop.
                    if (!IsMuteRinger && !IsRingingIn)
                    {
                        IsRingingIn = true;
                        // With no connected call, a looping ringer plays on the ringer device and
                        // the HID ringer is switched on. With a call already connected, the
                        // signaling WAV plays once on the playback device instead.
                        if (AmsipCalls.GetConnectedCallsCount() == 0)
                        {
                            // Flags the playback volume with the ring setting; PlayRinger below
                            // also flags the ringer volume.
                            ChangeCallVolumePlayback(VolumeRingSettings);
                            if (File.Exists(RingerInWavFile))
                            {
                                PlayRinger(RingerInWavFile, true, true);
                            }
                            PrireRex.Amsip.SipUA.HidHooksSetRinger(1);
                        }
                        else
                        {
                            if (File.Exists(SignalingWavFile))
                            {
                                PlayBack(SignalingWavFile, false, true);
                            }
                        }
                    }
                    break;
                case RingType.RingOut:
                    if (!IsRingingOut)
                    {
                        IsRingingOut = true;
                        // The playback volume is reset only when no call is connected, which
                        // leaves an active call's volume as it is.
                        if (AmsipCalls.GetConnectedCallsCount() == 0)
                        {
                            ChangeCallVolumePlayback(VolumePlaySettings);
                        }
                        // Ring-back loops on the playback device until RingOutStop.
                        if (File.Exists(RingerOutWavFile)) { PlayBack(RingerOutWavFile, true, true); }
                    }
                    break;
            }
        }
        #region Методы для связанных с громкостью
        public static int GetInVolume()
        {
            if (!AmsipPhone.IsInitialized) return 0;
            return PrireRex.Amsip.SipUA.OptionGetVolumeInSoundCard(AmsipDevices.DeviceInByName(RecordingDevice).ID);
        }
        public static int GetPlaybackVolume()
        {
            if (!AmsipPhone.IsInitialized) return 0;
            // The second argument is 1 here and 0 in GetRingerVolume, the same values
            // propertyThread passes when it sets playback and ringer volume.
            return PrireRex.Amsip.SipUA.OptionGetVolumeOutSoundCard(AmsipDevices.DeviceOutByName(PlaybackDeviceID).ID, 1);
        }
        public static int GetRingerVolume()
        {
            if (!AmsipPhone.IsInitialized) return 0;
            return PrireRex.Amsip.SipUA.OptionGetVolumeOutSoundCard(AmsipDevices.DeviceOutByName(RingerDeviceID).ID, 0);
        }

        /// <summary>
        /// The Change methods do not touch the sound card: they store the value and set a flag that
        /// propertyThread turns into volume and unmute calls on its next pass.
        /// </summary>
        public static void ChangeCallVolumeRecording(int volume)
        {
            _tempRecordingVolume = volume;
            _isInVolumeChanged = true;
        }
        public static void ChangeCallVolumePlayback(int volume)
        {
            _tempPlaybackVolume = volume;
            _isPlayBackVolumeChanged = true;
        }
        public static void ChangeCallVolumeRinger(int volume)
        {
            _tempRingerVolume = volume;
            _isRingerVolumeChanged = true;
        }

        /// <summary>
        ///Из реестра - Установка громкости связи
        /// </summary>
        public static void SetCallLevelVolume()
        {
            // When registry devices are used, all three settings are refreshed from the registry
            // first. Only recording and playback volumes are queued here; the ring volume is
            // applied when PlayRinger starts a ringer.
            if (UseLyncAudioDevices)
            {
                VolumeRecSettings = GetLyncVolumeFromRegistry("AudioCapture", RecordingDevice);
                VolumePlaySettings = GetLyncVolumeFromRegistry("AudioRender", PlaybackDeviceID);
                VolumeRingSettings = GetLyncVolumeFromRegistry("AudioRinger", RingerDeviceID);
            }
            ChangeCallVolumeRecording(VolumeRecSettings);
            ChangeCallVolumePlayback(VolumePlaySettings);
        }

        /// <summary>
        /// Picks the registry device subkey whose name has the smallest edit distance to device,
        /// then converts its DefaultVolume from the 0 to 65535 range to a whole percentage.
        /// </summary>
        private static int GetLyncVolumeFromRegistry(string subkey, string device)
        {
            try
            {
                string REG_COMM_VOL = @"SOFTWARE\Microsoft\UCCPlatform\Lync\" + subkey;
                Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_COMM_VOL);
                // OrderBy is stable, so among equal scores the first subkey name wins. With an
                // empty device name every score is 0 and the first subkey is used.
                var deviceReg =
                    subKey.GetSubKeyNames()
                        .Select(regDevice => new{Score = CalcLevenshteinDistance(regDevice, device), SubKey = regDevice})
                        .ToList()
                        .OrderBy(c => c.Score)
                        .FirstOrDefault();
                // Null here means the key has no subkeys, so FirstOrDefault found nothing.
                if (deviceReg==null)
                {
                    return Silence;
                }
                // Floors value / 65535 * 100. When DefaultVolume is absent, the default is
                // (int)(65535 * 0.4) = 26214, which gives 39.9997 and so 39; a value of 65535
                // gives 100.
                var volumeOfDevice = (int) Math.Floor(
                    (int) subKey.OpenSubKey(deviceReg.SubKey).GetValue("DefaultVolume", (int)(65535.0d * 0.4d))/65535.0d*100.0d); 
                return volumeOfDevice;
            }
            catch(Exception ex)
            {
                // Any exception, such as calling into a null from OpenSubKey when the key is
                // absent, is logged and yields Silence.
                ex.Log("GetVolumeFromRegistry");
                return Silence;
            }
        }

        /// <summary>
        /// Edit distance: distances[i, j] holds the fewest insertions, deletions and substitutions
        /// that turn the first i chars of a into the first j chars of b; for example, kitten and
        /// sitting give 3. Empty or null input returns 0 rather than the other string's length.
        /// </summary>
        private static int CalcLevenshteinDistance(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return 0;
            }
            int lengthA = a.Length;
            int lengthB = b.Length;
            var distances = new int[lengthA + 1, lengthB + 1];
            // First column and first row: turning a prefix into an empty string costs its length.
            for (int iterator = 0; iterator <= lengthA; distances[iterator, 0] = iterator++) ;
            for (int i = 0; i <= lengthB; distances[0, i] = i++) ;
            for (int i = 1; i <= lengthA; i++)
                for (int j = 1; j <= lengthB; j++)
                {
                    int cost = b[j - 1] == a[i - 1] ? 0 : 1;
                    // Takes the cheapest of deleting from a, inserting from b, or substituting,
                    // which is free when the chars match.
                    distances[i, j] = Math.Min (Math.Min (distances[i - 1, j] + 1, distances[i, j - 1] + 1), distances[i - 1, j - 1] + cost);
                }
            return distances[lengthA, lengthB];
        }

        /// <summary>
        /// Аудиоустройства возвращаются в предыдущее состояние
        /// </summary>
        public static void EndCalls()
        {
            // Queues the captured volumes back only if StartCalls opened a call period; repeated
            // calls do nothing.
            if (_inCall)
            {
                _inCall = false;
                ChangeCallVolumeRecording(_windowsRecordingVolume);
                ChangeCallVolumePlayback(_windowsPlaybackVolume);
                ChangeCallVolumeRinger(_windowsRingerVolume);
            }
        }
        #endregion

        public static bool UseLyncAudioDevices { get; set; }
        public static int VolumeRecSettings { get; set; }
        public static int VolumePlaySettings { get; set; }
        public static int VolumeRingSettings { get; set; }


        #region Методы для взаимодействия с Aмсипом
        /// <summary>
        /// Returns an empty list before initialization; RecordingDevices below has no such check.
        /// </summary>
        public static List<Device> PlaybackDevices()
        {
            if (AmsipPhone.IsInitialized)
            {
                return AmsipDevices.PlaybackDevices();
            }
            else
            {
                return new List<Device>();
            }
        }

        public static List<Device> RecordingDevices()
        {
            return AmsipDevices.RecordingDevices();
        }

        /// <summary>
        /// Null becomes empty. The flag makes propertyThread queue OptionSelectInSoundCard with the
        /// ID looked up during that pass.
        /// </summary>
        public static bool SetRecordingDevice(string value)
        {
            if (value == null) { value = string.Empty; }
            RecordingDevice = value;
            _isRecordingDeviceChanged = true; 
            return true;
        }

        /// <summary>
        /// No flag is raised; the name is used only at the next ringer lookup.
        /// </summary>
        public static bool SetRingerDevice(string value)
        {
            if (value == null) { value = string.Empty; }
            RingerDeviceID = value;
            return true;
        }

        public static bool SetPlaybackDevice(string value)
        {
            if(value == null) { value = string.Empty; }
            PlaybackDeviceID = value;
            _isPlaybackDeviceChanged = true;
            return true;
        }

        public static string RecordingDevice { get; private set; }
        public static string PlaybackDeviceID { get; private set; }
        public static string RingerDeviceID { get; private set; }

        /// <summary>
        /// Queues a denoise level of -30 when enabled and 0 when disabled.
        /// </summary>
        public static bool SetReduceBackgroundNoise(bool value)
        {
            int level = 0;
            if (value) { level = -30; }
            propertyTable.Enqueue(new propertyObject("OptionSetDenoiseLevel", new object[] { level }));
            return true;
        }

        public static bool SetRate(int value)
        {
            propertyTable.Enqueue(new propertyObject("OptionSetRate", new object[] { value}));
            return true;
        }
        /// <summary>
        /// Queues a codec entry for slot index with only enable cleared; all other fields are zero
        /// or null.
        /// </summary>
        public static void DisableAudioCodecPrio(int index)
        {
            PrireRex.Amsip.am_codec_info codec = new PrireRex.Amsip.am_codec_info();
            codec.enable = 0;
            propertyTable.Enqueue(new propertyObject("CodecInfoModify", new object[] { codec, index}));
        }
        /// <summary>
        /// getCodec matches labels case-insensitively. If nothing matches, Find yields a default
        /// struct whose enable is 0 and name null, and that entry is what gets queued.
        /// </summary>
        public static void SetAudioCodecPrio(int index, string value)
        {
            if (value == null) { value = string.Empty; }
            AUDIO_CODEC_INFO codec = getCodec(value);
            propertyTable.Enqueue(new propertyObject("CodecInfoModify", new object[] { Convert(codec), index }));
        }

        /// <summary>
        /// Null counts as enabled; both arguments are 1 when enabled and 0 when disabled.
        /// </summary>
        public static bool SetUseEchoCanceller(bool? value)
        {
            if (value == null) { value = true;}
            UseEchoCanceller = value.Value;
            if (UseEchoCanceller)
            {
                propertyTable.Enqueue(new propertyObject("OptionEnableWebrtcAPMEchoCanceller", new object[] { 1, 1 }));
            }
            else
            {
                propertyTable.Enqueue(new propertyObject("OptionEnableWebrtcAPMEchoCanceller", new object[] { 0, 0 }));
            }
            return true;
        }
        public static bool UseEchoCanceller { get; private set; }
        /// <summary>
        /// Null becomes -1; the value is stored and queued through the same OptionSetRate call that
        /// SetRate uses.
        /// </summary>
        public static bool SetFrequencyRate(int? value)
        {
            if (value == null) { value = -1; } 
            FrequencyRate = value.Value;
            propertyTable.Enqueue(new propertyObject("OptionSetRate", new object[] { FrequencyRate}));
            return true;
        }
        public static int FrequencyRate { get; private set; }
        public static bool Initialized { get { return PrireRex.Amsip.SipUA.Initialized; } }
        #endregion

        #region codec class
        /// <summary>
        /// Sequential ANSI layout for marshaling. name is an inline 64-char buffer, while label has
        /// no MarshalAs and is not copied by Convert.
        /// </summary>
        [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
        public struct AUDIO_CODEC_INFO
        {
            public int enable;
            public string label;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]  
            public string name;
            public int payload;
            public int freq;
            public int mode;
            public int vbr;
            public int cng;
            public int vad;
            public int dtx;

            /// <summary>
            /// Always enables the codec and clears vad.
            /// </summary>
            public AUDIO_CODEC_INFO(string _name, string _label,int _payload, int _vbr, int _cng, int _mode, int _freq, int _dtx = 0)
            {
                name = _name;
                label = _label;
                payload = _payload;
                enable = 1;
                vbr = _vbr;
                cng = _cng;
                mode = _mode;
                vad = 0;
                dtx = _dtx;
                freq = _freq;
            }
        }

        public static List<AUDIO_CODEC_INFO> Codecs = new List<AUDIO_CODEC_INFO>();
        #endregion

        #region internal methods
        /// <summary>
        /// While the phone is initialized and not initializing, each pass runs at most one queued
        /// call and then turns pending flags into queued calls. It skips the 250 ms sleep while
        /// calls remain, so a backlog drains one call per pass. A continue in a do-while still
        /// evaluates endThread.
        /// </summary>
        private static void propertyThread()
        {
            isRunPropThread = true;
            do
            {
                if (AmsipPhone.IsInitialized && !AmsipPhone.IsInitInProgress)
                {
                    propertyObject o;
                    if (propertyTable.TryDequeue(out o))
                    {
                        o.Run();
                    }
                    if (_isRecordingDeviceChanged)
                    {
                        // Flags are cleared before queuing, so a change arriving in the meantime
                        // is seen on the next pass. Device IDs are looked up now, not when the
                        // queued call runs.
                        _isRecordingDeviceChanged = false;
                        propertyTable.Enqueue(new propertyObject("OptionSelectInSoundCard", new object[] { AmsipDevices.DeviceInByName(RecordingDevice).ID }));
                    }
                    if (_isPlaybackDeviceChanged)
                    {
                        _isPlaybackDeviceChanged = false;
                        propertyTable.Enqueue(new propertyObject("OptionSelectOutSoundCard", new object[] { AmsipDevices.DeviceOutByName(PlaybackDeviceID).ID }));
                    }
                    if (_isInVolumeChanged)
                    {
                        _isInVolumeChanged = false;
                        int deviceId = AmsipDevices.DeviceInByName(RecordingDevice).ID;
                        // A negative ID skips the volume change while the flag stays cleared, so
                        // that request is dropped.
                        if (deviceId >= 0)
                        {
                            propertyTable.Enqueue(new propertyObject("OptionSetVolumeInSoundCard", new object[] { deviceId, _tempRecordingVolume }));
                            propertyTable.Enqueue(new propertyObject("OptionSetMuteInSoundCard", new object[] { deviceId, 0 }));
                        }
                    }
                    if (_isPlayBackVolumeChanged)
                    {
                        _isPlayBackVolumeChanged = false;
                        int deviceId = AmsipDevices.DeviceOutByName(PlaybackDeviceID).ID;
                        if (deviceId >= 0)
                        {
                            // Sets the volume with second argument 1, then unmutes the output for
                            // both second-argument values 0 and 1.
                            propertyTable.Enqueue(new propertyObject("OptionSetVolumeOutSoundCard", new object[] { deviceId, 1, _tempPlaybackVolume }));
                            propertyTable.Enqueue(new propertyObject("OptionSetMuteOutSoundCard", new object[] { deviceId, 0, 0 }));
                            propertyTable.Enqueue(new propertyObject("OptionSetMuteOutSoundCard", new object[] { deviceId, 1, 0 }));
                        }
                    }
                    if (_isRingerVolumeChanged)
                    {
                        _isRingerVolumeChanged = false;
                        // Ringer volume uses the ringer device ID with second argument 0.
                        int deviceId = AmsipDevices.DeviceOutByName(RingerDeviceID).ID;
                        if (deviceId >= 0)
                        {
                            propertyTable.Enqueue(new propertyObject("OptionSetVolumeOutSoundCard", new object[] { deviceId, 0, _tempRingerVolume }));
                            propertyTable.Enqueue(new propertyObject("OptionSetMuteOutSoundCard", new object[] { deviceId, 0, 0 }));
                            propertyTable.Enqueue(new propertyObject("OptionSetMuteOutSoundCard", new object[] { deviceId, 1, 0 }));
                        }
                    }
                    if (propertyTable.Count > 0)
                    {
                        continue;//ждать следующую итерацию
                    }
                }
                Thread.Sleep(250);
            } while (!endThread);
            isRunPropThread = false;
        }

        /// <summary>
        /// Lowercases both sides, so lookups ignore case; every label in the table is non-null.
        /// </summary>
        private static AUDIO_CODEC_INFO getCodec(string name) { return Codecs.Find(c => c.label.ToLower() == name.ToLower()); }
        private static PrireRex.Amsip.am_codec_info Convert(AUDIO_CODEC_INFO c)
        {
            return new PrireRex.Amsip.am_codec_info
            {
                cng = c.cng,
                dtx = c.dtx,
                enable = c.enable,
                freq = c.freq,
                mode = c.mode,
                name = c.name,
                payload = c.payload,
                vad = c.vad,
                vbr = c.vbr
            };
        }
        /// <summary>
        /// Mutes an input device, or an output device for both second-argument values 0 and 1.
        /// </summary>
        private static void Mute(int deviceID, AMSIP_DEVICE_TYPE type)
        {
            if (type == AMSIP_DEVICE_TYPE.INPUT)
            {
                PrireRex.Amsip.SipUA.OptionSetMuteInSoundCard(deviceID, 1);
            }
            else
            {
                PrireRex.Amsip.SipUA.OptionSetMuteOutSoundCard(deviceID, 0, 1);
                PrireRex.Amsip.SipUA.OptionSetMuteOutSoundCard(deviceID, 1, 1);
            }
        }
        #endregion

        #region Features
        public delegate void AudioDeviceChangedHandler(string deviceId);
		#endregion
    }
}
