/*
 * Keeps the static video settings of the SIP phone and pushes them into SipUA. Init registers the
 * native image callback once. If the stored camera is missing it falls back to a real camera or
 * the static-picture device, raises OnVideoDeviceChanged and calls ReInit. ReInit runs runReInit
 * on a background thread. That method turns preview off and applies resolution, codec priorities,
 * bandwidth, frame rate, camera and still image. It turns preview back on only after Show(true).
 * Frames from SipUA are forwarded to OnVideoCallback until Dispose unregisters the callback.
 */
using PrireRex.Amsip;
using PrireRex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PrireRex.Phone
{
    public static class AmsipVideo
    {

        #region Event

        /// <summary>
        /// Carries each frame's pin, dimensions, format, byte count and raw bytes, passed on
        /// unchanged from SipUA.
        /// </summary>
        public delegate void VideoCallbackHandler(int pin, int width, int height, int format, int size, byte[] pArray);

        public static event VideoCallbackHandler OnVideoCallback;

        public delegate void VideoDeviceChangedHandler(string camDeviceName);

        public static event VideoDeviceChangedHandler OnVideoDeviceChanged;

        public delegate void VideoHandler(bool enable);

        public static event VideoHandler OnVideoShow;
        #endregion Event

        const int GET_CAMDEVICES_POLLING_TIME = 5000;


        #region Parameter
        private static string _ImageFilePath = string.Empty;
        /// <summary>
        /// Reads a null or empty path as string.Empty; runReInit uses it as the still image only
        /// while the static-picture camera is selected.
        /// </summary>
        public static string ImageFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(_ImageFilePath))
                    return string.Empty;
                else
                    return _ImageFilePath;
            }
            set
            {
                _ImageFilePath = value;
            }
        }

        private static int _upBandwidth = 128;
        public static int UpBandwidth
        {
            get
            {
                return _upBandwidth;
            }
            set
            {
                _upBandwidth = value;
            }
        }

        private static int _downBandwidth = 128;
        public static int DownBandwidth
        {
            get
            {
                return _downBandwidth;
            }
            set
            {
                _downBandwidth = value;
            }
        }

        private static int _framesPerSecond = 15;
        public static int FramesPerSecond
        {
            get
            {
                return _framesPerSecond;
            }
            set
            {
                // Only 15 or 30 are accepted; any other value, such as 25, is ignored and the
                // previous rate stays.
                if (value == 15 || value == 30)
                {
                    _framesPerSecond = value;
                }
            }
        }

        private static string _camDevice = string.Empty;
        public static string CamDevice
        {
            get
            {
                if (string.IsNullOrEmpty(_camDevice))
                    return string.Empty;
                else
                    return _camDevice;
            }
            set
            {
                // Any real change queues ReInit. Before Init has registered the callback,
                // runReInit returns at once, so only the name is stored.
                if (_camDevice != value)
                {
                    _camDevice = value;
                    Task.Run(() => { ReInit(); });
                }
            }
        }

        private static string _resolution = string.Empty;
        /// <summary>
        /// The loop returns the stored key whether or not it matches a known resolution; an unknown
        /// key is corrected only when setResolution runs.
        /// </summary>
        public static string Resolution
        {
            get
            {
                foreach (RESOLUTION res in _resolutionList)
                {
                    if (res.Key == _resolution)
                        return _resolution;
                }
                return _resolution;
            }
            set
            {
                _resolution = value;
            }
        }

        /// <summary>
        /// List order is priority order: entry i is written to codec slot i. Names missing from
        /// _codecList are written as an empty codec entry.
        /// </summary>
        public static List<string> VideoCodecPrios { get; set; }

        #region constant
        const string CAMERA_STATIC_PICTURE = "Static picture";
        #endregion constant

        private static List<BANDWITH> _bandWithList = null;
        private static List<RESOLUTION> _resolutionList = null;

        /// <summary>
        /// Resolution last sent to SipUA; it starts as cif, 352x288.
        /// </summary>
        private static RESOLUTION _cResolution;

        private static List<CODEC> _codecList = null;

        /// <summary>
        /// Mirrors am_codec_info field for field; ForSip copies every field across, and name
        /// marshals as a fixed 64-character buffer.
        /// </summary>
        private struct CODEC
        {
            public int enable;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string name;
            public int payload;
            public int freq;
            public int mode;
            public int vbr;
            public int cng;
            public int vad;
            public int dtx;

            public CODEC(string _name, int _payload, int _mode)
            {
                name = _name;
                payload = _payload;
                enable = 1;
                // 90000 is the standard RTP clock rate for video payloads.
                freq = 90000;
                vbr = 0;
                cng = 0;
                mode = _mode;
                vad = 0;
                dtx = 0;
            }

            public am_codec_info ForSip()
            {
                return new am_codec_info()
                {
                    cng = this.cng,
                    dtx = this.dtx,
                    enable = this.enable,
                    freq = this.freq,
                    mode = this.mode,
                    name = this.name,
                    payload = this.payload,
                    vad = this.vad,
                    vbr = this.vbr
                };
            }
        }

        /// <summary>
        /// setBandwidth tests membership with default struct equality, so an entry matches only
        /// when both Id and Label equal the candidate's number and its decimal text.
        /// </summary>
        private struct BANDWITH
        {
            public int Id;
            public string Label;

            public BANDWITH(int id, string label)
            {
                this.Id = id;
                this.Label = label;
            }
        }

        private class CAMERADEVICE
        {
            public CAMERADEVICE(int id, string name)
            {
                this.ID = id;
                this.Name = name;
            }

            public int ID { get; set; }
            public string Name { get; set; }

            public override string ToString()
            {
                if (this.Name != null)
                    return this.Name;
                else
                    return "(null)";
            }
        }

        /// <summary>
        /// Key is the stored setting value; X and Y are the capture width and height in pixels sent
        /// to SipUA.
        /// </summary>
        private struct RESOLUTION
        {
            public string Label;
            public string Key;
            public int X;
            public int Y;

            public RESOLUTION(string key, string label, int x, int y)
            {
                this.Key = key;
                this.Label = label;
                this.X = x;
                this.Y = y;
            }
        }
        #endregion Parameter


        #region constructor
        static AmsipVideo()
        {
            _resolutionList = new List<RESOLUTION>();
            _resolutionList.Add(new RESOLUTION("qcif", "video_quality_qcif", 176, 144));
            _resolutionList.Add(new RESOLUTION("cif", "video_quality_cif", 352, 288));
            _resolutionList.Add(new RESOLUTION("vga", "video_quality_vga", 640, 480));
            _resolutionList.Add(new RESOLUTION("hd", "video_quality_hd", 1280, 720));
            _cResolution = _resolutionList[1];

            const int payload_attr_cbrplus = 1;

            // SUPPORTED CODEC 
            _codecList = new List<CODEC>();
            _codecList.Add(new CODEC("H263-1998", 115, payload_attr_cbrplus));
            _codecList.Add(new CODEC("H264", 114, payload_attr_cbrplus));
            _codecList.Add(new CODEC("MP4V-ES", 116, payload_attr_cbrplus));
            _codecList.Add(new CODEC("VP8", 117, payload_attr_cbrplus));


            //SUPPORTED BAND_WITH
            _bandWithList = new List<BANDWITH>();
            _bandWithList.Add(new BANDWITH(64, "64"));
            _bandWithList.Add(new BANDWITH(128, "128"));
            _bandWithList.Add(new BANDWITH(256, "256"));
            _bandWithList.Add(new BANDWITH(512, "512"));
            _bandWithList.Add(new BANDWITH(768, "768"));
            _bandWithList.Add(new BANDWITH(1024, "1024"));

            // These assignments go through the property setters. The CamDevice assignment queues a
            // ReInit, which returns early because no callback is registered yet.
            Resolution = "cif";             // _resolutionList[1].Key
            VideoCodecPrios = new List<string>() { "H264", "H263-1998", "MP4V-ES" };
            UpBandwidth = 128;
            DownBandwidth = 128;
            CamDevice = CAMERA_STATIC_PICTURE;
        }
        #endregion constructor

        #region public function

        /// <summary>
        /// Acts only after a successful Init; clearing the flag lets a later Init register again.
        /// </summary>
        internal static void Dispose()
        {
            if (_isCallbackRegistered)
            {
                SipUA.OptionRemoveImageCallback();
                SipUA.OnVideoCallback -= SipUA_OnVideoCallback;
                _isCallbackRegistered = false;
            }
        }

        internal static void Init()
        {
            // Short-circuit order matters: the native callback is requested only while
            // unregistered, and a false result leaves Init doing nothing.
            if (!_isCallbackRegistered && SipUA.OptionSetImageCallback())
            {
                SipUA.OnVideoCallback += SipUA_OnVideoCallback;
                _isCallbackRegistered = true;

                string prevCamDeviceName = CamDevice;
                // If the stored camera is gone and more than one device exists, the first device
                // that is not the static picture is chosen; with one device or none, the static
                // picture is used. For example, [Static picture, Webcam A] selects Webcam A.
                if (!CameraDevices.Exists(d => d.Name == CamDevice))
                {
                    if (CameraDevices.Count > 1)
                    {
                        foreach (Device dev in CameraDevices)
                        {
                            if (dev.Name != CAMERA_STATIC_PICTURE)
                            {
                                CamDevice = dev.Name;
                                break;
                            }
                        }
                    }
                    else
                    {
                        CamDevice = CAMERA_STATIC_PICTURE;
                    }
                }

                // Subscribers hear about the camera only when the fallback actually changed the
                // selection.
                if (prevCamDeviceName != CamDevice)
                {
                    if (OnVideoDeviceChanged != null)
                    {
                        OnVideoDeviceChanged(CamDevice);
                    }
                }

                // In case when AMSIP already initialized
                ReInit();
                TraceLog.WriteLineInfo("Selected camera device: " + CamDevice);
            }
        }


        public static void ReInit()
        {
            global::Interfaces.ThreadUtils.StartBackgroundThread(runReInit, null, true);
        }

        private static void runReInit()
        {
            // Both guards are needed: settings reach SipUA only after Init has registered the
            // callback and the phone itself is initialized.
            if (!_isCallbackRegistered || !AmsipPhone.IsInitialized)
                return;

            // Preview is off while options change and is turned back on at the end only if
            // Show(true) is in effect.
            SipUA.OptionEnablePreview(0);

            setResolution(Resolution);
            // Five slots are cleared first so that entries left by a longer earlier list do not
            // linger. With the default list, H264, H263-1998 and MP4V-ES fill slots 0 to 2, and
            // slots 3 and 4 stay empty.
            for (int i = 0; i < 5; ++i)
            {
                disableVideoCodecPrio(i);
            }

            for (int i = 0; i < VideoCodecPrios.Count; ++i)
            {
                setVideoCodecPrio(i, VideoCodecPrios[i]);
            }
            setBandwidth(UpBandwidth, DownBandwidth);

            SipUA.OptionSetVideoOption(FramesPerSecond);

            // An unknown camera name falls back to the static-picture device.
            Device dvc = AmsipDevices.DeviceCamByName(CamDevice);
            if (dvc == null)
            {
                dvc = AmsipDevices.DeviceCamByName(CAMERA_STATIC_PICTURE);
            }

            SipUA.OptionSelectCamera(dvc.ID);
            // The still image is set only for the static-picture device; a real camera clears it
            // by passing null.
            if (dvc.Name == CAMERA_STATIC_PICTURE)
            {
                setStaticPicture(ImageFilePath);
            }
            else
            {
                setStaticPicture(null);
            }

            if (isEnabled)
                SipUA.OptionEnablePreview(1);
        }

        private static bool isEnabled { get; set; } = false;
        /// <summary>
        /// Repeating the current value does nothing. Otherwise OnVideoShow fires first, and the
        /// preview change follows on the background ReInit.
        /// </summary>
        public static void Show(bool enable)
        {
            if (isEnabled == enable)
                return;

            isEnabled = enable;

            if (OnVideoShow != null)
                OnVideoShow(isEnabled);
            ReInit();
        }
        #endregion public function

        #region private function
        /// <summary>
        /// An unknown name sends an empty codec entry, which disables that slot. It always returns
        /// true.
        /// </summary>
        private static bool setVideoCodecPrio(int prio, string codecName)
        {
            am_codec_info codec_info = new am_codec_info();
            int index = _codecList.FindIndex((CODEC codec) =>
            {
                return codec.name == codecName;
            });
            if (index >= 0)
            {
                codec_info = _codecList[index].ForSip();
            }
            SipUA.VideoCodecInfoModify(codec_info, prio);
            return true;
        }
        private static void disableVideoCodecPrio(int prio)
        {
            SipUA.VideoCodecInfoModify(new am_codec_info(), prio);
        }
        /// <summary>
        /// Values outside 64–1024 from the list become 256, not the 128 default. For example, 300
        /// up and 512 down give 256 and 512, and these are written back to the properties so the
        /// correction persists.
        /// </summary>
        private static bool setBandwidth(int upLoad, int downLoad)
        {
            if (!_bandWithList.Contains(new BANDWITH(upLoad, upLoad.ToString())))
            {
                upLoad = 256;
            }

            if (!_bandWithList.Contains(new BANDWITH(downLoad, downLoad.ToString())))
            {
                downLoad = 256;
            }

            UpBandwidth = upLoad;
            DownBandwidth = downLoad;

            am_video_codec_attr codec_attr = new am_video_codec_attr(UpBandwidth, DownBandwidth);
            SipUA.VideoCodecAttrModify(ref codec_attr);
            return true;
        }

        /// <summary>
        /// Queries AmsipDevices on every access, so each read reflects the current device set.
        /// </summary>
        public static List<Device> CameraDevices
        {
            get
            {
                return AmsipDevices.CameraDevices();
            }
        }

        /// <summary>
        /// With no match, Find returns a default struct with X and Y of 0, which falls back to qcif
        /// at index 0. For example, "4k" becomes qcif at 176x144, and Resolution is rewritten to
        /// "qcif".
        /// </summary>
        private static bool setResolution(string resolution)
        {
            RESOLUTION res = _resolutionList.Find((RESOLUTION r) => { return r.Key == resolution; });
            if (res.X <= 0 || res.Y <= 0)
                res = _resolutionList[0];
            _cResolution = res;
            Resolution = _cResolution.Key;
            SipUA.OptionSetInputVideoSize(_cResolution.X, _cResolution.Y);
            return true;
        }

        /// <summary>
        /// A null or missing path is sent as null; File.Exists returns false for null. A negative
        /// SipUA result counts as failure.
        /// </summary>
        private static bool setStaticPicture(string fileFullName)
        {
            if (!File.Exists(fileFullName))
                fileFullName = null;

            if (SipUA.OptionVideoSetNoWebcamFile(fileFullName) < 0)
                return false;

            return true;
        }

        /// <summary>
        /// Shared guard: Init sets it, Dispose clears it, and runReInit refuses to touch SipUA
        /// without it.
        /// </summary>
        private static bool _isCallbackRegistered = false;
        /// <summary>
        /// With no subscribers, frames are dropped.
        /// </summary>
        private static void SipUA_OnVideoCallback(int pin, int width, int height, int format, int size, byte[] data)
        {
            if (OnVideoCallback != null)
            {
                OnVideoCallback(pin, width, height, format, size, data);
            }
        }
        #endregion private function

        #region COM
        private static System.Type sipUaType = typeof(SipUA);
        #endregion COM
    }
}
