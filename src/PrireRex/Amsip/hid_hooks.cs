/*
 * Four pointer-sized values passed to native code as one block, in declared order.
 */
using System;
using System.Runtime.InteropServices;

namespace PrireRex.Amsip
{

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct hid_hooks
    {
        public IntPtr a;
        public IntPtr b;
        public IntPtr c;
        public IntPtr d;
    }
}
