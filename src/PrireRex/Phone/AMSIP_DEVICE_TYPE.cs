/*
 * Enumerates three device kinds: input, output and camera.
 */
using PrireRex.Amsip;

namespace PrireRex.Phone
{
    using Microsoft.Win32;

    public enum AMSIP_DEVICE_TYPE
    {
        INPUT,
        OUTPUT,
        CAMERA
    }
}
