/*
 * Exposes the native amsip and amsiptools C functions as static methods that return the native
 * integer result, where a negative value is treated as failure when logging. Most string arguments
 * go through StringToPtr into pinned, zero-terminated UTF-8 buffers. Those buffers stay pinned
 * until FreePinned runs on the same thread after the native call returns. Most wrappers turn a
 * thrown exception into -1 and trace the result through TraceLog. Shared state ties the calls
 * together: Initialized follows Init and Quit, _videoParams gathers video settings that are resent
 * whole, _imageCallback keeps the frame callback alive, and _hidHooks is reused by each hid_hooks
 * call.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Text;

using Interfaces;

namespace PrireRex.Amsip
{

    /// <summary>
    /// Signature of the frame callback handed to native code, and the type that makes the delegate
    /// overload of am_option_conference_set_video_option bind. OptionSetImageCallback builds it
    /// from on_video_module_new_image_cb, which copies exactly size bytes out of buffer before
    /// returning, so buffer only has to stay valid for the length of the call.
    /// </summary>
    delegate void ImageCallbackHandler(
           int conf_id,
           int pin,
           int width,
           int height,
           int format,     /* 0=rgb32, 1=rgb24, 2=YV12 */
           int size,       /* size of input buffer */
           IntPtr buffer); /* image buffer */


    /// <summary>
    /// Most public methods share one shape: the result starts at -1, the private extern runs inside
    /// a try block, an exception is logged under the method's name, and the result is traced at
    /// Debug level when it is zero or more and at Error level when negative. Methods without a try
    /// block, such as MessageSend, RegisterRefresh or HidHooksStart, let an exception from the
    /// native call reach the caller and skip both FreePinned and the trace line.
    /// </summary>
    static public class SipUA
    {
        #region Import Local Functions

        /// <summary>
        /// This import comes from amsiptools.dll rather than amsip.dll, like the hid_hooks
        /// functions further down, and HddGuidGet is its only caller in the class.
        /// </summary>
        [DllImport("amsiptools.dll")]
        private static extern int hdd_guid_get(ref am_hdd_guid hddguid);

        /*------------------------------------------------*/
        /*---------- SIP: INITIALIZATION functions  ------*/
        /*------------------------------------------------*/

        /*--- many options  ---*/
        public const int AMSIP_OPTION_TLS_CHECK_CERTIFICATE = 0;
        public const int AMSIP_OPTION_ENABLE_P_SESSION_TYPE = 1;
        public const int AMSIP_OPTION_ENABLE_AUTOMATIC_RFC5168 = 2;
        public const int AMSIP_OPTION_ENABLE_SDPSETUPPARAMETER = 3;
        public const int AMSIP_OPTION_SET_SRTP_CRYPTO_SUITE = 4;
        public const int AMSIP_OPTION_TLS_SET_CERTIFICATES = 5;
        public const int AMSIP_OPTION_ENABLE_ZRTP = 6;

        /// <summary>
        /// Option identifiers fall into separate numeric ranges (below 1000, from 1001, from 1200
        /// and from 2000). No method in this class passes any of them itself; OptionSetOption
        /// accepts any of them through its opt argument, together with a matching arg.
        /// </summary>
        public const int AMSIP_OPTION_SET_INITIALAUDIOPORT = 1001;
        public const int AMSIP_OPTION_ENABLE_SYMMETRICRTP = 1002;
        public const int AMSIP_OPTION_ENABLE_RPORT = 1003;
        public const int AMSIP_OPTION_ENABLE_NAPTR = 1005;
        public const int AMSIP_OPTION_ENABLE_OPTIONNAL_ENCRYPTION = 1006;
        public const int AMSIP_OPTION_SET_KEEPALIVE_INTERVAL = 1007;
        public const int AMSIP_OPTION_SET_SIP_DSCP = 1008;
        public const int AMSIP_OPTION_SET_AUDIO_DSCP = 1009;
        public const int AMSIP_OPTION_SET_VIDEO_DSCP = 1010;
        public const int AMSIP_OPTION_SET_TEXT_DSCP = 1011;
        public const int AMSIP_OPTION_SET_UDPFTP_DSCP = 1012;
        public const int AMSIP_OPTION_SET_DNS_CACHE = 1013;
        public const int AMSIP_OPTION_SET_AUDIO_RTP_PROFILE = 1014;
        public const int AMSIP_OPTION_SET_VIDEO_RTP_PROFILE = 1015;
        public const int AMSIP_OPTION_SET_TEXT_RTP_PROFILE = 1016;
        public const int AMSIP_OPTION_SET_UDPFTP_RTP_PROFILE = 1017;
        public const int AMSIP_OPTION_SET_STUN_SERVER = 1018;
        public const int AMSIP_OPTION_SET_TURN_SERVER = 1019;
        public const int AMSIP_OPTION_SET_RELAY_SERVER = 1020;
        public const int AMSIP_OPTION_AUTO_MASQUERADE_CONTACT = 1025;
        /// <summary>
        /// These two values sit out of numeric order in the list; only the number reaches native
        /// code, so the order of declaration has no effect.
        /// </summary>
        public const int AMSIP_OPTION_SET_IPV4_FOR_GATEWAY = 1021;
        public const int AMSIP_OPTION_NAPTR_LOOKUP = 1033;

        public const int AMSIP_OPTION_SET_HEADER_USER_AGENT	=		1200;
        public const int AMSIP_OPTION_SET_SESSIONTIMERS	=			1201;
        public const int AMSIP_OPTION_SET_HEADER_DATE	=			1202;
        public const int AMSIP_OPTION_SET_HEADER_SUPPORTED	=		1203;
        public const int AMSIP_OPTION_SET_HEADER_ALLOWED	=		1204;
        public const int AMSIP_OPTION_SET_HEADER_ALLOWED_EVENTS	=		1205;
        public const int AMSIP_OPTION_SET_HEADER_ACCEPT	=				1206;

        public const int AMSIP_OPTION_SET_NORTPPROXY	=		2000;
        public const int AMSIP_OPTION_SET_HEADER_SHORT_USER_AGENT	=		2001;
        public const int AMSIP_OPTION_SET_TSC_SERVER	=		2002;
        public const int AMSIP_OPTION_ENABLE_REUSE_TCP_PORT =		2005;


        /* AUDIO OPTION */
        public const int AMSIP_OPTION_AUDIO_SET_RATE             =  5000;
        /// <summary>
        /// Audio option identifiers go to am_option_conference_set_audio_option with conference 0.
        /// The methods here pass AMSIP_OPTION_AUDIO_SET_RATE,
        /// AMSIP_OPTION_AUDIO_ENABLE_DENOISE_LEVEL, AMSIP_OPTION_AUDIO_ENABLE_AEC and
        /// AMSIP_OPTION_AUDIO_ENABLE_WEBRTC_APM; the rest are available to other code.
        /// </summary>
        public const int AMSIP_OPTION_AUDIO_SET_JITTER           =  5001;
        public const int AMSIP_OPTION_AUDIO_ENABLE_VAD           =  5002;
        public const int AMSIP_OPTION_AUDIO_ENABLE_AGC           =  5003;
        public const int AMSIP_OPTION_AUDIO_ENABLE_DENOISE_LEVEL =  5004;
        public const int AMSIP_OPTION_AUDIO_ENABLE_PLC           =  5005;
        public const int AMSIP_OPTION_AUDIO_ENABLE_CNG           =  5006;
        public const int AMSIP_OPTION_AUDIO_ENABLE_VARIABLESAMPLERATE    =  5007;
        public const int AMSIP_OPTION_AUDIO_ENABLE_AEC           =  5008;
        public const int AMSIP_OPTION_AUDIO_ENABLE_EL            =  5009;
        public const int AMSIP_OPTION_AUDIO_ENABLE_EQUALIZER     =  5010;
        public const int AMSIP_OPTION_AUDIO_SET_CALLBACK         =  5011;
        public const int AMSIP_OPTION_AUDIO_SET_VOLUME_PLAYBACK_GAIN = 5012;
        public const int AMSIP_OPTION_AUDIO_SET_VOLUME_CAPTURE_GAIN  = 5013;
        public const int AMSIP_OPTION_AUDIO_ENABLE_WEBRTC_APM    =  5014;

        /* VIDEO OPTION */
        public const int AMSIP_VIDEO_MODE_CALLBACK = 0;
        public const int AMSIP_VIDEO_MODE_NOCALLBACK = 10;
        /// <summary>
        /// AMSIP_OPTION_VIDEO_WEBCAM_FPS and AMSIP_OPTION_WEBCAM_FPS have the same value, as do the
        /// two FORCE_ENCODER_FPS names, so either spelling selects the same option.
        /// OptionSetVideoOption uses AMSIP_OPTION_VIDEO_WEBCAM_FPS.
        /// </summary>
        public const int AMSIP_OPTION_VIDEO_WEBCAM_FPS = 0;
        public const int AMSIP_OPTION_WEBCAM_FPS = 0;
        public const int AMSIP_OPTION_VIDEO_FORCE_ENCODER_FPS = 1;
        public const int AMSIP_OPTION_FORCE_ENCODER_FPS = 1;
        public const int AMSIP_OPTION_VIDEO_ENCODER_REUSE_BITRATE = 2;
        /// <summary>
        /// Values from 6000 are passed to am_option_conference_set_video_option with conference 0.
        /// The class itself uses AMSIP_OPTION_VIDEO_ENABLE_VIDEO,
        /// AMSIP_OPTION_VIDEO_SET_IMAGE_CALLBACK and AMSIP_OPTION_VIDEO_SET_NOWEBCAM_FILE.
        /// </summary>
        public const int AMSIP_OPTION_VIDEO_ENABLE_VIDEO = 6000;
        public const int AMSIP_OPTION_VIDEO_SET_IMAGE_CALLBACK = 6001;
        public const int AMSIP_OPTION_VIDEO_SET_BACKGROUND_COLOR = 6002;
        public const int AMSIP_OPTION_VIDEO_SET_SELFVIEW_SCALEFACTOR = 6003;
        public const int AMSIP_OPTION_VIDEO_SET_SELFVIEW_MODE = 6004;
        public const int AMSIP_OPTION_VIDEO_SET_SELFVIEW_POSITION = 6005;
        public const int AMSIP_OPTION_VIDEO_GET_SELFVIEW_POSITION = 6006;
        public const int AMSIP_OPTION_VIDEO_SET_NOWEBCAM_FILE = 6007;

        /* amsip - callbacks - return codes */
        public const int SIP_CODE_GENERAL_FAILURE = 0;
        /// <summary>
        /// Apart from SIP_CODE_GENERAL_FAILURE, these are standard SIP response status codes. They
        /// suit the int code arguments of MessageAnswer, SessionAnswer, SessionStop,
        /// SessionRedirect and InSubscriptionAnswer, which pass the value through unchanged.
        /// </summary>
        public const int SIP_CODE_TRYING = 100;
        public const int SIP_CODE_RINGING = 180;
        public const int SIP_CODE_SESSION_PROGRESS = 183;
        public const int SIP_CODE_OK = 200;
        public const int SIP_CODE_ACCEPTED = 202;
        public const int SIP_MOVED_TEMPORARILY = 302;

        public const int SIP_CODE_BAD_REQUEST = 400;
        public const int SIP_CODE_UNAUTHORIZED = 401;
        public const int SIP_CODE_FORBIDDEN = 403;
        public const int SIP_CODE_NOT_ALLOWED = 405;
        public const int SIP_CODE_PROXY_AUTHENTICATION_REQUIRED = 407;
        public const int SIP_CODE_UNSUPPORTED_MEDIA = 415;
        public const int SIP_CODE_BUSY_HERE = 486;
        public const int SIP_CODE_REQUEST_TERMINATED = 487;
        public const int SIP_CODE_NOT_IMPLEMENTED = 501;
        public const int SIP_CODE_DECLINE = 603;

        /// <summary>
        /// Keeps the delegate given to native code reachable for as long as it is registered. A
        /// delegate marshaled as a function pointer that nothing in managed code references can be
        /// collected while native code still calls it. The field also records whether a callback is
        /// installed: OptionSetImageCallback refuses while it is set, and OptionRemoveImageCallback
        /// refuses while it is null.
        /// </summary>
        private static ImageCallbackHandler _imageCallback = null;


        /*-------------- * INIT * ---------------*/

        /* initilisation */
        public static bool Initialized { get; private set; }

        [DllImport("amsip.dll")]
        private static extern int am_init(IntPtr userAgent, int debugLevel);

        /// <summary>
        /// Starts the native stack with the user-agent text and debug level. Initialized becomes
        /// true only on a result of zero or more. A failure or an exception leaves the flag as it
        /// was, which is false unless an earlier Init succeeded without a Quit since.
        /// </summary>
        public static int Init(string userAgent, int debugLevel)
        {
            int i = -1;
            try
            {

                // The pinned user-agent buffer is released as soon as am_init returns. If am_init
                // throws, FreePinned is skipped and the handle stays in this thread's list until a
                // later FreePinned on the same thread frees it together with the newer ones.
                i = am_init(StringToPtr(userAgent), debugLevel);
                FreePinned();

            }
            catch (Exception ex)
            {
                ex.Log("Init");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_init ({0}, {1}) Result: {2}", userAgent, debugLevel, i));


            if (i >= 0)
            {
                Initialized = true;
            }

            return i;
        }


        /* update SIP/RTP transport parameters */
        [DllImport("amsip.dll")]
        private static extern int am_reset(IntPtr userAgent, int debugLevel);

        /// <summary>
        /// Takes the same kind of arguments as Init but never touches Initialized, so after a Reset
        /// the flag still reflects the last Init or Quit.
        /// </summary>
        public static int Reset(string userAgent, int debugLevel)
        {
            int i = -1;
            try
            {
                i = am_reset(StringToPtr(userAgent), debugLevel);
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("Reset");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_reset ({0}, {1}) Result: {2}", userAgent, debugLevel, i));

            return i;
        }

        /* tear down sip and rtp stack/sockets/licences/... */
        [DllImport("amsip.dll")]
        private static extern int am_quit();

        /// <summary>
        /// Initialized is cleared even when am_quit returns a negative value or throws, so after
        /// any Quit the flag reads false whatever the native side did.
        /// </summary>
        public static int Quit()
        {
            int i = -1;
            try
            {
                i = am_quit();
            }
            catch (Exception ex)
            {
                ex.Log("Quit");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_quit () Result: {0}", i));


            Initialized = false;
            return i;
        }

        /// <summary>
        /// The float is boxed into object. The call therefore binds to the AsAny overload rather
        /// than the delegate one, with conference 0 and the webcam frame-rate option.
        /// </summary>
        public static int OptionSetVideoOption(float fps)
        {
            int i = -1;
            try
            {
                i = am_option_conference_set_video_option(0, AMSIP_OPTION_VIDEO_WEBCAM_FPS, fps);
            }
            catch (Exception ex)
            {
                ex.Log("OptionSetVideoOption");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_option_conference_set_video_option ({0}) Result: {1}", fps, i));

            return i;
        }



        /*--- option: password for user authentication ---*/
        [DllImport("amsip.dll")]
        private static extern int am_option_set_password_for_username(IntPtr from_username, IntPtr realm, IntPtr login, IntPtr pwd);

        /// <summary>
        /// When user or pwd is null, empty or whitespace, the method returns 0, a non-negative
        /// result, without calling native code or writing a trace line. identity and realm are not
        /// checked here; if they are null or empty, StringToPtr turns them into null pointers.
        /// </summary>
        public static int OptionSetPasswordForUsername(string identity, string realm, string user, string pwd)
        {
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pwd))
                return 0;

            int i = -1;
            try
            {
                i = am_option_set_password_for_username(StringToPtr(identity), StringToPtr(realm), StringToPtr(user), StringToPtr(pwd));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("OptionSetPasswordForUsername");
            }

            // The password is written as asterisks in the trace line, while identity, realm and
            // user appear as given.
            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_option_set_password_for_username ({0}, {1}, {2}, *********) Result: {3}", identity, realm, user, i));

            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int am_option_load_plugins(IntPtr directory);

        /// <summary>
        /// An empty or null directory reaches native code as a null pointer, because StringToPtr
        /// maps both cases to IntPtr.Zero.
        /// </summary>
        public static int OptionLoadPlugins(string directory)
        {
            int i = -1;
            try
            {
                i = am_option_load_plugins(StringToPtr(directory));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("OptionLoadPlugins");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_option_load_plugins ({0}) Result: {1}", directory, i));
            return i;
        }

        /// <summary>
        /// With MarshalAs AsAny, the runtime chooses the native form from the argument's type at
        /// call time. A string becomes a pointer to characters, an array becomes a pointer to its
        /// elements, and a formatted class or struct becomes a pointer to a copy laid out as in
        /// native memory.
        /// </summary>
        [DllImport("amsip.dll")]
        private static extern int am_option_set_option(int opt, [MarshalAs(UnmanagedType.AsAny)] object arg);

        /*--- many options  ---*/
        public static int OptionSetOption(int opt, object arg)
        {
            // arg crosses to native code as it is, with no conversion here. The trace line prints
            // arg through its ToString, so a struct argument shows as its type name unless that
            // type overrides ToString.
            int i = -1;
            try
            {
                i = am_option_set_option(opt, arg);
            }
            catch (Exception ex)
            {
                ex.Log("OptionSetOption");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_option_set_option ({0}, {1}) Result: {2}", opt, arg, i));

            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int am_session_get_video_bandwidth(int did, ref am_bandwidth_stats band_stats);

        /// <summary>
        /// band_stats is passed by reference so the native call can fill the caller's variable. On
        /// an exception the variable keeps whatever the caller put in, and the result is -1.
        /// </summary>
        public static int SessionGetVideoBandwidth(int did, ref am_bandwidth_stats band_stats)
        {
            int i = -1;
            try
            {
                i = am_session_get_video_bandwidth(did, ref band_stats);
            }
            catch (Exception ex)
            {
                ex.Log("SessionGetVideoBandwidth");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_get_video_bandwidth ({0}, am_bandwidth_stats) Result: {1}", did, i));

            return i;
        }

        /// <summary>
        /// Passing a null ImageCallbackHandler through this overload gives native code a null
        /// function pointer, and OptionRemoveImageCallback relies on that when it unregisters.
        /// </summary>
        [DllImport("amsip.dll")]
        private static extern int am_option_conference_set_video_option(int conf_id, int opt, ImageCallbackHandler func);

        /// <summary>
        /// This overload takes any argument. The overload above is chosen only when a
        /// ImageCallbackHandler is passed, so that the delegate is marshaled as a function
        /// pointer.
        /// </summary>
        [DllImport("amsip.dll")]
        private static extern int am_option_conference_set_video_option(int conf_id, int opt, [MarshalAs(UnmanagedType.AsAny)] object arg);

        /// <summary>
        /// camera is passed by reference so native code can write the camera details into the
        /// caller's variable.
        /// </summary>
        [DllImport("amsip.dll")]
        private static extern int am_option_find_camera(ref am_camera camera);

        [DllImport("amsip.dll")]
        private static extern int am_codec_info_modify(ref am_codec_info codec, int index);

        [DllImport("amsip.dll")]
        private static extern int am_video_codec_info_modify(ref am_codec_info codec, int index);

        [DllImport("amsip.dll")]
        private static extern int am_video_codec_attr_modify(ref am_video_codec_attr attr);

        /* callback when video is received */
        public static event VideoCallbackHandler OnVideoCallback;
        /// <summary>
        /// Holds one reusable managed buffer per pin value. A buffer only grows: it is replaced
        /// when a frame is larger than it, and a smaller frame is copied into the front of the
        /// existing array, so the array's Length can exceed the current frame's size.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, byte[]> _frameBuffers = new System.Collections.Generic.Dictionary<int, byte[]>();
        /// <summary>
        /// Native code calls this for each new image. The method copies the image into the pin's
        /// buffer and raises OnVideoCallback with that same array, so a handler that keeps the
        /// array sees its contents overwritten by the next frame on that pin. The size argument,
        /// not the array's Length, tells how many bytes belong to the frame.
        /// </summary>
        private static void on_video_module_new_image_cb(int conf_id, int pin, int width, int height, int format, int size, IntPtr buffer)
        {
            try
            {
                // For example, a first frame of 1000 bytes on pin 1 allocates 1000 bytes. A later
                // 1200-byte frame replaces that array with a 1200-byte one, and a 900-byte frame
                // after that reuses the 1200-byte array, leaving its last 300 bytes from the
                // earlier frame.
                if (!_frameBuffers.ContainsKey(pin) || _frameBuffers[pin].Length < size)
                    _frameBuffers[pin] = new byte[size];

                Marshal.Copy(buffer, _frameBuffers[pin], 0, size);

                // When no handler is attached, the copy still happens and is simply not handed on.
                if (OnVideoCallback != null)
                    OnVideoCallback(pin, width, height, format, size, _frameBuffers[pin]);
            }
            catch (Exception e)
            {
                // Exceptions from the copy or from any handler are caught and logged here, so none
                // of them propagates back into the native caller.
                e.Log("on_video_module_new_image_cb");
            }

            // A Debug trace line is written for every frame, after the handlers run, whether or
            // not they failed.
            TraceLog.WriteLine(LogMessageType.Debug
                , "->", ""
                , "on_video_module_new_image_cb");
        }


        public static bool OptionSetImageCallback()
        {
            // A second call while a callback is installed returns false at once, without touching
            // _videoParams or native code.
            if (_imageCallback != null)
            {
                return false;
            }

            int i = -1;
            try
            {
                // These settings are stored only in _videoParams and are not sent by this method.
                // They reach native code the next time OptionSetVideoSetup sends _videoParams, for
                // example through OptionEnablePreview, OptionSetInputVideoSize or
                // OptionSelectCamera. Because enabled is set to 0 here, a later
                // OptionEnablePreview(0) sees no change and returns -1 without sending.
                _videoParams.background_colorR = 0;
                _videoParams.background_colorG = 0;
                _videoParams.background_colorB = 0;
                _videoParams.enabled = 0;
                _videoParams.video_display_mode = 0; //AMSIP_VIDEO_MODE_RESIZE
                _videoParams.mode_callback_format = 2; //YV12
                // The field is assigned before the native call and kept even if that call fails or
                // throws. A second OptionSetImageCallback then returns false until
                // OptionRemoveImageCallback clears the field.
                _imageCallback = new ImageCallbackHandler(on_video_module_new_image_cb);
                i = am_option_conference_set_video_option(0, AMSIP_OPTION_VIDEO_SET_IMAGE_CALLBACK, _imageCallback);

                TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                    , "->", ""
                    , string.Format("am_option_set_image_callback () result: {0}", i));
            }
            catch (Exception ex)
            {
                ex.Log("OptionSetImageCallback");
            }

            // Both a native failure and an exception report false, since i keeps its -1 when the
            // native call throws.
            if (i < 0)
                return false;

            return true;

        }

        /// <summary>
        /// Returns -1 without any native call when no callback is installed, so removing twice is
        /// harmless on the managed side.
        /// </summary>
        public static int OptionRemoveImageCallback()
        {
            if (_imageCallback == null)
            {
                return -1;
            }

            // The field is cleared first, so the following call passes a null delegate through the
            // ImageCallbackHandler overload. Once this method returns, the class no longer holds
            // the old delegate.
            _imageCallback = null;
            int i = -1;
            try
            {
                i = am_option_conference_set_video_option(0, AMSIP_OPTION_VIDEO_SET_IMAGE_CALLBACK, _imageCallback);
            }
            catch (Exception ex)
            {
                ex.Log("OptionRemoveImageCallback");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_option_set_image_callback () result: {0}", i));


            return i;
        }

        /// <summary>
        /// Sends a whole am_option_video_setup value as the ENABLE_VIDEO option through the AsAny
        /// overload. OptionEnablePreview, OptionSetInputVideoSize and OptionSelectCamera each
        /// change one setting in _videoParams and call this, so each send carries every setting
        /// made so far.
        /// </summary>
        public static int OptionSetVideoSetup(am_option_video_setup videoSetup)
        {
            int i = -1;
            try
            {
                i = am_option_conference_set_video_option(0, AMSIP_OPTION_VIDEO_ENABLE_VIDEO, videoSetup);
            }
            catch (Exception ex)
            {
                ex.Log("OptionSetVideoSetup");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("OptionSetVideoSetup () result: {0}", i));

            return i;
        }

        /// <summary>
        /// Returns -1 without any native call when enabled already equals enable, the same value a
        /// failed native call gives. Otherwise it stores the new value and resends all of
        /// _videoParams.
        /// </summary>
        public static int OptionEnablePreview(int enable)
        {
            if (_videoParams.enabled == enable)
                return -1;

            // The stored value changes before the send and stays even if the send fails, so a
            // retry with the same value returns -1 without sending again.
            _videoParams.enabled = enable;
            return OptionSetVideoSetup(_videoParams);
        }

        /// <summary>
        /// The path string goes straight into the AsAny parameter instead of through StringToPtr.
        /// The runtime makes its own native copy for the call, so nothing is pinned here and no
        /// FreePinned is needed.
        /// </summary>
        public static int OptionVideoSetNoWebcamFile(string picturePath)
        {
            int i = -1;
            try
            {
                i = am_option_conference_set_video_option(0, AMSIP_OPTION_VIDEO_SET_NOWEBCAM_FILE, picturePath);
            }
            catch (Exception ex)
            {
                ex.Log("OptionVideoSetNoWebcamFile");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("OptionVideoSetNoWebcamFile ({0}) result: {1}", picturePath, i));

            return i;
        }

        /// <summary>
        /// Compares only the preferred input size, then sets the screen size to the same values.
        /// For example, when the current size is 640 by 480, OptionSetInputVideoSize(640, 480)
        /// returns -1 without sending, while (1280, 720) sets all four fields to 1280 and 720 and
        /// resends _videoParams.
        /// </summary>
        public static int OptionSetInputVideoSize(int x, int y)
        {
            // The screen fields are not part of this comparison, so a change to them made
            // elsewhere does not cause a resend here.
            if (_videoParams.prefered_input_width == x && _videoParams.prefered_input_height == y)
                return -1;

            _videoParams.prefered_input_width = x;
            _videoParams.prefered_input_height = y;
            _videoParams.screen_width = x;
            _videoParams.screen_height = y;
            return OptionSetVideoSetup(_videoParams);
        }

        /// <summary>
        /// Holds the video settings kept across calls, starting as a new am_option_video_setup.
        /// OptionSetImageCallback, OptionEnablePreview, OptionSetInputVideoSize and
        /// OptionSelectCamera write into it, and all but the first send it straight away through
        /// OptionSetVideoSetup.
        /// </summary>
        private static am_option_video_setup _videoParams = new am_option_video_setup();

        /// <summary>
        /// Writes no trace line, so callers see only the result and whatever native code placed in
        /// camera.
        /// </summary>
        public static int OptionFindCamera(ref am_camera camera)
        {
            int i = -1;
            try
            {
                i = am_option_find_camera(ref camera);
            }
            catch (Exception ex)
            {
                ex.Log("OptionFindCamera");
            }

            return i;
        }

        /// <summary>
        /// Works like OptionEnablePreview: it returns -1 without sending when card is already
        /// selected, and it stores card before the send, so the stored value stays even if the send
        /// fails.
        /// </summary>
        public static int OptionSelectCamera(int card)
        {
            if (_videoParams.camera == card)
                return -1;

            _videoParams.camera = card;
            return OptionSetVideoSetup(_videoParams);
        }

        /// <summary>
        /// The native call receives a fresh copy rather than codec itself. Whatever the call writes
        /// goes into that copy and is not visible through codec. There is no try block, so an
        /// exception from am_codec_info_modify reaches the caller and no trace line is written.
        /// </summary>
        public static int CodecInfoModify(am_codec_info codec, int index)
        {
            // The copy carries only the nine fields assigned below; any other field keeps the
            // value new am_codec_info gives it.
            am_codec_info c = new am_codec_info();

            c.cng = codec.cng;
            c.dtx = codec.dtx;
            c.enable = codec.enable;
            c.freq = codec.freq;
            c.mode = codec.mode;
            c.name = codec.name;
            c.payload = codec.payload;
            c.vad = codec.vad;
            c.vbr = codec.vbr;

            int i = am_codec_info_modify(ref c, index);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_codec_info_modify (am_codec_info, {0}) Result: {1}", index, i));


            return i;
        }

        /// <summary>
        /// Unlike CodecInfoModify, this passes the codec parameter itself by reference with no
        /// field copy, and it catches and logs exceptions.
        /// </summary>
        public static int VideoCodecInfoModify(am_codec_info codec, int index)
        {
            int i = -1;
            try
            {
                i = am_video_codec_info_modify(ref codec, index);
            }
            catch (Exception ex)
            {
                ex.Log("VideoCodecInfoModify");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_video_codec_info_modify (am_video_codec_info, {0}) Result: {1}", index, i));

            return i;
        }

        /// <summary>
        /// attr is passed through by reference, so the caller's variable sees what native code
        /// writes. Success and failure are not traced.
        /// </summary>
        public static int VideoCodecAttrModify(ref am_video_codec_attr attr)
        {
            int i = -1;
            try
            {
                i = am_video_codec_attr_modify(ref attr);
            }
            catch (Exception ex)
            {
                ex.Log("VideoCodecAttrModify");
            }
            return i;
        }

        /*------------------------------------------------*/
        /*---------- SIP: MESSAGE functions  -------------*/
        /*------------------------------------------------*/

        /* to send a message (out of caller/callee dialognot) */
        [DllImport("amsip.dll")]
        //     int am_message_send 			(char* identity, char* url, char* proxy, char* outbound_proxy, char* buf);
        private static extern int am_message_send(IntPtr identity, IntPtr url, IntPtr proxy, IntPtr outbound_proxy, IntPtr buf);

        /// <summary>
        /// Sends a standalone message in one step from five strings converted by StringToPtr; an
        /// empty proxy or outbound_proxy reaches native code as a null pointer. There is no try
        /// block, so when the native call throws, FreePinned and the trace line are both skipped.
        /// The full body text appears in the trace line.
        /// </summary>
        public static int MessageSend(string identity, string url, string proxy, string outbound_proxy, string buf)
        {
            int i = am_message_send(StringToPtr(identity), StringToPtr(url), StringToPtr(proxy), StringToPtr(outbound_proxy), StringToPtr(buf));
            FreePinned();

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_message_send ({0}, {1}, {2}, {3}, {4}) Result: {5}", identity, url, proxy, outbound_proxy, buf, i));

            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int ams_message_send(IntPtr message);

        /// <summary>
        /// Sends a message handle that already exists, such as one from MessageBuild. Nothing is
        /// converted, so there is nothing to release afterwards.
        /// </summary>
        public static int MessageSend(IntPtr message)
        {
            int i = ams_message_send(message);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("ams_message_send (IntPtr) Result: {0}", i));

            return i;
        }

        /* to answer a message */
        [DllImport("amsip.dll")]
        private static extern int am_message_answer(int tid, int code);

        /// <summary>
        /// tid and code are passed through unchanged, and code can be one of the SIP status
        /// constants above.
        /// </summary>
        public static int MessageAnswer(int tid, int code)
        {
            int i = -1;
            try
            {
                i = am_message_answer(tid, code);
            }
            catch (Exception ex)
            {
                ex.Log("MessageAnswer");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_message_answer ({0}, {1}) Result: {2}", tid.ToString(), code.ToString(), i));

            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int ams_message_build(ref IntPtr message, IntPtr identity, IntPtr url, IntPtr proxy, IntPtr outbound_proxy, IntPtr buf);

        /// <summary>
        /// Native code writes the new message's handle into message, which is why the parameter is
        /// passed by reference. That handle can then go to MessageSetHeader or MessageSetBody and
        /// finally to MessageSend(IntPtr). The pinned string buffers are released as soon as the
        /// build call returns.
        /// </summary>
        public static int MessageBuild(ref IntPtr message, string identity, string url, string proxy, string outbound_proxy, string buf)
        {
            int i = ams_message_build(ref message, StringToPtr(identity), StringToPtr(url), StringToPtr(proxy), StringToPtr(outbound_proxy), StringToPtr(buf));
            FreePinned();

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("ams_message_build (IntPtr, {0}, {1}, {2}, {3}, {4}) Result: {5}", identity, url, proxy, outbound_proxy, buf, i));

            return i;
        }

        [DllImport("amsip.dll")]
        //	int am_message_get_messageinfo (IntPtr msg, am_messageinfo * val); 
        private static extern int am_message_get_messageinfo(IntPtr msg, ref am_messageinfo val);

        /// <summary>
        /// Fills val from the message behind msg. Neither the result nor an exception is traced; an
        /// exception is only logged.
        /// </summary>
        public static int MessageGetMessageinfo(IntPtr msg, ref am_messageinfo val)
        {
            int i = -1;
            try
            {
                i = am_message_get_messageinfo(msg, ref val);
            }
            catch (Exception ex)
            {
                ex.Log("MessageGetMessageinfo");
            }

            return i;
        }



        [DllImport("amsip.dll")]
        //	int am_message_get_header (IntPtr msg, const char *header, am_header * val); 
        private static extern int am_message_get_header(IntPtr msg, [MarshalAs(UnmanagedType.LPStr)] string header, ref am_header val);

        /// <summary>
        /// The header name is marshaled by the runtime as an ANSI string because of LPStr, not as
        /// UTF-8 through StringToPtr. A null name becomes a null pointer, while an empty one stays
        /// an empty string.
        /// </summary>
        public static int MessageGetHeader(IntPtr msg, string header, ref am_header val)
        {
            int i = -1;
            try
            {
                i = am_message_get_header(msg, header, ref val);
            }
            catch (Exception ex)
            {
                ex.Log("MessageGetHeader");
            }
            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int am_message_set_header(IntPtr request, IntPtr hname, IntPtr hvalue);

        /// <summary>
        /// request is a message handle such as one from MessageBuild or InSubscriptionBuildNotify.
        /// The trace line prints the handle's numeric value together with the header name and
        /// value.
        /// </summary>
        public static int MessageSetHeader(IntPtr request, string hname, string hvalue)
        {
            int i = -1;
            try
            {
                i = am_message_set_header(request, StringToPtr(hname), StringToPtr(hvalue));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("MessageSetHeader");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_message_set_header ({0}, {1}, {2}) result: {3}", request, hname, hvalue, i));

            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int am_message_get_bodyinfo(IntPtr msg, int attachemnt_index, ref am_bodyinfo bodyinfo);

        /// <summary>
        /// Copies information about the body part chosen by attachemnt_index into bodyinfo.
        /// MessageReleaseBodyinfo takes an am_bodyinfo by reference in the same way, and neither
        /// call writes a trace line.
        /// </summary>
        public static int MessageGetBodyinfo(IntPtr msg, int attachemnt_index, ref am_bodyinfo bodyinfo)
        {
            int i = -1;
            try
            {
                i = am_message_get_bodyinfo(msg, attachemnt_index, ref bodyinfo);
            }
            catch (Exception ex)
            {
                ex.Log("MessageGetBodyinfo");
            }
            return i;
        }

        [DllImport("amsip.dll")]
        //	int am_message_release_bodyinfo (am_bodyinfo * bodyinfo); 
        private static extern int am_message_release_bodyinfo(ref am_bodyinfo bodyinfo);

        /// <summary>
        /// bodyinfo is passed by reference so native code can update the caller's variable as it
        /// releases.
        /// </summary>
        public static int MessageReleaseBodyinfo(ref am_bodyinfo bodyinfo)
        {
            int i = -1;
            try
            {
                i = am_message_release_bodyinfo(ref bodyinfo);
            }
            catch (Exception ex)
            {
                ex.Log("MessageReleaseBodyinfo");
            }

            return i;
        }

        [DllImport("amsip.dll")]
        //	int am_message_add_header_to_uri (const char *uri, const char *header_name, const char *header_value, char *dest_uri, size_t dest_size); 
        private static extern int am_message_add_header_to_uri(IntPtr uri, IntPtr header_name, IntPtr header_value, StringBuilder dest_uri, uint dest_size);

        /// <summary>
        /// dest_uri receives the resulting text, and dest_size is passed to native code unchanged,
        /// so the caller must give the builder at least that much capacity. The runtime marshals
        /// the StringBuilder as a writable character buffer and copies its contents back after the
        /// call.
        /// </summary>
        public static int MessageAddHeaderToUri(string uri, string header_name, string header_value, StringBuilder dest_uri, uint dest_size)
        {
            int i = -1;
            try
            {
                i = am_message_add_header_to_uri(StringToPtr(uri), StringToPtr(header_name), StringToPtr(header_value), dest_uri, dest_size);
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("MessageAddHeaderToUri");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_message_add_header_to_uri ({0}, {1}, {2}, StringBuilder, {3}) Result: {4}", uri, header_name, header_value, dest_size, i));


            return i;
        }

        /*------------------------------------------------*/
        /*---------- SIP: EVENT functions  ---------------*/
        /*------------------------------------------------*/
        [DllImport("amsip.dll")]
        private static extern int am_event_get(ref eXosip_event evt);

        /// <summary>
        /// Reads the next event into evt, which is later handed to EventRelease. Results of zero or
        /// more and the result -50 are not traced; any other result is.
        /// </summary>
        public static int EventGet(ref eXosip_event evt)
        {
            int i = -1;
            try
            {
                i = am_event_get(ref evt);
            }
            catch (Exception ex)
            {
                ex.Log("EventGet");
            }

            if ((i < 0) && (i != -50))
            {
                // Only negative results get this far, so the line is always written at Error
                // level.
                TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                    , "->", ""
                    , string.Format("am_event_get (eXosip_event) Result: {0}", i));
            }

            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int am_event_release(ref eXosip_event evt);

        /// <summary>
        /// Releases what EventGet placed in evt. Only a negative result is traced, and it is always
        /// written at Error level.
        /// </summary>
        public static int EventRelease(ref eXosip_event evt)
        {
            int i = -1;
            try
            {
                i = am_event_release(ref evt);
            }
            catch (Exception ex)
            {
                ex.Log("EventRelease");
            }

            if (i < 0)
            {
                TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                    , "->", ""
                    , string.Format("am_event_release (eXosip_event) Result: {0}", i));

            }

            return i;
        }

        /*------------------------------------------------*/
        /*---------- SIP: NETWORK functions  -------------*/
        /*------------------------------------------------*/

        [DllImport("amsip.dll")]
        private static extern int am_network_guess_ip(int family, IntPtr /*char*/ address, int size);
        /// <summary>
        /// The method returns only the native result; the address text read back from the buffer
        /// stays inside the method.
        /// </summary>
        public static int NetworkGuessIp()
        {
            // A 128-character string of NULs is turned into 128 UTF-8 bytes plus the terminating
            // zero, and 128 is passed to the native call as the buffer length.
            IntPtr unm_address = StringToPtr(new string('\0', 128));
            // The 128 passed as the length is one less than the 129 bytes pinned. A result that
            // fills all 128 bytes is therefore still followed by the zero that StringToPtr
            // appended, and PtrToString stops there.
            int i = am_network_guess_ip(2 /* AF_INET */, unm_address, 128);
            // The buffer is read before FreePinned unpins it. After unpinning, the garbage
            // collector may move the array, and the address would no longer point at it.
            string address = PtrToString(unm_address);
            FreePinned();
            return i;
        }

        /* set information about active network transport */
        [DllImport("amsip.dll")]
        private static extern int am_network_start(string transport, int port);

        /// <summary>
        /// transport is a plain string parameter, which the runtime marshals as ANSI for this one
        /// call. port is passed as it is, and no StringToPtr buffer is involved.
        /// </summary>
        public static int NetworkStart(string transport, int port)
        {
            int i = -1;
            try
            {
                i = am_network_start(transport, port);
            }
            catch (Exception ex)
            {
                ex.Log("NetworkStart");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_network_start ({0}, {1}) Result: {2}", transport, port, i));

            return i;
        }

        [DllImport("amsip.dll")]
        //int am_network_start_http_tunnel (int http_port);
        private static extern int am_network_start_http_tunnel(int port);

        /// <summary>
        /// There is no try block, so an exception from the native call reaches the caller and
        /// nothing is traced.
        /// </summary>
        public static int NetworkStartHttpTunnel(int port)
        {
            int i = am_network_start_http_tunnel(port);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_network_start_http_tunnel ({0}) Result: {1}", port, i));

            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int am_network_start_automatic(IntPtr identity, IntPtr proxy, int port);

        /// <summary>
        /// identity and proxy follow StringToPtr rules, so null or empty text becomes a null
        /// pointer. Without a try block, a throwing native call skips FreePinned and the trace
        /// line.
        /// </summary>
        public static int NetworkStartAutomatic(string identity, string proxy, int port)
        {
            int i = am_network_start_automatic(StringToPtr(identity), StringToPtr(proxy), port);
            FreePinned();

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_network_start_automatic ({0}, {1}, {2}) Result: {3}", identity, proxy, port, i));

            return i;
        }

        [DllImport("amsip.dll")]
        //	int am_network_test_registration (char *sip_identity, char *sip_proxy, int sip_port, struct auto_setup *autosetup);
        private static extern int am_network_test_registration(IntPtr sip_identity, IntPtr sip_proxy, int sip_port, ref auto_setup autosetup);

        /// <summary>
        /// autosetup is passed by reference so native code can fill the caller's variable. The
        /// trace line prints a fixed label in place of the struct.
        /// </summary>
        public static int NetworkTestRegistration(string sip_identity, string sip_proxy, int sip_port, ref auto_setup autosetup)
        {
            int i = am_network_test_registration(StringToPtr(sip_identity), StringToPtr(sip_proxy), sip_port, ref autosetup);
            FreePinned();

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_network_test_registration ({0}, {1}, {2}, {3}) Result: {4}", sip_identity, sip_proxy, sip_port, "[struct autosetup]", i));

            return i;
        }

        [DllImport("amsip.dll")]
        //	int am_network_test_nat (char *stun_server, int port, char *proxy);
        private static extern int am_network_test_nat(IntPtr stun_server, int port, IntPtr proxy);

        /// <summary>
        /// stun_server and proxy become null pointers when null or empty, and port is passed
        /// unchanged.
        /// </summary>
        public static int NetworkTestNat(string stun_server, int port, string proxy)
        {
            int i = am_network_test_nat(StringToPtr(stun_server), port, StringToPtr(proxy));
            FreePinned();

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_network_test_nat ({0}, {1}, {2}) Result: {3}", stun_server, port, proxy, i));

            return i;
        }

        [DllImport("amsip.dll")]
        //	int am_network_get_nat_info (char *stun_server, int srcport);
        private static extern int am_network_get_nat_info(IntPtr stun_server, int srcport);

        /// <summary>
        /// The STUN server text goes through StringToPtr, and srcport is passed unchanged.
        /// </summary>
        public static int NetworkGetNatInfo(string stun_server, int srcport)
        {
            int i = am_network_get_nat_info(StringToPtr(stun_server), srcport);
            FreePinned();

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_network_get_nat_info ({0}, {1}) Result: {2}", stun_server, srcport, i));

            return i;
        }

        [DllImport("amsip.dll")]
        //	int am_network_get_nat (char *stun_server, int srcport);
        private static extern int am_network_get_nat(IntPtr stun_server, int srcport);

        /// <summary>
        /// Same conversion and release pattern as NetworkGetNatInfo, calling am_network_get_nat
        /// instead.
        /// </summary>
        public static int NetworkGetNat(string stun_server, int srcport)
        {
            int i = am_network_get_nat(StringToPtr(stun_server), srcport);
            FreePinned();

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_network_get_nat ({0}, {1}) Result: {2}", stun_server, srcport, i));

            return i;
        }

        /*------------------------------------------------*/
        /*---------- SIP: REGISTER functions  ------------*/
        /*------------------------------------------------*/

        [DllImport("amsip.dll")]
        private static extern int am_register_refresh(int rid, int expires);

        /// <summary>
        /// rid and expires are passed unchanged. Unlike RegisterStop, there is no try block around
        /// the call.
        /// </summary>
        public static int RegisterRefresh(int rid, int expires)
        {
            int i = am_register_refresh(rid, expires);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_register_refresh ({0}, {1}) Result: {2}", rid, expires, i));

            return i;
        }

        /* init sip & rtp transport before using, expire is the number of seconds of the registration period... if proxy is null the sip identity itself will be use as default proxy (record route) ex: 60 */
        /* can only be called once - register a new identity if needed */
        //int am_register_start    (char *identity, char *proxy, char *outbound_proxy, int expires_interval);
        [DllImport("amsip.dll")]
        private static extern int am_register_start(IntPtr identity, IntPtr proxy, IntPtr outbound_proxy, int expires_interval);

        /// <summary>
        /// The wrapper takes expires_interval before outbound_proxy, while the native function
        /// takes them the other way round. The call below puts them back into native order.
        /// </summary>
        public static int RegisterStart(string identity, string proxy, int expires_interval, string outbound_proxy)
        {
            int i = -1;
            try
            {
                // A null or empty proxy or outbound_proxy reaches native code as a null pointer.
                i = am_register_start(StringToPtr(identity), StringToPtr(proxy), StringToPtr(outbound_proxy), expires_interval);
                FreePinned();

            }
            catch (Exception ex)
            {
                ex.Log("RegisterStart");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_register_start ({0}, {1}, {2}, {3}) Result: {4}", identity, proxy, outbound_proxy, expires_interval, i));

            return i;
        }

        [DllImport("amsip.dll")]
        //	int am_register_start_with_parameter (char *identity, char *proxy, char *outbound_proxy, int expires_header, char *parameter, char *parameter_value);
        private static extern int am_register_start_with_parameter(IntPtr identity, IntPtr proxy, IntPtr outbound_proxy, int expires_header, IntPtr parameter, IntPtr parameter_value);

        /// <summary>
        /// Keeps the native argument order, unlike RegisterStart. The trace line leaves out
        /// expires_header, so it prints five arguments and the result.
        /// </summary>
        public static int RegisterStartWithParameter(string identity, string proxy, string outbound_proxy, int expires_header, string parameter, string parameter_value)
        {
            int i = am_register_start_with_parameter(StringToPtr(identity), StringToPtr(proxy), StringToPtr(outbound_proxy), expires_header, StringToPtr(parameter), StringToPtr(parameter_value));
            FreePinned();

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_register_start_with_parameter ({0}, {1}, {2}, {3}, {4}) Result: {5}", identity, proxy, outbound_proxy, parameter, parameter_value, i));
            return i;
        }

        /* stop register period (register is not refreshed anymore and all previous call-id are reused for next call) */
        [DllImport("amsip.dll")]
        private static extern int am_register_stop(int rid);

        /// <summary>
        /// Wraps am_register_stop in the usual try, log and trace pattern.
        /// </summary>
        public static int RegisterStop(int rid)
        {
            int i = -1;
            try
            {
                i = am_register_stop(rid);
            }
            catch (Exception ex)
            {
                ex.Log("RegisterStop");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_register_stop ({0}) Result: {1}", rid, i));

            return i;
        }


        [DllImport("amsip.dll")]
        private static extern int am_register_remove(int rid);

        /// <summary>
        /// Has no try block, so an exception from the native call reaches the caller.
        /// </summary>
        public static int RegisterRemove(int rid)
        {
            int i = am_register_remove(rid);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_register_remove ({0}) Result: {1}", rid, i));

            return i;
        }

        /*------------------------------------------------*/
        /*---------- SIP: CALL functions  ----------------*/
        /*------------------------------------------------*/

        /* inner-dialog: completely optionnal request */
        [DllImport("amsip.dll")]
        private static extern int am_session_send_notify(int did, IntPtr sub_state, IntPtr content_type, IntPtr body, int body_size);

        /// <summary>
        /// body is converted twice, once into a pinned UTF-8 buffer and once to count its bytes, so
        /// the two agree. For example, the body "é" gives 2 bytes as body_size, and the appended
        /// zero is not counted. An empty body becomes a null pointer with a size of 0.
        /// </summary>
        public static int SessionSendNotify(int did, string sub_state, string content_type, string body)
        {
            int i = -1;
            try
            {
                // The length passed is the body's size in UTF-8 bytes. A null body throws inside
                // the try block, is logged, and the method returns -1.
                i = am_session_send_notify(did, StringToPtr(sub_state), StringToPtr(content_type), StringToPtr(body), Encoding.UTF8.GetByteCount(body));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SessionSendNotify");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_send_notify ({0}, {1}, {2}, {3}) Result: {4}", did, sub_state, content_type, body, i));

            return i;
        }




        /* inner-dialog: send DTMF (as SIP-INFO) */
        [DllImport("amsip.dll")]
        private static extern int am_session_send_dtmf(int did, int dtmf_number);

        /// <summary>
        /// dtmf_number is an int passed unchanged, unlike SessionSendRtpDtmf, which takes a char.
        /// </summary>
        public static int SessionSendDtmf(int did, int dtmf_number)
        {
            int i = -1;
            try
            {
                i = am_session_send_dtmf(did, dtmf_number);
            }
            catch (Exception ex)
            {
                ex.Log("SessionSendDtmf");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_send_dtmf ({0}, {1}) Result: {2}", did, dtmf_number, i));

            return i;
        }

        /* inner-dialog: send DTMF (as RTP-telephony-event) */
        [DllImport("amsip.dll")]
        private static extern int am_session_send_rtp_dtmf(int did, char dtmf_number);

        /// <summary>
        /// The DllImport uses the default ANSI character set, so the char reaches native code as a
        /// single byte. The trace line prints the character itself.
        /// </summary>
        public static int SessionSendRtpDtmf(int did, char dtmf_number)
        {
            int i = -1;
            try
            {
                i = am_session_send_rtp_dtmf(did, dtmf_number);
            }
            catch (Exception ex)
            {
                ex.Log("SessionSendRtpDtmf");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
        , "->", ""
        , string.Format("am_session_send_rtp_dtmf ({0}, {1}) Result: {2}", did, dtmf_number, i));

            return i;
        }


        [DllImport("amsip.dll")]
        private static extern int am_publish_send(IntPtr url, IntPtr from, IntPtr proxy, IntPtr route, IntPtr eventName, IntPtr expires, IntPtr contentType, IntPtr body);

        /// <summary>
        /// expires is taken as text and sent as a character pointer like the other seven arguments.
        /// Any of the eight that is null or empty reaches native code as a null pointer. The whole
        /// body is written into the trace line.
        /// </summary>
        public static int PublishSend(string url, string from, string proxy, string route, string eventName, string expires, string contentType, string body)
        {
            int i = -1;
            try
            {
                i = am_publish_send(StringToPtr(url)
                    , StringToPtr(from), StringToPtr(proxy), StringToPtr(route)
                    , StringToPtr(eventName), StringToPtr(expires), StringToPtr(contentType), StringToPtr(body));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("PublishSend");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("PublishSend ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}) Result: {8}", url, from, proxy, route, eventName, expires, contentType, body, i));

            return i;
        }

        /// <summary>
        /// The int array crosses as a pointer to its first element with no length, and a null array
        /// becomes a null pointer. SessionStartWithoutMedia, SessionStartTextConversation and
        /// SessionStartFileTransfer all go through this import.
        /// </summary>
        [DllImport("amsip.dll")]
        private static extern int am_session_start_media(IntPtr identity, IntPtr url, IntPtr proxy, IntPtr route, int[] mediaTypes);

        /// <summary>
        /// Passes null for the media list. outbound_proxy goes into the native parameter named
        /// route.
        /// </summary>
        public static int SessionStartWithoutMedia(string identity, string url, string proxy, string outbound_proxy)
        {
            int i = -1;
            try
            {
                i = am_session_start_media(StringToPtr(identity), StringToPtr(url), StringToPtr(proxy), StringToPtr(outbound_proxy), null);
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SessionStartWithoutMedia");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("SessionStartWithoutMedia ({0}, {1}, {2}, {3}) Result: {4}", identity, url, proxy, outbound_proxy, i));


            return i;
        }

        //int am_session_start     (IntPtr identity, IntPtr url, IntPtr proxy, IntPtr outbound_proxy);
        [DllImport("amsip.dll")]
        private static extern int am_session_start(IntPtr identity, IntPtr url, IntPtr proxy, string outbound_proxy);

        /// <summary>
        /// The native binding declares outbound_proxy as a string, so the runtime marshals it as
        /// ANSI and passes an empty string as an empty string. The other three arguments go through
        /// StringToPtr as UTF-8, with empty mapped to a null pointer.
        /// </summary>
        public static int SessionStart(string identity, string url, string proxy, string outbound_proxy)
        {
            int i = -1;
            try
            {
                // Only identity, url and proxy are pinned, so this FreePinned releases those three
                // buffers.
                i = am_session_start(StringToPtr(identity), StringToPtr(url), StringToPtr(proxy), outbound_proxy);
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SessionStart");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_start ({0}, {1}, {2}, {3}) Result: {4}", identity, url, proxy, outbound_proxy, i));


            return i;
        }

        [DllImport("amsip.dll")]
        //    int am_session_start_with_video (char *identity, char *url, char *proxy, char *outbound_proxy);
        private static extern int am_session_start_with_video(IntPtr identity, IntPtr url, IntPtr proxy, string outbound_proxy);

        /// <summary>
        /// Handles its arguments the same way as SessionStart, including the runtime-marshaled
        /// outbound_proxy.
        /// </summary>
        public static int SessionStartWithVideo(string identity, string url, string proxy, string outbound_proxy)
        {
            int i = -1;
            try
            {
                i = am_session_start_with_video(StringToPtr(identity), StringToPtr(url), StringToPtr(proxy), outbound_proxy);
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SessionStartWithVideo");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_start_with_video ({0}, {1}, {2}, {3}) Result: {4}", identity, url, proxy, outbound_proxy, i));


            return i;
        }

        /* hang-up a call */
        //int am_session_stop (int cid, int did, int code);
        [DllImport("amsip.dll")]
        private static extern int am_session_stop(int cid, int did, int code);

        /// <summary>
        /// cid, did and code are passed through unchanged, and any exception is logged and reported
        /// as -1.
        /// </summary>
        public static int SessionStop(int cid, int did, int code)
        {
            int i = -1;
            try
            {
                i = am_session_stop(cid, did, code);
            }
            catch (Exception ex)
            {
                ex.Log("SessionStop");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_stop ({0}, {1}, {2}) Result: {3}", cid, did, code, i));


            return i;
        }

        /* answer a call */
        //int am_session_answer    (int tid, int did, int code, int enableSessionDescription);
        [DllImport("amsip.dll")]
        private static extern int am_session_answer(int tid, int did, int code, int enableSessionDescription);

        /// <summary>
        /// enableSessionDescription is an int flag passed unchanged, next to the answer code.
        /// </summary>
        public static int SessionAnswer(int tid, int did, int code, int enableSessionDescription)
        {
            int i = -1;
            try
            {
                i = am_session_answer(tid, did, code, enableSessionDescription);
            }
            catch (Exception ex)
            {
                ex.Log("SessionAnswer");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_answer ({0}, {1}, {2}, {3}) Result: {4}", tid, did, code, enableSessionDescription, i));

            return i;
        }

        //int am_session_answer_request(int tid, int did, int code);
        [DllImport("amsip.dll")]
        private static extern int am_session_answer_request(int tid, int did, int code);

        /// <summary>
        /// tid, did and code are passed unchanged to am_session_answer_request.
        /// </summary>
        public static int SessionAnswerRequest(int tid, int did, int code)
        {
            int i = -1;
            try
            {
                i = am_session_answer_request(tid, did, code);
            }
            catch (Exception ex)
            {
                ex.Log("SessionAnswerRequest");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_answer_request ({0}, {1}, {2}) Result: {3}", tid, did, code, i));

            return i;
        }

        /* play an audio file on caller microphone */
        //int am_session_play_file   (int did, char* wav_file);
        [DllImport("amsip.dll")]
        private static extern int am_session_play_file(int did, IntPtr wav_file);

        /// <summary>
        /// wav_file follows StringToPtr rules, so a null or empty path reaches native code as a
        /// null pointer.
        /// </summary>
        public static int SessionPlayFile(int did, string wav_file)
        {
            int i = -1;
            try
            {
                i = am_session_play_file(did, StringToPtr(wav_file));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SessionPlayFile");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_play_file ({0}, {1}) Result: {2}", did, wav_file, i));


            return i;
        }

        //int am_session_hold        (int did, char* wav_file);
        [DllImport("amsip.dll")]
        private static extern int am_session_hold(int did, IntPtr wav_file);

        /// <summary>
        /// Like SessionPlayFile, the file path may be null or empty and then arrives as a null
        /// pointer.
        /// </summary>
        public static int SessionHold(int did, string wav_file)
        {
            int i = -1;
            try
            {
                i = am_session_hold(did, StringToPtr(wav_file));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SessionHold");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_hold ({0}, {1}) Result: {2}", did, wav_file, i));


            return i;
        }


        //int am_session_off_hold    (int did);
        [DllImport("amsip.dll")]
        private static extern int am_session_off_hold(int did);

        /// <summary>
        /// Takes only did, so nothing is pinned and nothing has to be released.
        /// </summary>
        public static int SessionOffHold(int did)
        {

            int i = -1;
            try
            {
                i = am_session_off_hold(did);
            }
            catch (Exception ex)
            {
                ex.Log("SessionOffHold");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_off_hold ({0}) Result: {1}", did, i));


            return i;
        }


        // int am_session_inactive_0_0_0_0    (int did);
        [DllImport("amsip.dll")]
        private static extern int am_session_inactive_0_0_0_0(int did);
        /// <summary>
        /// There is no try block, so an exception from the native call reaches the caller and
        /// nothing is traced.
        /// </summary>
        public static int SessionInactive0000(int did)
        {
            int i = am_session_inactive_0_0_0_0(did);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_inactive_0_0_0_0 ({0}) Result: {1}", did, i));

            return i;
        }

        //int am_session_inactive    (int did);
        [DllImport("amsip.dll")]
        private static extern int am_session_inactive(int did);

        /// <summary>
        /// Same shape as SessionInactive0000, calling am_session_inactive instead.
        /// </summary>
        public static int SessionInactive(int did)
        {
            int i = am_session_inactive(did);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_inactive ({0}) Result: {1}", did, i));


            return i;
        }


        /* mute current call (no audio/video) */
        //int am_session_mute        (int did);
        [DllImport("amsip.dll")]
        private static extern int am_session_mute(int did);

        /// <summary>
        /// did is the only argument, passed unchanged.
        /// </summary>
        public static int SessionMute(int did)
        {

            int i = -1;
            try
            {
                i = am_session_mute(did);
            }
            catch (Exception ex)
            {
                ex.Log("SessionMute");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_mute ({0}) Result: {1}", did, i));

            return i;
        }

        /* unmute current call (no audio/video) */
        //int am_session_unmute      (int did);
        [DllImport("amsip.dll")]
        private static extern int am_session_unmute(int did);

        /// <summary>
        /// Same shape as SessionMute, calling am_session_unmute instead.
        /// </summary>
        public static int SessionUnmute(int did)
        {

            int i = -1;
            try
            {
                i = am_session_unmute(did);
            }
            catch (Exception ex)
            {
                ex.Log("SessionUnmute");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_unmute ({0}) Result: {1}", did, i));


            return i;
        }

        // int am_session_redirect(int tid, int did, int code, char *url);
        [DllImport("amsip.dll")]
        private static extern int am_session_redirect(int tid, int did, int code, IntPtr url);

        /// <summary>
        /// url follows StringToPtr rules, and tid, did and code are passed unchanged.
        /// </summary>
        public static int SessionRedirect(int tid, int did, int code, string url)
        {
            int i = -1;
            try
            {
                i = am_session_redirect(tid, did, code, StringToPtr(url));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SessionRedirect");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_redirect ({0}, {1}, {2}, {3}) Result: {4}", tid, did, code, url, i));

            return i;
        }

        // int am_session_refer        (int did, char *url, char *referredBy);
        [DllImport("amsip.dll")]
        private static extern int am_session_refer(int did, IntPtr url, IntPtr referredBy);

        /// <summary>
        /// An empty referredBy reaches native code as a null pointer, the same as a null one.
        /// </summary>
        public static int SessionRefer(int did, string url, string referredBy)
        {
            int i = -1;
            try
            {
                i = am_session_refer(did, StringToPtr(url), StringToPtr(referredBy));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SessionRefer");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_refer ({0}, {1}, {2}) Result: {3}", did, url, referredBy, i));


            return i;
        }

        //int am_session_get_referto  (int did, char *refer_to, size_t refer_to_len);
        [DllImport("amsip.dll")]
        private static extern int am_session_get_referto(int did, StringBuilder refer_to, uint refer_to_len);

        /// <summary>
        /// refer_to_len is passed to native code unchanged, so it must not exceed the builder's
        /// capacity. The runtime copies the written text back into refer_to after the call.
        /// </summary>
        public static int SessionGetReferTo(int did, StringBuilder refer_to, uint refer_to_len)
        {
            int i = -1;
            try
            {
                i = am_session_get_referto(did, refer_to, refer_to_len);
            }
            catch (Exception ex)
            {
                ex.Log("SessionGetReferTo");
            }

            // Formatting refer_to prints the text native code wrote into it.
            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_get_referto ({0}, {1}, {2}) Result: {3}", did, refer_to, refer_to_len, i));


            return i;
        }


        //int am_session_turn_into_conference (int did, char *conf_name);
        [DllImport("amsip.dll")]
        private static extern int am_session_turn_into_conference(int did, IntPtr conf_name);

        /// <summary>
        /// There is no try block, so a throwing native call skips FreePinned and the trace line.
        /// </summary>
        public static int SessionTurnIntoConference(int did, string conf_name)
        {
            int i = am_session_turn_into_conference(did, StringToPtr(conf_name));
            FreePinned();

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_turn_into_conference ({0}, {1}) Result: {2}", did, conf_name, i));
            return i;
        }



        //int am_session_add_in_conference (char *identity, char *url, char *proxy, char *outbound_proxy, char *conf_name);
        [DllImport("amsip.dll")]
        private static extern int am_session_add_in_conference(IntPtr identity, IntPtr url, IntPtr proxy, string outbound_proxy, IntPtr conf_name);

        /// <summary>
        /// outbound_proxy is marshaled by the runtime as ANSI, as in SessionStart, while the other
        /// four strings are pinned UTF-8. There is no try block.
        /// </summary>
        public static int SessionAddInConference(string identity, string url, string proxy, string outbound_proxy, string conf_name)
        {
            int i = am_session_add_in_conference(StringToPtr(identity), StringToPtr(url), StringToPtr(proxy), outbound_proxy, StringToPtr(conf_name));
            FreePinned();

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_add_in_conference ({0}, {1}, {2}, {3}, {4}) Result: {5}", identity, url, proxy, outbound_proxy, conf_name, i));

            return i;
        }




        /* record current call to a .wav file */
        //int am_session_record(int did, char *recfile);
        [DllImport("amsip.dll")]
        private static extern int am_session_record(int did, IntPtr recfile);

        /// <summary>
        /// recfile follows StringToPtr rules, and its pinned buffer is released after the call
        /// returns.
        /// </summary>
        public static int SessionRecord(int did, string recfile)
        {
            int i = -1;
            try
            {
                i = am_session_record(did, StringToPtr(recfile));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SessionRecord");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_record ({0}, {1}) Result: {2}", did, recfile, i));

            return i;
        }

        /* stop current audio recording to .wav file */
        //int am_session_stop_record(int did);
        [DllImport("amsip.dll")]
        private static extern int am_session_stop_record(int did);

        /// <summary>
        /// Takes only did and wraps the call in the usual try, log and trace pattern.
        /// </summary>
        public static int SessionStopRecord(int did)
        {
            int i = -1;
            try
            {
                i = am_session_stop_record(did);
            }
            catch (Exception ex)
            {
                ex.Log("SessionStopRecord");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_stop_record ({0}) Result: {1}", did, i));

            return i;
        }

        /* add video to current call */
        //int am_session_add_video  (int did);
        [DllImport("amsip.dll")]
        private static extern int am_session_add_video(int did);

        /// <summary>
        /// did is passed unchanged to am_session_add_video.
        /// </summary>
        public static int SessionAddVideo(int did)
        {
            int i = -1;
            try
            {
                i = am_session_add_video(did);
            }
            catch (Exception ex)
            {
                ex.Log("SessionAddVideo");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_add_video ({0}) Result: {1}", did, i));

            return i;
        }

        /* stop video from current call */
        //        int am_session_stop_video (int did);
        [DllImport("amsip.dll")]
        private static extern int am_session_stop_video(int did);

        /// <summary>
        /// Same shape as SessionAddVideo, calling am_session_stop_video instead.
        /// </summary>
        public static int SessionStopVideo(int did)
        {
            int i = -1;
            try
            {
                i = am_session_stop_video(did);
            }
            catch (Exception ex)
            {
                ex.Log("SessionStopVideo");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_stop_video ({0}) Result: {1}", did, i));


            return i;
        }

        //int am_session_send_vfu    (int did);
        [DllImport("amsip.dll")]
        private static extern int am_session_send_vfu(int did);

        /// <summary>
        /// did is passed unchanged to am_session_send_vfu.
        /// </summary>
        public static int SessionSendVfu(int did)
        {
            int i = -1;
            try
            {
                i = am_session_send_vfu(did);
            }
            catch (Exception ex)
            {
                ex.Log("SessionSendVfu");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_send_vfu ({0}) Result: {1}", did, i));

            return i;
        }

        //int am_session_reject_video(int did, int enable);
        [DllImport("amsip.dll")]
        private static extern int am_session_reject_video(int did, int enable);

        /// <summary>
        /// The reject argument goes into the native parameter named enable, with its value
        /// unchanged.
        /// </summary>
        public static int SessionRejectVideo(int did, int reject)
        {
            int i = -1;
            try
            {
                i = am_session_reject_video(did, reject);
            }
            catch (Exception ex)
            {
                ex.Log("SessionRejectVideo");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_reject_video ({0}, {1}) result: {2}", did, reject, i));


            return i;
        }

        /* answer a call (accept/reject audio and/or video) */
        //int am_session_answer_with_video    (int tid, int did, int code, int enable_audio, int enable_video);
        [DllImport("amsip.dll")]
        private static extern int am_session_answer_with_video(int tid, int did, int code, int enable_audio, int enable_video);

        /// <summary>
        /// enable_audio and enable_video are int flags passed unchanged next to the answer code.
        /// </summary>
        public static int SessionAnswerWithVideo(int tid, int did, int code, int enable_audio, int enable_video)
        {
            int i = -1;
            try
            {
                i = am_session_answer_with_video(tid, did, code, enable_audio, enable_video);
            }
            catch (Exception ex)
            {
                ex.Log("SessionAnswerWithVideo");
            }

            // The trace line records only tid and the result, not did, code or the two flags.
            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_answer_with_video ({0}) Result: {1}", tid, i));


            return i;
        }


        [DllImport("amsip.dll")]
        private static extern int am_session_find_by_replaces(IntPtr request);

        /// <summary>
        /// Traces a fixed label in place of the request pointer. There is no try block around the
        /// call.
        /// </summary>
        public static int SessionFindByReplaces(IntPtr request)
        {
            int i = am_session_find_by_replaces(request);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_find_by_replaces ({0}) Result: {1}", "IntPtr request", i));
            return i;
        }

        /* inner-dialog: competely self optionnal request */
        [DllImport("amsip.dll")]
        private static extern int am_session_send_request(int did, [MarshalAs(UnmanagedType.LPStr)] string method, [MarshalAs(UnmanagedType.LPStr)] string content_type, [MarshalAs(UnmanagedType.LPStr)] string body, int size);

        /// <summary>
        /// size is the caller's count and is not computed here. The three strings are marshaled by
        /// the runtime as ANSI through LPStr, so size matches the body only when the caller counts
        /// it in those bytes.
        /// </summary>
        public static int SessionSendRequest(int did, string method, string content_type, string body, int size, bool isLogTurnedOff = false)
        {
            int i = -1;
            try
            {
                i = am_session_send_request(did, method, content_type, body, size);
            }
            catch (Exception ex)
            {
                ex.Log("SessionSendRequest");
            }

            // With isLogTurnedOff set, nothing is traced even on failure. An exception is still
            // logged by the catch block.
            if (!isLogTurnedOff)
                TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                    , "->", ""
                    , string.Format("am_session_send_request ({0}, {1}, {2}, {3}, {4}) Result: {5}", did, method, content_type, body, size, i));


            return i;
        }



        /*------------------------------------------------*/
        /*---------- SIP: TEXT functions  ----------------*/
        /*------------------------------------------------*/

        public static int SessionStartTextConversation(string identity, string url, string proxy, string outbound_proxy)
        {
            // The media list crosses as a bare pointer with no length. It names text and ends with
            // AMSIP_MEDIA_NONE.
            int i = -1;
            try
            {
                i = am_session_start_media(StringToPtr(identity), StringToPtr(url), StringToPtr(proxy), StringToPtr(outbound_proxy), new int[] { (int)am_media_type.AMSIP_MEDIA_TEXT, (int)am_media_type.AMSIP_MEDIA_NONE });
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SessionStartTextConversation");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_start_media ({0}, {1}, {2}, {3}) Result: {4}", identity, url, proxy, outbound_proxy, i));


            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int am_session_send_text(int did, ref MST140Block _blk);

        /// <summary>
        /// _blk is passed by reference, so native code can update the caller's block.
        /// </summary>
        public static int SessionSendText(int did, ref MST140Block _blk)
        {
            int i = -1;
            try
            {
                i = am_session_send_text(did, ref _blk);
            }
            catch (Exception ex)
            {
                ex.Log("SessionSendText");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_send_text ({0}, MST140Block) Result: {1}", did, i));

            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int am_session_get_text(int did, ref MST140Block _blk);

        /// <summary>
        /// Native code fills the caller's block through the reference. A negative result is traced
        /// at Error level.
        /// </summary>
        public static int SessionGetText(int did, ref MST140Block _blk)
        {
            int i = -1;
            try
            {
                i = am_session_get_text(did, ref _blk);
            }
            catch (Exception ex)
            {
                ex.Log("SessionGetText");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_session_get_text ({0}, MST140Block) Result: {1}", did, i));

            return i;
        }

        /*------------------------------------------------*/
        /*---------- SIP: SUBSCRIPTION functions  --------*/
        /*------------------------------------------------*/

        //am_subscription_build_initial_subscribe (char *identity, char *url, char *proxy, char *outbound_proxy, char *evt, char *accept, int expires, osip_message_t ** notify);
        [DllImport("amsip.dll")]
        private static extern int am_subscription_build_initial_subscribe(IntPtr identity, IntPtr url, IntPtr proxy, IntPtr outbound_proxy, IntPtr evt, IntPtr accept, int expires, ref IntPtr notify);

        /// <summary>
        /// Native code writes the built request's handle into notify. That handle is the value
        /// SubscriptionStartWithInitialSubscription takes. The six strings follow StringToPtr
        /// rules.
        /// </summary>
        public static int SubscriptionBuildInitialSubscription(string identity, string url, string proxy, string outbound_proxy, string evt, string accept, int expires, ref IntPtr notify)
        {

            int i = -1;
            try
            {
                i = am_subscription_build_initial_subscribe(StringToPtr(identity), StringToPtr(url), StringToPtr(proxy), StringToPtr(outbound_proxy), StringToPtr(evt), StringToPtr(accept), expires, ref notify);
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SubscriptionBuildInitialSubscription");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_subscription_build_initial_subscribe() Result: {0}", i));

            return i;
        }

        /* int am_subscription_start_with_initial_request (osip_message_t * notify); */
        [DllImport("amsip.dll")]
        private static extern int am_subscription_start_with_initial_request(IntPtr subscription);

        /// <summary>
        /// Takes a handle such as the one SubscriptionBuildInitialSubscription wrote into notify.
        /// No trace line is written.
        /// </summary>
        public static int SubscriptionStartWithInitialSubscription(IntPtr subscription)
        {
            int i = -1;
            try
            {
                i = am_subscription_start_with_initial_request(subscription);
            }
            catch (Exception ex)
            {
                ex.Log("SubscriptionStartWithInitialSubscription");
            }

            return i;
        }

        /* int am_insubscription_build_notify (int did, int subscription_status, int subscription_reason, osip_message_t ** notify); */
        [DllImport("amsip.dll")]
        private static extern int am_insubscription_build_notify(int did, int subscription_status, int subscription_reason, ref IntPtr notify);

        /// <summary>
        /// The two enum values are cast to int for the native call. notify receives the new message
        /// handle, which can then take a body through MessageSetBody and be sent with
        /// InSubscriptionSendRequest for the same did.
        /// </summary>
        public static int InSubscriptionBuildNotify(int did, Exosip_SubscrState state, Exosip_SubscrReason reason, ref IntPtr notify)
        {
            int i = -1;
            try
            {
                i = am_insubscription_build_notify(did, (int)state, (int)reason, ref notify);
            }
            catch (Exception ex)
            {
                ex.Log("InSubscriptionBuildNotify");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_insubscription_build_notify ({0}, {1}, {2}, {3}) Result: {4}", did, state, reason, notify.ToString(), i));


            return i;
        }


        //int am_message_set_body (osip_message_t * notify, const char *ctt, const char *body, size_t length);
        [DllImport("amsip.dll")]
        private static extern int am_message_set_body(IntPtr notify, IntPtr ctt, IntPtr body, int body_size);

        /// <summary>
        /// Works on any message handle, such as the one InSubscriptionBuildNotify wrote. ctt
        /// follows StringToPtr rules.
        /// </summary>
        public static int MessageSetBody(IntPtr notify, string ctt, string body)
        {
            int i = -1;
            try
            {
                // As in SessionSendNotify, the size is the body's size in UTF-8 bytes, and a null
                // body ends in the catch block with -1.
                i = am_message_set_body(notify, StringToPtr(ctt), StringToPtr(body), Encoding.UTF8.GetByteCount(body));
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("MessageSetBody");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_message_set_body ({0}, {1}, {2}) Result: {3}", notify.ToString(), ctt, body, i));

            return i;
        }

        [DllImport("amsip.dll")]
        private static extern int am_insubscription_send_request(int did, IntPtr notify);

        /// <summary>
        /// Sends the handle built and filled by the two calls above. The trace line prints the
        /// handle's numeric value.
        /// </summary>
        public static int InSubscriptionSendRequest(int did, IntPtr notify)
        {
            int i = -1;
            try
            {
                i = am_insubscription_send_request(did, notify);
            }
            catch (Exception ex)
            {
                ex.Log("InSubscriptionSendRequest");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_insubscription_send_request ({0}, {1}) Result: {2}", did, notify.ToString(), i));

            return i;
        }

        /* int am_insubscription_answer (int tid, int did, int code); */
        [DllImport("amsip.dll")]
        private static extern int am_insubscription_answer(int tid, int did, int code);

        /// <summary>
        /// The trace line shows tid and did but not code.
        /// </summary>
        public static int InSubscriptionAnswer(int tid, int did, int code)
        {
            int i = -1;
            try
            {
                i = am_insubscription_answer(tid, did, code);
            }
            catch (Exception ex)
            {
                ex.Log("InSubscriptionAnswer");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_insubscription_answer ({0}, {1}) Result: {2}", tid, did, i));


            return i;
        }


        //int am_subscription_start             (char *identity, char *url, char *proxy, char *outbound_proxy, char *evt, char *accept, int expires);
        [DllImport("amsip.dll")]
        private static extern int am_subscription_start(IntPtr identity, IntPtr url, IntPtr proxy, IntPtr outbound_proxy, IntPtr evt, IntPtr accept, int expires);

        /// <summary>
        /// The trace line leaves out outbound_proxy and prints the other six arguments.
        /// </summary>
        public static int SubscriptionStart(string identity, string url, string proxy, string outbound_proxy, string evt, string accept, int expires)
        {
            int i = -1;
            try
            {
                i = am_subscription_start(StringToPtr(identity), StringToPtr(url), StringToPtr(proxy), StringToPtr(outbound_proxy), StringToPtr(evt), StringToPtr(accept), expires);
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SubscriptionStart");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_subscription_start ({0}, {1}, {2}, {3}, {4}, {5}) Result: {6}", identity, url, proxy, evt, accept, expires, i));

            return i;
        }


        //int am_subscription_refresh  (int did, char *evt, char *accept, int expires);
        [DllImport("amsip.dll")]
        private static extern int am_subscription_refresh(int did, IntPtr evt, IntPtr accept, int expires);

        /// <summary>
        /// evt and accept follow StringToPtr rules, and did and expires are passed unchanged.
        /// </summary>
        public static int SubscriptionRefresh(int did, string evt, string accept, int expires)
        {
            int i = -1;
            try
            {
                i = am_subscription_refresh(did, StringToPtr(evt), StringToPtr(accept), expires);
                FreePinned();
            }
            catch (Exception ex)
            {
                ex.Log("SubscriptionRefresh");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_subscription_refresh ({0}, {1}, {2}, {3}) Result: {4}", did, evt, accept, expires, i));


            return i;
        }
        //int am_subscription_remove   (int did);
        [DllImport("amsip.dll")]
        private static extern int am_subscription_remove(int did);

        /// <summary>
        /// Takes only did and wraps the call in the usual try, log and trace pattern.
        /// </summary>
        public static int SubscriptionRemove(int did)
        {
            int i = -1;
            try
            {
                i = am_subscription_remove(did);
            }
            catch (Exception ex)
            {
                ex.Log("SubscriptionRemove");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_subscription_remove ({0}) Result: {1}", did, i));

            return i;
        }

        /*------------------------------------------------*/
        /*------------- AUDIO DEVICE functions  ----------*/
        /*------------------------------------------------*/

        /* activate number of channels/audio rate */
        //int am_option_conference_set_audio_option (int conf_id, int opt, void * arg);
        [DllImport("amsip.dll")]
        private static extern int am_option_conference_set_audio_option(int conf_id, int opt, [MarshalAs(UnmanagedType.AsAny)] object arg);

        /// <summary>
        /// rate is boxed into object for the AsAny parameter and sent with conference 0.
        /// </summary>
        public static int OptionSetRate(int rate)
        {
            int i = -1;
            try
            {
                i = am_option_conference_set_audio_option(0, AMSIP_OPTION_AUDIO_SET_RATE, rate);
            }
            catch (Exception ex)
            {
                ex.Log("OptionSetRate");
            }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_option_conference_set_audio_option ({0}) Result: {1}", rate, i));

            return i;
        }

		/// <summary>
		/// There is no try block, so an exception from the native call reaches the caller.
		/// </summary>
		public static int OptionSetDenoiseLevel(int level)
		{
			int i = am_option_conference_set_audio_option(0, AMSIP_OPTION_AUDIO_ENABLE_DENOISE_LEVEL, level);

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_option_conference_set_audio_option ({0}) Result: {1}", level, i));

			return i;
		}

		/// <summary>
		/// The three values go into a new am_option_aec, which AsAny copies into native layout for
		/// the call. There is no try block.
		/// </summary>
		public static int OptionEnableEchoCanceller(int enable, int frame_size, int tail_length)
		{
			am_option_aec b = new am_option_aec(); b.enable = enable; b.frame_size = frame_size; b.tail_length = tail_length;
			int i = am_option_conference_set_audio_option(0, AMSIP_OPTION_AUDIO_ENABLE_AEC, b);

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_option_conference_set_audio_option () Result: {0}", i));

			return i;
		}

        /// <summary>
        /// Only enable and agc_enable come from the caller. enable drives both the module and aec,
        /// and every other field is fixed here. For example, (1, 0) sends enable and aec as 1 and
        /// agc as 0, together with the fixed values below.
        /// </summary>
        public static int OptionEnableWebrtcAPMEchoCanceller(int enable, int agc_enable)
        {
            am_option_webrtc_apm b = new am_option_webrtc_apm();
            b.enable = enable;
            b.agc = agc_enable;
            // These constants are sent the same way on every call; to change them, edit this
            // method.
            b.agc_mode = 1;
            b.agc_target_level_dbfs = 15; //dB
            b.agc_compression_gain_db = 9; //dB
            b.ns = 1;
            b.ns_level = 3;
            b.aec = enable;
            b.aec_suppression_level = 2; //middle
            b.aec_delay_logging = 1;
            b.high_pass_filter = 1;
            int i = am_option_conference_set_audio_option(0, AMSIP_OPTION_AUDIO_ENABLE_WEBRTC_APM, b);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("am_option_conference_set_audio_option () Result: {0}", i));

            return i;
        }

        /// <summary>
        /// Card selection, like the other sound-card imports, uses amsip.dll, not amsiptools.dll.
        /// </summary>
        [DllImport("amsip.dll")]
		private static extern int am_option_select_in_sound_card(int card);

		/// <summary>
		/// card is passed unchanged. There is no try block.
		/// </summary>
		public static int OptionSelectInSoundCard(int card)
		{
			int i = am_option_select_in_sound_card(card);

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_option_select_in_sound_card ({0}) Result: {1}", card, i));

			return i;
		}

		[DllImport("amsip.dll")]
		private static extern int am_option_select_out_sound_card(int card);

		/// <summary>
		/// Mirrors OptionSelectInSoundCard for the output side.
		/// </summary>
		public static int OptionSelectOutSoundCard(int card)
		{
			int i = am_option_select_out_sound_card(card);

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_option_select_out_sound_card ({0}) Result: {1}", card, i));

			return i;
		}

		/*  to  detect playback and input sound card */
		[DllImport("amsip.dll")]
		private static extern int am_option_find_in_sound_card(ref am_sndcard sndcard);

		/// <summary>
		/// sndcard is filled through the reference. No trace line is written.
		/// </summary>
		public static int OptionFindInSoundCard(ref am_sndcard sndcard)
		{
			int i = -1;
			try
			{
				i = am_option_find_in_sound_card(ref sndcard);
			}
			catch (Exception ex) { ex.Log("OptionFindInSoundCard"); }
			return i;
		}

		[DllImport("amsip.dll")]
		private static extern int am_option_find_out_sound_card(ref am_sndcard sndcard);

		/// <summary>
		/// Mirrors OptionFindInSoundCard for output devices, also without a trace line.
		/// </summary>
		public static int OptionFindOutSoundCard(ref am_sndcard sndcard)
		{
			int i = -1;
			try
			{
				i = am_option_find_out_sound_card(ref sndcard);
			}
			catch (Exception ex) { ex.Log("OptionFindOutSoundCard"); }
			return i;
		}


		/* change volume of input/output windows sound device */
		[DllImport("amsip.dll")]
		private static extern int am_option_set_volume_out_sound_card(int deviceId, int mixer, int percentage);
		/// <summary>
		/// deviceId, mixer and percentage are passed unchanged; no range check is done here.
		/// </summary>
		public static int OptionSetVolumeOutSoundCard(int deviceId, int mixer, int percentage)
		{
			int i = -1;
			try
			{
				i = am_option_set_volume_out_sound_card(deviceId, mixer, percentage);
			}
			catch (Exception ex) { ex.Log("OptionSetVolumeOutSoundCard"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_option_set_volume_out_sound_card ({0}, {1}, {2}) Result: {3}", deviceId, mixer, percentage, i));

			return i;
		}

		[DllImport("amsip.dll")]
		private static extern int am_option_get_volume_out_sound_card(int deviceId, int mixer);
		/// <summary>
		/// The native result is returned and traced as it is.
		/// </summary>
		public static int OptionGetVolumeOutSoundCard(int deviceId, int mixer)
		{
			int i = -1;
			try
			{
				i = am_option_get_volume_out_sound_card(deviceId, mixer);
			}
			catch (Exception ex) { ex.Log("OptionGetVolumeOutSoundCard"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_option_get_volume_out_sound_card ({0}, {1}) Result: {2}", deviceId, mixer, i));

			return i;
		}

		[DllImport("amsip.dll")]
		private static extern int am_option_set_volume_in_sound_card(int deviceId, int percentage);
		/// <summary>
		/// Input-side counterpart without a mixer argument; percentage is passed unchanged.
		/// </summary>
		public static int OptionSetVolumeInSoundCard(int deviceId, int percentage)
		{
			int i = -1;
			try
			{
				i = am_option_set_volume_in_sound_card(deviceId, percentage);
			}
			catch (Exception ex) { ex.Log("OptionSetVolumeInSoundCard"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_option_set_volume_in_sound_card ({0}, {1}) Result: {2}", deviceId, percentage, i));

			return i;
		}

		[DllImport("amsip.dll")]
		private static extern int am_option_get_volume_in_sound_card(int deviceId);
		/// <summary>
		/// The native result is returned and traced unchanged.
		/// </summary>
		public static int OptionGetVolumeInSoundCard(int deviceId)
		{
			int i = -1;
			try
			{
				i = am_option_get_volume_in_sound_card(deviceId);
			}
			catch (Exception ex) { ex.Log("OptionGetVolumeInSoundCard"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_option_get_volume_in_sound_card ({0}) Result: {1}", deviceId, i));

			return i;
		}

		[DllImport("amsip.dll")]
		private static extern int am_option_set_mute_out_sound_card(int deviceId, int mixer, int enable);
		/// <summary>
		/// enable is passed as an int, unchanged.
		/// </summary>
		public static int OptionSetMuteOutSoundCard(int deviceId, int mixer, int enable)
		{
			int i = -1;
			try
			{
				i = am_option_set_mute_out_sound_card(deviceId, mixer, enable);
			}
			catch (Exception ex) { ex.Log("OptionSetMuteOutSoundCard"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_option_set_mute_out_sound_card ({0}, {1}, {2}) Result: {3}", deviceId, mixer, enable, i));

			return i;
		}

		[DllImport("amsip.dll")]
		private static extern int am_option_set_mute_in_sound_card(int deviceId, int enable);
		/// <summary>
		/// Input-side counterpart of OptionSetMuteOutSoundCard, without a mixer argument.
		/// </summary>
		public static int OptionSetMuteInSoundCard(int deviceId, int enable)
		{
			int i = -1;
			try
			{
				i = am_option_set_mute_in_sound_card(deviceId, enable);
			}
			catch (Exception ex) { ex.Log("OptionSetMuteInSoundCard"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_option_set_mute_in_sound_card ({0}, {1}) Result: {2}", deviceId, enable, i));

			return i;
		}

		/* API to play wav files on sound card */
		//int am_player_stop     (int deviceId);
		[DllImport("amsip.dll")]
		private static extern int am_player_stop(int deviceId);

		/// <summary>
		/// deviceId is passed unchanged and exceptions are logged.
		/// </summary>
		public static int PlayerStop(int deviceId)
		{
			int i = -1;
			try
			{
				i = am_player_stop(deviceId);
			}
			catch (Exception ex) { ex.Log("PlayerStop"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_player_stop ({0}) Result: {1}", deviceId, i));

			return i;
		}

		//int am_player_stop_all (void);
		[DllImport("amsip.dll")]
		private static extern int am_player_stop_all();

		/// <summary>
		/// There is no try block, so an exception reaches the caller.
		/// </summary>
		public static int PlayerStopAll()
		{
			int i = am_player_stop_all();

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_player_stop_all () Result: {0}", i));

			return i;
		}

		//int am_player_stop_terminated (void);
		[DllImport("amsip.dll")]
		private static extern int am_player_stop_terminated();

		/// <summary>
		/// Same shape as PlayerStopAll, calling am_player_stop_terminated instead.
		/// </summary>
		public static int PlayerStopTerminated()
		{
			int i = am_player_stop_terminated();

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_player_stop_terminated () Result: {0}", i));

			return i;
		}

		//int am_player_start    (int deviceId, char* wav_file, int loop);
		[DllImport("amsip.dll")]
		private static extern int am_player_start(int deviceId, IntPtr pathToWav, int loop);

		/// <summary>
		/// The bool loop is sent as 1 for true and 0 for false. A null or empty path reaches native
		/// code as a null pointer.
		/// </summary>
		public static int PlayerStart(int deviceId, string pathToWav, bool loop)
		{
			int i = -1;
			try
			{
				i = am_player_start(deviceId, StringToPtr(pathToWav), loop ? 1 : 0);
				FreePinned();
			}
			catch (Exception ex) { ex.Log("PlayerStart"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_player_start ({0}, {1}, {2}) Result: {3}", deviceId, pathToWav, loop, i));

			return i;
		}

		/// <summary>
		/// Same as SessionStartTextConversation except that the list names AMSIP_MEDIA_UDPFTP
		/// before AMSIP_MEDIA_NONE.
		/// </summary>
		public static int SessionStartFileTransfer(string identity, string url, string proxy, string outbound_proxy)
		{
			int i = -1;
			try
			{
				i = am_session_start_media(StringToPtr(identity), StringToPtr(url), StringToPtr(proxy), StringToPtr(outbound_proxy), new int[] { (int)am_media_type.AMSIP_MEDIA_UDPFTP, (int)am_media_type.AMSIP_MEDIA_NONE });
				FreePinned();
			}
			catch (Exception ex) { ex.Log("SessionStartFileTransfer"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_session_start_media ({0}, {1}, {2}, {3}) Result: {4}", identity, url, proxy, outbound_proxy, i));

			return i;
		}

        /// <summary>
        /// The hid_hooks imports come from amsiptools.dll, and each takes the same hid_hooks
        /// structure by reference.
        /// </summary>
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_get_events(ref hid_hooks hidhooks);

        //int hid_hooks_start  (pmag_hidhooks_t* hid_hooks);
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_start(ref hid_hooks hidhooks);

        //int hid_hooks_stop  (pmag_hidhooks_t* hid_hooks);
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_stop(ref hid_hooks hidhooks);

        //int hid_hooks_get_audioenabled(pmag_hidhooks_t* hid_hooks);
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_get_audioenabled(ref hid_hooks hidhooks);

        //int hid_hooks_get_mute(pmag_hidhooks_t* hid_hooks);
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_get_mute(ref hid_hooks hidhooks);

        //int hid_hooks_set_audioenabled(pmag_hidhooks_t* hid_hooks, int enabled);
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_set_audioenabled(ref hid_hooks hidhooks, int enabled);

        //int hid_hooks_set_presence_indicator
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_set_presence_indicator(ref hid_hooks hidhooks, int color);

        //int hid_hooks_set_ringer(pmag_hidhooks_t* hid_hooks, int enable);
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_set_ringer(ref hid_hooks hidhooks, int enable);

        //int hid_hooks_set_mute(pmag_hidhooks_t* hid_hooks, int enable);
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_set_mute(ref hid_hooks hidhooks, int enable);

        //int hid_hooks_set_messagewaiting(pmag_hidhooks_t* hid_hooks, int enable);
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_set_messagewaiting(ref hid_hooks hidhooks, int enable);

        //int hid_hooks_set_sendcalls(pmag_hidhooks_t* hid_hooks, int enable);
        [DllImport("amsiptools.dll")]
        private static extern int hid_hooks_set_sendcalls(ref hid_hooks hidhooks, int enable);

        /// <summary>
        /// A single struct shared by every hid_hooks wrapper and passed by reference each time.
        /// Whatever native code writes into it during one call is still there for the next. It is
        /// private, so callers reach it only through these wrappers.
        /// </summary>
        private static hid_hooks _hidHooks = new hid_hooks();

        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the catch block receive corrupted-state
        /// exceptions such as access violations from the native call, which .NET Framework
        /// otherwise does not deliver to managed catch blocks. Such an exception is logged and -1
        /// is returned. A successful call writes no trace line.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        public static int HidHooksGetEvents()
        {
            int i = -1;
            try
            {
                i = hid_hooks_get_events(ref _hidHooks);
            }
            catch (Exception e) { e.Log("HidHooksGetEvents"); }

            return i;
        }

        /// <summary>
        /// There is no try block and no trace line: the native result or exception goes straight to
        /// the caller.
        /// </summary>
        public static int HidHooksStart()
        {
            return hid_hooks_start(ref _hidHooks);
        }

        /// <summary>
        /// There is no try block, so an exception from hid_hooks_stop reaches the caller before
        /// anything is traced.
        /// </summary>
        public static int HidHooksStop()
        {
            int i = hid_hooks_stop(ref _hidHooks);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", "", ""
                , string.Format("hid_hooks_stop() Result: {0}", i));

            return i;
        }

        /// <summary>
        /// Passes the shared struct, then returns and traces the native result.
        /// </summary>
        public static int HidHookGetAudioEnabled()
        {
            int i = hid_hooks_get_audioenabled(ref _hidHooks);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("hid_hooks_get_audioenabled() Result: {0}", i));


            return i;
        }



        /// <summary>
        /// Same shape as HidHookGetAudioEnabled, calling hid_hooks_get_mute instead.
        /// </summary>
        public static int HidHooksGetMute()
        {
            int i = hid_hooks_get_mute(ref _hidHooks);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("hid_hooks_get_mute() Result: {0}", i));

            return i;
        }

        /// <summary>
        /// enabled is passed unchanged along with the shared struct.
        /// </summary>
        public static int HidHooksSetAudioEnabled(int enabled)
        {
            int i = hid_hooks_set_audioenabled(ref _hidHooks, enabled);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("hid_hooks_set_audioenabled({0}) Result: {1}", enabled, i));


            return i;
        }

        /// <summary>
        /// color is passed as an int, unchanged.
        /// </summary>
        public static int HidHooksSetPresenceIndicator(int color)
        {
            int i = hid_hooks_set_presence_indicator(ref _hidHooks, color);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("hid_hooks_set_presence_indicator({0}) Result: {1}", color, i));


            return i;
        }

        /// <summary>
        /// Unlike the neighbouring setters, this one catches and logs an exception and then reports
        /// -1.
        /// </summary>
        public static int HidHooksSetRinger(int enable)
        {
            int i = -1;
            try
            {

                i = hid_hooks_set_ringer(ref _hidHooks, enable);
            }
            catch (Exception ex) { ex.Log("HidHooksSetRinger"); }
            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("hid_hooks_set_ringer({0}) Result: {1}", enable, i));

            return i;
        }

        /// <summary>
        /// There is no try block; enable is passed unchanged.
        /// </summary>
        public static int HidHooksSetMute(int enable)
        {
            int i = hid_hooks_set_mute(ref _hidHooks, enable);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("hid_hooks_set_mute({0}) Result: {1}", enable, i));

            return i;
        }

        /// <summary>
        /// Same shape as HidHooksSetMute, calling hid_hooks_set_messagewaiting instead.
        /// </summary>
        public static int HidHooksSetMessageWaiting(int enable)
        {
            int i = hid_hooks_set_messagewaiting(ref _hidHooks, enable);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("hid_hooks_set_messagewaiting({0}) Result: {1}", enable, i));

            return i;
        }

        /// <summary>
        /// Same shape as HidHooksSetMute, calling hid_hooks_set_sendcalls instead.
        /// </summary>
        public static int HidHooksSetSendcalls(int enable)
        {
            int i = hid_hooks_set_sendcalls(ref _hidHooks, enable);

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("hid_hooks_set_sendcalls({0}) Result: {1}", enable, i));


            return i;
        }

        /// <summary>
        /// The native result is only traced. The method returns the string field itself, whatever
        /// that result was.
        /// </summary>
        public static string HddGuidGet()
        {
            am_hdd_guid hddguid = new am_hdd_guid();
            int i = -1;
            try
            {
                i = hdd_guid_get(ref hddguid);
            }
            catch (Exception ex) { ex.Log("HddGuidGet"); }

            TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
                , "->", ""
                , string.Format("hdd_guid_get () Result: {0}", i));


            // On a failure or an exception this is the field as new am_hdd_guid left it, because
            // nothing else writes to it.
            return hddguid.volume_guid;
        }

		[DllImport("amsip.dll")]
		private static extern int am_session_get_udpftp_bandwidth(int did, ref am_bandwidth_stats band_stats);

		/// <summary>
		/// There is no try block, so an exception reaches the caller. band_stats is filled through
		/// the reference.
		/// </summary>
		public static int SessionGetUdpftpBandwidth(int did, ref am_bandwidth_stats band_stats)
		{
			int i = am_session_get_udpftp_bandwidth(did, ref band_stats);

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_session_get_udpftp_bandwidth ({0}, am_bandwidth_stats) Result: {1}", did, i));

			return i;
		}


		// int am_session_file_info   (int cid, int did, am_fileinfo * file_info);
		[DllImport("amsip.dll")]
		private static extern int am_session_file_info(int cid, int did, ref am_fileinfo file_info);

		/// <summary>
		/// file_info is filled through the reference and logged after the call.
		/// </summary>
		public static int SessionFileInfo(int cid, int did, ref am_fileinfo file_info)
		{
			int i = -1;
			try
			{ i = am_session_file_info(cid, did, ref file_info); }
			catch (Exception ex) { ex.Log("SessionFileInfo"); }

			// file_info is formatted through its ToString, so the trace shows its type name unless
			// that type overrides ToString.
			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_session_file_info ({0}, {1}, {2}) Result: {3}", cid, did, file_info, i));

			return i;
		}

		//int am_session_stop_transfer (int cid, int did);
		[DllImport("amsip.dll")]
		private static extern int am_session_stop_transfer(int cid, int did);

		/// <summary>
		/// cid and did are passed unchanged. There is no try block.
		/// </summary>
		public static int SessionStopTransfer(int cid, int did)
		{
			int i = am_session_stop_transfer(cid, did);

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_session_stop_transfer ({0}, {1}) Result: {2}", cid, did, i));

			return i;
		}

		//int am_session_send_file   (int cid, int did, char *filename, char* filename_short);
		[DllImport("amsip.dll")]
		private static extern int am_session_send_file(int cid, int did, IntPtr filename, IntPtr filename_short);

		/// <summary>
		/// Both file names follow StringToPtr rules and are released after the call returns.
		/// </summary>
		public static int SessionSendFile(int cid, int did, string filename, string filename_short)
		{
			int i = -1;
			try
			{ i = am_session_send_file(cid, did, StringToPtr(filename), StringToPtr(filename_short)); FreePinned(); }
			catch (Exception ex) { ex.Log("SessionSendFile"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_session_send_file ({0}, {1}, {2}, {3}) Result: {4}", cid, did, filename, filename_short, i));

			return i;
		}

		//int am_session_receive_file   (int cid, int did, char *filename);
		[DllImport("amsip.dll")]
		private static extern int am_session_receive_file(int cid, int did, IntPtr filename);

		/// <summary>
		/// The target file name follows StringToPtr rules; cid and did are passed unchanged.
		/// </summary>
		public static int SessionReceiveFile(int cid, int did, string filename)
		{
			int i = -1;
			try
			{ i = am_session_receive_file(cid, did, StringToPtr(filename)); FreePinned(); }
			catch (Exception ex) { ex.Log("SessionReceiveFile"); }

			TraceLog.WriteLine(i >= 0 ? LogMessageType.Debug : LogMessageType.Error
				, "->", ""
				, string.Format("am_session_receive_file ({0}, {1}, {2}) Result: {3}", cid, did, filename, i));

			return i;
		}

		// utility function
		public static IntPtr StringToPtr(string text)
        {
            // Null and empty both become IntPtr.Zero, so native code cannot tell them apart, and
            // nothing is pinned for them.
            if (string.IsNullOrEmpty(text))
                return IntPtr.Zero;

            // The text is handed over as zero-terminated UTF-8 bytes. The native functions take char
            // pointers, and a .NET string is UTF-16.
            var bytes = System.Text.Encoding.UTF8.GetBytes(text + "\0");
            // The byte array is pinned so the garbage collector cannot move it while native code
            // reads through the returned address. The handle is kept until FreePinned releases it.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            // The list is created on first use on each thread. A [ThreadStatic] field with an
            // inline initializer would get its value only on the first thread that runs the static
            // initializer.
            if (_pinned == null)
                _pinned = new System.Collections.Generic.List<GCHandle>();
            _pinned.Add(handle);
            // The address stays valid only until FreePinned runs on the same thread. Calls on
            // other threads pin into their own lists and do not affect this one.
            return handle.AddrOfPinnedObject();
        }

        /// <summary>
        /// Buffers pinned by StringToPtr on this thread and not yet released.
        /// </summary>
        [ThreadStatic]
        private static System.Collections.Generic.List<GCHandle> _pinned;

        /// <summary>
        /// Releases the buffers StringToPtr pinned on this thread; called once the native call that
        /// reads them has returned.
        /// </summary>
        private static void FreePinned()
        {
            // A thread that never pinned anything has no list, and there is nothing to do.
            if (_pinned == null)
                return;
            // Every handle is freed and the list is emptied but kept, so the next StringToPtr on
            // this thread reuses it.
            foreach (var handle in _pinned)
                handle.Free();
            _pinned.Clear();
        }

        /// <summary>
        /// Counts bytes up to the first zero, copies them and decodes them as UTF-8. For example,
        /// the bytes 'h', 'i', 0 give a length of 2 and the string "hi", and a zero first byte
        /// gives an empty string. ptr must point at zero-terminated memory.
        /// </summary>
        public static string PtrToString(IntPtr ptr)
        {
            /* Find the length of the string */
            int len = 0;
            // A byte is unsigned, so this test fails only at the zero terminator.
            while(Marshal.ReadByte(ptr, len) > 0)
            {
                len++;
            }

            /* Copy those bytes into a managed array */
            byte[] array = new byte[len];
            Marshal.Copy(ptr, array, 0, len);

            /* Convert the managed array into a UTF8-encoded string */
            return System.Text.Encoding.UTF8.GetString(array);

        }

        /// <summary>
        /// Trims at the first NUL so fixed-size native buffers become normal strings.
        /// </summary>
        public static string GetString(byte[] array)
        {
            // The whole array is decoded first and then cut at the first NUL, so any bytes after
            // the terminator are decoded and dropped.
            string ret = System.Text.Encoding.UTF8.GetString(array);
            int i = ret.IndexOf("\0");
            // For example, "abc\0\0\0" becomes "abc", and an empty buffer "\0\0\0" becomes "".
            if (i >= 0)
                ret = ret.Substring(0, i);
            return ret;
        }

        #endregion
    }
}
