/*
 * Checks that once a headset device is hooked, only its button presses raise the call events, and
 * that an incoming call rings only that device. The handlers are attached before Init and detached
 * in finally because the events are static and would otherwise keep firing into later tests.
 */
using Headsets;
using PrireRex.Phone;
using Xunit;

namespace PrireRex.Tests
{
    public class HeadsetTests
    {
        [Fact]
        public void OnlyTheSelectedProvidersButtonsReachAmsipHid()
        {
            int accepted = 0;
            bool? muted = null;
            AmsipHid.HidCallHandler onAccept = () => accepted++;
            AmsipHid.HidCallMuteHandler onMute = value => muted = value;
            AmsipHid.OnCallAccept += onAccept;
            AmsipHid.OnCallMute += onMute;
            try
            {
                AmsipHid.Init();
                AmsipHid.HookDeviceChange(JabraSdk.Device.Id);

                JabraSdk.Device.Press(HeadsetButton.Answer);
                PlantronicsSdk.Device.Press(HeadsetButton.Answer);
                // There are two Answer presses, one from each provider, yet the count must be one,
                // because the press from the device that wasn't hooked is dropped.
                Assert.Equal(1, accepted);

                JabraSdk.Device.Press(HeadsetButton.Mute);
                Assert.True(muted);

                AmsipHid.CallIncomming();
                Assert.True(JabraSdk.Device.IsRinging);
                Assert.False(PlantronicsSdk.Device.IsRinging);
            }
            finally
            {
                AmsipHid.OnCallAccept -= onAccept;
                AmsipHid.OnCallMute -= onMute;
            }
        }
    }
}
