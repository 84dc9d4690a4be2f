/*
 * Header name and value are marshalled as pointers to separate null-terminated ANSI strings, not
 * as inline buffers.
 */
using System.Runtime.InteropServices;

namespace PrireRex.Amsip
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct osip_header
    {
        [MarshalAs(UnmanagedType.LPStr)] public string hname;

        [MarshalAs(UnmanagedType.LPStr)] public string hvalue;
    };
}
