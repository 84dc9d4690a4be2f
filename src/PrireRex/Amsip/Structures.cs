/*
 * Declares what the managed side needs to exchange media and SIP settings with native code. This
 * covers two callback delegate types and an option enum. It also covers structs for voice
 * detection, jitter, gain, echo cancellation and video settings, codec descriptions, bandwidth
 * statistics, sound card and camera listings, a DNS cache entry, and a media type enum. Each
 * struct uses sequential layout with the ANSI character set. Fields therefore sit in native memory
 * in declaration order and must keep the same order and sizes as the native definitions.
 */
using System;
using System.Runtime.InteropServices;

namespace PrireRex.Amsip
{
    #region Callback

    public delegate void VideoCallbackHandler(int pin, int width, int height, int format, int size,
        byte[] iBuffer);

    /// <summary>
    /// Both pointers pass through untouched; the callee decides what userdata and arg point to.
    /// </summary>
    public delegate void MSFilterNotifyFunc(IntPtr userdata, uint id, IntPtr arg);

    #endregion

    #region Option

    /// <summary>
    /// Explicit values keep each member at the integer native code receives, even if members are
    /// reordered.
    /// </summary>
    public enum OptionType
    {
        AMSIP_OPTION_TLS_CHECK_CERTIFICATE = 0,
        AMSIP_OPTION_ENABLE_P_SESSION_TYPE = 1,
        AMSIP_OPTION_ENABLE_AUTOMATIC_RFC5168 = 2,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_option_audio_vad
    {
        public int enable;
        public int vad_prob_start;
        public int vad_prob_continue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_option_audio_jitter
    {
        public int mode;
        public int min_jitter_size;
        public int max_jitter_size;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_option_audio_agc
    {
        public int enable;
        public int agc_level;
        public int max_gain;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_option_audio_callback
    {
        public uint id;
        /// <summary>
        /// Marshalled as a native function pointer. The delegate instance must stay referenced from
        /// managed code for as long as native code may call it, or the garbage collector can
        /// reclaim it.
        /// </summary>
        public MSFilterNotifyFunc speex_pp_process;
        /// <summary>
        /// The native void pointer handed back to speex_pp_process.
        /// </summary>
        public IntPtr userdata;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_option_video_setup
    {
        public int enabled;
        public int screen_width;
        public int screen_height;
        public int background_colorR;
        public int background_colorG;
        public int background_colorB;
        public int camera;
        public int prefered_input_width;
        public int prefered_input_height;
        public int video_display_mode;
        public int mode_callback_format;
        /// <summary>
        /// Being pointer-sized, this field and selfview_windows_handle take 4 bytes in 32-bit and 8
        /// in 64-bit processes, which shifts the offsets of every later field between the two.
        /// </summary>
        public IntPtr windows_handle;
        public int selfview_enabled;
        public int selfview_screen_width;
        public int selfview_screen_height;
        public IntPtr selfview_windows_handle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_option_aec
    {
        public int enable;
        public int frame_size;
        public int tail_length;
        public int AecAutoMode;
        public int AecNLP;
        public int AecCNG;
        public int NS;
        public int AGC;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_option_webrtc_apm
    {
        public int enable;
        public int aec;
        public int aec_drift_compensation;
        public int aec_enable_metrics;
        public int aec_delay_logging;
        public int aec_suppression_level;
        public int aecm;
        public int aecm_comfort_noise;
        public int aecm_routing_mode;
        public int ns;
        public int ns_level;
        public int agc;
        public int agc_mode;
        public int agc_target_level_dbfs;
        public int agc_compression_gain_db;
        public int vad;
        public int high_pass_filter;
    }

    #endregion

    #region Codec and Format

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_codec_info
    {
        public int enable;
        /// <summary>
        /// Inline 64-byte ANSI buffer; longer codec names are cut to fit when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string name;
        public int payload;
        public int freq;
        public int mode;
        public int vbr;
        public int cng;
        public int vad;
        public int dtx;
    }

    #endregion

    #region Bandwidth stats
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_bandwidth_stats
    {
        public float upload_rate; // 上传带宽  bits per second ^=bps
        public float download_rate; // 下载带宽  bits per second ^=bps

        public int incoming_received; // 已经接收到的数据包的数量 
        public int incoming_expected; // 期望接收到的所有数据包的数量
        public int incoming_packetloss;
        public int incoming_outoftime;
        public int incoming_notplayed;
        public int incoming_discarded; // 抛弃的数据包
        public int outgoing_sent; // 所有已发送的数据包的数量

        public float incoming_average_jitter;

        public float rtcp_upload_rate; //RTCP控制报文 (流控制报文)
        public float rtcp_download_rate; //RTCP控制报文 (流控制报文)
        public float rtp_upload_rate; //RTP媒体报文 (数据载报文)
        public float rtp_download_rate; //RTP媒体报文 (数据载报文)
        public float other_upload_rate;
        public float other_download_rate;
        public float bad_download_rate;

        /// <summary>
        /// The reserved ints occupy the last 16 bytes. Dropping them would not move earlier fields,
        /// but it would shrink the block below the size native code writes into.
        /// </summary>
        public int reserved1;
        public int reserved2;
        public int reserved3;
        public int reserved4;
    };
    #endregion

    #region Audio

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_sndcard
    {
        public int card;

        /// <summary>
        /// Fixed 256-byte array; to read it as text, decode the bytes as ANSI and stop at the first
        /// zero byte.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] name;

        public uint capabilities;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] driver_type;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_camera
    {
        public int card;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] name;

        public uint capabilities;
    }

    #endregion

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_option_dns_cache
    {
        /// <summary>
        /// With CharSet.Ansi each char marshals as one byte, so this array occupies 1024 native
        /// bytes, not 2048, and must hold exactly 1024 elements when sent.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public char[] host;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public char[] ip;
    }

    /// <summary>
    /// Only AMSIP_MEDIA_NONE is explicit; the rest count up from 0, so AMSIP_MEDIA_AUDIO is 1 and
    /// AMSIP_MEDIA_UDPFTP is 4.
    /// </summary>
    public enum am_media_type
    {
        AMSIP_MEDIA_NONE = 0,
        AMSIP_MEDIA_AUDIO,
        AMSIP_MEDIA_VIDEO,
        AMSIP_MEDIA_TEXT,
        AMSIP_MEDIA_UDPFTP
    }
}
