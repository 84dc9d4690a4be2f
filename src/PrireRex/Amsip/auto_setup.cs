/*
 * Carries account, proxy and firewall settings to native code as fixed 256-byte ANSI byte arrays
 * alongside integer ports and flags. Each array must hold exactly 256 elements when marshalled.
 */
using System.Runtime.InteropServices;

namespace PrireRex.Amsip
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct auto_setup
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] sip_identity;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] sip_password;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] sip_realm;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] sip_proxy;

        public int sip_proxy_port;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] firewall_ip;

        public int firewall_port;

        public int firewall_type; // 0:none, 1:stun, 2:nat, 3:symetriv NAT-server
        public int sip_test;
    };
}
