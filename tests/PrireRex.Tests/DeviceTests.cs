/*
 * Exercises the phone's video, recording, sound, headset, CTI and machine-id functions against far
 * phone 202. Effects are checked in this phone's log, the far phone's log, the PBX log, files on
 * disk and the headset objects. Dispose hangs up the first connected call after each test. Until
 * polls a condition up to 100 times, 50 ms apart, and fails the test if it never holds. Several
 * tests restore the settings they change in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Headsets;
using PrireRex.Phone;
using Xunit;

namespace PrireRex.Tests
{
    /// <summary>
    /// Video, recording, sound, headsets, CTI, machine id and log through the phone's public
    /// classes; the far-end example phone (202) shows what reached its engine.
    /// </summary>
    [Collection("phone")]
    public class DeviceTests : IDisposable
    {
        private readonly PhoneFixture f;

        public DeviceTests(PhoneFixture fixture)
        {
            f = fixture;
        }

        public void Dispose()
        {
            AmsipCalls.HangupFirstConnectedCall();
            Thread.Sleep(300);
        }

        /// <summary>
        /// The far phone answers with the command word passed in, followed by its cid for the call.
        /// </summary>
        private Call Connected(string farAnswer)
        {
            int mark = f.Log.Mark, farMark = f.Far.Log.Mark;
            Call call = AmsipCalls.InitiateCall(false, "202");
            f.Far.Send(farAnswer + " " + f.Far.Cid(farMark, "CallNew"));
            f.Log.WaitFor(mark, "cid=" + call.Cid + " OUTGOING CONNECTED");
            return call;
        }

        private static void Until(Func<bool> condition)
        {
            // The condition is checked once before any sleep, so a condition that already holds
            // passes at once.
            bool done = condition();
            for (int i = 0; i < 100 && !done; i++)
            {
                Thread.Sleep(50);
                done = condition();
            }
            Assert.True(done);
        }

        [Fact]
        public void VideoSwitchesOnTheFarSideAndFramesOfTheChosenSizeArrive()
        {
            AmsipVideo.Resolution = "qcif";
            AmsipVideo.ReInit();
            Call call = null;
            // Captures the offered Call, which later supplies the cid for Accept and the did for
            // VideoConnected.
            AmsipCalls.CallNewHandler offered = (c, reinvite) => call = c;
            AmsipCalls.OnCallNew += offered;
            int mark = f.Log.Mark, farMark = f.Far.Log.Mark;
            try
            {
                f.Far.Send("videocall 201");
                f.Log.WaitFor(mark, "CallNew");
            }
            finally
            {
                // Removed in finally so the handler does not stay on the static event for later
                // tests.
                AmsipCalls.OnCallNew -= offered;
            }
            int cid = call.Cid;
            Assert.True(AmsipCalls.Accept(true, cid, true));
            int farCid = f.Far.Cid(farMark, "OUTGOING CONNECTED");
            // Because of the qcif resolution, each frame is 176x144. 38016 is 176 × 144 × 3 / 2.
            f.Log.WaitFor(mark, "VideoFrame 176x144 format 2 size 38016");
            int did = call.Did;
            Until(() => AmsipCalls.VideoConnected(did));

            farMark = f.Far.Log.Mark;
            AmsipCalls.Video(cid, false);
            f.Far.Log.WaitFor(farMark, "REINVITE: isVideo:False");
            // Video is reported as disconnected only some time after the re-INVITE, so this is
            // polled.
            Until(() => !AmsipCalls.VideoConnected(did));
            AmsipCalls.Video(cid, true);
            f.Far.Log.WaitFor(farMark, "CallChangeVideo cid=" + farCid + " True");
        }

        [Fact]
        public void CameraBandwidthAndVideoCodecOrderReachTheEngine()
        {
            int farMark = f.Far.Log.Mark;
            f.Far.Send("camera Stand-in camera");
            f.Far.Log.WaitFor(farMark, "amsip stand-in: camera 1,");
            // Puts the far phone back on the camera it used before.
            f.Far.Send("camera Static picture");

            var prios = AmsipVideo.VideoCodecPrios;
            AmsipVideo.VideoCodecPrios = new System.Collections.Generic.List<string> { "VP8", "H264" };
            AmsipVideo.UpBandwidth = 512;
            AmsipVideo.ReInit();
            try
            {
                // ReInit applies the settings on a thread of its own and tells no one.
                Thread.Sleep(500);
                Call call = AmsipCalls.InitiateCall(true, "202");
                // The offer lists the video codecs in the order set and carries the up bandwidth
                // of 512.
                f.Far.Log.WaitFor(farMark, "offered m=video VP8 H264 b=512");
                AmsipCalls.Hangup(call.Cid);
            }
            finally
            {
                AmsipVideo.VideoCodecPrios = prios;
                AmsipVideo.ReInit();
            }
        }

        [Fact]
        public void RecordingLeavesAWavFileOrDeletesIt()
        {
            Call call = Connected("answer");
            string folder = Path.Combine(f.Settings, "recordings");
            int mark = f.Log.Mark;
            Assert.True(AmsipCalls.RecordingStart(call.Cid, folder));
            Thread.Sleep(200);
            Assert.True(AmsipCalls.RecordingStop(call.Cid, false));
            string line = f.Log.WaitFor(mark, "Recorded 202 ");
            // The Recorded line ends with the path of the file.
            byte[] wav = File.ReadAllBytes(line.Substring("Recorded 202 ".Length));
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            // A 44-byte header holds the data length at offset 40. For example, a 1044-byte file
            // must carry 1000 there.
            Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
            Assert.True(wav.Length > 44);

            mark = f.Log.Mark;
            Assert.True(AmsipCalls.RecordingStart(call.Cid, folder));
            Assert.True(AmsipCalls.RecordingStop(call.Cid, true));
            // The stop with true deleted the second recording, so only the first file is left.
            Assert.Single(Directory.GetFiles(folder));
            Assert.False(f.Log.Has(mark, "Recorded"));
        }

        [Fact]
        public void SoundDevicesAndVolumesAreSetAndReadBack()
        {
            Assert.Equal("Stand-in microphone", AmsipSound.RecordingDevices().Single().Name);
            Assert.Equal("Stand-in speaker", AmsipSound.PlaybackDevices().Single().Name);
            AmsipSound.SetRecordingDevice("microphone");
            AmsipSound.SetPlaybackDevice("speaker");
            AmsipSound.SetRingerDevice("speaker");
            AmsipSound.ChangeCallVolumeRecording(41);
            AmsipSound.ChangeCallVolumePlayback(52);
            AmsipSound.ChangeCallVolumeRinger(63);
            // The volumes read back asynchronously, so the three values are polled together.
            Until(() => AmsipSound.GetInVolume() == 41 && AmsipSound.GetPlaybackVolume() == 52 && AmsipSound.GetRingerVolume() == 63);
        }

        [Fact]
        public void CodecOrderEchoRateAndNoiseReachTheEngineAndRingersFollowTheCall()
        {
            int farMark = f.Far.Log.Mark;
            // Puts G722 first among the audio codecs; the far phone's offer line later shows it.
            AmsipSound.SetAudioCodecPrio(0, "G722");
            Thread.Sleep(600);
            f.Far.Send("echo on");
            f.Far.Send("rate 16000");
            f.Far.Send("noise on");
            f.Far.Log.WaitFor(farMark, "audio option 5014 = 1");
            f.Far.Log.WaitFor(farMark, "audio option 5000 = 16000");
            f.Far.Log.WaitFor(farMark, "audio option 5004 = -30");

            string ringer = Path.Combine(f.Settings, "ring.wav");
            // A small file that the far phone's ringer command takes as both of its paths.
            File.WriteAllBytes(ringer, new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F', 36, 0, 0, 0, (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
            f.Far.Send("ringer " + ringer + " " + ringer);
            Call call = AmsipCalls.InitiateCall(false, "202");
            f.Far.Log.WaitFor(farMark, "offered m=audio G722");
            // The ringer plays while the outgoing call rings at the far phone and stops when it
            // answers.
            f.Far.Log.WaitFor(farMark, "playing " + ringer);
            f.Far.Log.WaitFor(farMark, "headset ringer on");
            f.Far.Send("answer " + f.Far.Cid(farMark, "CallNew"));
            f.Far.Log.WaitFor(farMark, "stopped " + ringer);
            f.Far.Log.WaitFor(farMark, "headset ringer off");
            AmsipCalls.Hangup(call.Cid);
            f.Far.Log.WaitFor(farMark, "INCOMING DISCONNECTED");

            farMark = f.Far.Log.Mark;
            f.Far.Send("call 201");
            f.Far.Log.WaitFor(farMark, "playing " + ringer);
            // Polled, because this phone has an incoming call to accept only once it has been
            // offered.
            Until(() => AmsipCalls.AcceptLatestIncomingCall());
            f.Far.Log.WaitFor(farMark, "stopped " + ringer);
        }

        [Fact]
        public void TheSelectedHeadsetAnswersMutesAndHangsUpAndIsSignalled()
        {
            AmsipHid.Init();
            // Waits until both headsets are listed before one is selected.
            Until(() => AmsipHid.HookDeviceList().ContainsKey(JabraSdk.Device.Id) && AmsipHid.HookDeviceList().ContainsKey(PlantronicsSdk.Device.Id));
            AmsipHid.HookDeviceChange(PlantronicsSdk.Device.Id);
            int mark = f.Log.Mark, farMark = f.Far.Log.Mark;
            f.Far.Send("call 201");
            f.Log.WaitFor(mark, "CallNew");
            // The selected headset is flagged as ringing when the call is offered.
            Assert.True(PlantronicsSdk.Device.IsRinging);

            PlantronicsSdk.Device.Press(HeadsetButton.Answer);
            f.Far.Log.WaitFor(farMark, "OUTGOING CONNECTED");
            Assert.True(PlantronicsSdk.Device.IsInCall);
            // Answering clears ringing and sets in-call.
            Assert.False(PlantronicsSdk.Device.IsRinging);

            PlantronicsSdk.Device.Press(HeadsetButton.Mute);
            // The press toggles the headset's mute first, so the phone logs a CallMute with True.
            f.Log.WaitFor(mark, "CallMute", "True");
            PlantronicsSdk.Device.Press(HeadsetButton.HangUp);
            f.Far.Log.WaitFor(farMark, "OUTGOING DISCONNECTED reason=RELEASED");
            // Ending the call clears the headset's in-call flag.
            Assert.False(PlantronicsSdk.Device.IsInCall);
        }

        [Fact]
        public void CtiCallsGoToTheCallControllerAndWrongCredentialsAreRefused()
        {
            AmsipCalls.DefaultCallType = DefaultCallType.CTI;
            try
            {
                // Starts 1 ms early so that an error logged in the same clock tick still counts.
                DateTime start = DateTime.Now.AddMilliseconds(-1);
                // With CTI as the default call type, no Call object is returned. The refusal shows
                // only as a 401 error on CallNew in the trace log.
                Assert.Null(AmsipCalls.InitiateCall(false, "202"));
                Until(() => TraceLog.GetDat(start, ResultLogType.Error).Any(m => m.MethodeName == "CallNew" && m.ExceptionObject.Message.Contains("401")));
            }
            finally
            {
                AmsipCalls.DefaultCallType = DefaultCallType.AUDIO;
            }
            int mark = f.Pbx.Mark;
            f.Far.Send("cti on");
            f.Far.Send("call 201");
            // With CTI on, the far phone's call goes to the PBX's call controller.
            f.Pbx.WaitFor(mark, "CTI call from 202 to 201");
            f.Far.Send("cti off");
        }

        [Fact]
        public void MachineIdComesFromTheEngineOnceInitialised()
        {
            string machineId = File.ReadAllText("/etc/machine-id").Trim();
            // The 32 characters of the machine id are split at 8, 12, 16 and 20 and wrapped in
            // braces, in GUID form.
            Assert.Equal("{" + machineId.Substring(0, 8) + "-" + machineId.Substring(8, 4) + "-" + machineId.Substring(12, 4) + "-" + machineId.Substring(16, 4) + "-" + machineId.Substring(20, 12) + "}",
                AmsipProtection.GetHDDGuid());
            AmsipPhone.IsInitialized = false;
            try
            {
                // Without initialisation the id is empty; the finally block restores the flag for
                // later tests.
                Assert.Equal(string.Empty, AmsipProtection.GetHDDGuid());
            }
            finally
            {
                AmsipPhone.IsInitialized = true;
            }
        }
    }
}
