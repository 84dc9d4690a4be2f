/*
 * Holds one ring-tone value, RingTone_Unknown (0), made equivalent to the COM enum of that name by
 * TypeIdentifier.
 */
namespace Interop.Plantronics
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("7FE9141C-95BC-4C47-A08A-D2A7E71175BF"), CompilerGenerated, TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.CallRingTone")]
    public enum CallRingTone
    {
        RingTone_Unknown
    }
}
