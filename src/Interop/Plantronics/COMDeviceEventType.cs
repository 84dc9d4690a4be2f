/*
 * Declares the COM device event kinds: unknown, then a button press and a state change for each of
 * headset, base and ATD, numbered 0 to 6 in declaration order.
 */
namespace Interop.Plantronics
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [Guid("870689EC-3BD8-33FE-924D-77841FF30ACA"), CompilerGenerated, TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.COMDeviceEventType")]
    public enum COMDeviceEventType
    {
        DeviceEventType_Unknown,
        DeviceEventType_HeadsetButtonPressed,
        DeviceEventType_HeadsetStateChanged,
        DeviceEventType_BaseButtonPressed,
        DeviceEventType_BaseStateChanged,
        DeviceEventType_ATDButtonPressed,
        DeviceEventType_ATDStateChanged
    }
}
