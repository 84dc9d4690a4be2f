/*
 * Bundles tunnel connection settings for native code into one flat block: the tunnel endpoint and
 * its integer flags, an HTTP proxy with credentials, and certificate material given either as file
 * paths or as inline text with separate length and count fields. Every string is marshalled inline
 * as a fixed-size ANSI buffer, so the block is large (38,760 bytes of string buffers alone), and
 * longer values are cut to fit.
 */
using System.Runtime.InteropServices;

namespace PrireRex.Amsip
{
    /// <summary>
    /// Sequential layout places fields in declaration order, so order and buffer sizes must match
    /// the native definition exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AM_OPTION_TSC_DESCRIPTION
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string tunnel_ip;

        public int tunnel_port;
        public int tunnel_redundancy;
        public int tunnel_lb;
        public int tunnel_log;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
		public string tunnel_pcap;

		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
		public string tunnel_transport;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string http_proxy_ip;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string http_proxy_username;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string http_proxy_password;

        public int http_proxy_port;

        public int buffering;
        public int max_connections;

        public int auth_disable;
        public int read_from_file;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string ca_file;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string cert_file;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string private_key_file;

        /// <summary>
        /// Inline certificate text that goes with cert_len and cert_count below; anything beyond
        /// the 16000-byte buffer is truncated by the marshaller.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16000)]
        public string cert;

        public int cert_len;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16000)]
        public string ca;

        public int ca_len;
        public int ca_count;
        public int cert_count;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3000)]
        public string private_key;

        public int private_key_len;
    }
}
