/*
 * Gives the handler signature for base events, which receive one COMBaseEventArgs marshalled
 * across COM as an interface pointer.
 */
namespace Interop.Plantronics
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [CompilerGenerated, TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMBaseEvents_onBaseEventReceivedEventHandler")]
    public delegate void ICOMBaseEvents_onBaseEventReceivedEventHandler([In, MarshalAs(UnmanagedType.Interface)] COMBaseEventArgs args);
}
