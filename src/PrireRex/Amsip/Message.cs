/*
 * Defines the blocks that native code fills with file-transfer progress, message details, single
 * header values, body parts and disk volume identifiers. Most text fields are fixed-length byte
 * arrays rather than strings. Callers decode those as ANSI bytes themselves, and any array passed
 * to native code must have exactly the declared length. am_header and am_hdd_guid use ByValTStr
 * strings instead, which the marshaller converts and truncates to fit their inline buffers.
 */
using System;
using System.Runtime.InteropServices;

namespace PrireRex.Amsip
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_fileinfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] filename;

        public int file_size;
        public int bytes_sent;
        public int bytes_received;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_messageinfo
    {
        public int answer_code;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public byte[] method;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] reason;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] target;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] from;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] to;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] contact;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] call_id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_header
    {
        public int index;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string val;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_bodyinfo
    {
        public int index;
        public int content_length;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] content_type;

        /// <summary>
        /// This is a raw native pointer, so the body bytes are not part of this struct and have to
        /// be read through it, for example with Marshal.Copy.
        /// </summary>
        public IntPtr attachment;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct am_hdd_guid
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string volume_name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string volume_physicalname;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 22)]
        public string volume_serial;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 42)]
        public string volume_guid;
    }
}
