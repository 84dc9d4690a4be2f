/*
 * Drives the phone's static call and registration API end to end against far phones 202 and 203
 * and the PBX, using the shared PhoneFixture. Before each action a test takes a log mark, and then
 * waits only for lines written after it, so older output cannot satisfy the wait. Far-side cids
 * are parsed out of log lines. After each test, CallTests hangs up every call left over. Tests
 * that change phone-wide settings (second-call handling, accounts, plug-in folder, protocol)
 * restore them in finally blocks, so later tests again find main account 201 registered.
 */
using System;
using System.Linq;
using Headsets;
using PrireRex.Phone;
using Xunit;

namespace PrireRex.Tests
{
    /// <summary>
    /// Calls between this process's phone (201) and far-end example phones (202, 203) through the
    /// PBX stand-in.
    /// </summary>
    [Collection("phone")]
    public class CallTests : IDisposable
    {
        private readonly PhoneFixture f;

        public CallTests(PhoneFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Every call a test leaves is hung up, so the next one starts with none.
        /// </summary>
        public void Dispose()
        {
            // Reads AmsipCalls' private static call list through reflection. The loop runs over a
            // copy, so it does not depend on whether Hangup changes the list.
            var calls = (System.Collections.Generic.List<Call>)typeof(AmsipCalls).GetField("_callList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            foreach (Call call in calls.ToArray())
                AmsipCalls.Hangup(call.Cid);
            // Gives the hangups 300 ms before the next test takes its marks.
            System.Threading.Thread.Sleep(300);
        }

        /// <summary>
        /// The second far phone, 203, used where two far sides are needed.
        /// </summary>
        private FarPhone Third
        {
            get { return f.Third; }
        }

        /// <summary>
        /// This phone calls far, far answers; returns this phone's cid and far's.
        /// </summary>
        private Tuple<int, int> Connected(FarPhone far, string number)
        {
            // Both marks are taken before dialling so that this call's CallNew and CONNECTED lines
            // fall after them.
            int mark = f.Log.Mark, farMark = far.Log.Mark;
            int cid = AmsipCalls.InitiateCall(false, number).Cid;
            // The far phone's own cid for the new call, read from its CallNew line.
            int farCid = far.Cid(farMark, "CallNew");
            far.Send("answer " + farCid);
            f.Log.WaitFor(mark, "cid=" + cid + " OUTGOING CONNECTED");
            return Tuple.Create(cid, farCid);
        }

        /// <summary>
        /// far calls this phone; returns this phone's cid once it is offered.
        /// </summary>
        private int Offered(FarPhone far)
        {
            int mark = f.Log.Mark;
            far.Send("call 201");
            string line = f.Log.WaitFor(mark, "CallNew");
            // Takes the text after the first '=' up to the next space. For a line such as "CallNew
            // cid=7 from=202" that gives "7".
            return int.Parse(line.Split('=')[1].Split(' ')[0]);
        }

        [Fact]
        public void OutgoingCallRingsConnectsSendsTheDigitsAfterACommaAndEndsFromTheFarSide()
        {
            int mark = f.Log.Mark, farMark = f.Far.Log.Mark;
            // The dial plan of the settings path drops the leading 0.
            int cid = AmsipCalls.InitiateCall(false, "0202,,5").Cid;
            f.Log.WaitFor(mark, "cid=" + cid + " OUTGOING PROCEEDING");
            f.Log.WaitFor(mark, "cid=" + cid + " OUTGOING RINGING");
            // The from=201 filter makes sure the far line belongs to this phone's call.
            int farCid = f.Far.Cid(farMark, "CallNew", "from=201");
            f.Far.Send("answer " + farCid);
            f.Log.WaitFor(mark, "cid=" + cid + " OUTGOING CONNECTED");
            // The digit after the commas reaches the far side as an INFO signal only once the call
            // is connected.
            f.Far.Log.WaitFor(farMark, "SipNotify INFO", "Signal=5");
            f.Far.Send("hangup " + farCid);
            f.Log.WaitFor(mark, "cid=" + cid + " OUTGOING DISCONNECTED reason=RELEASED");
        }

        [Fact]
        public void IncomingCallIsAcceptedAndHungUpHere()
        {
            int farMark = f.Far.Log.Mark;
            int cid = Offered(f.Far);
            Assert.True(AmsipCalls.Accept(false, cid, true));
            f.Far.Log.WaitFor(farMark, "OUTGOING CONNECTED");
            Assert.True(AmsipCalls.Hangup(cid));
            f.Far.Log.WaitFor(farMark, "OUTGOING DISCONNECTED reason=RELEASED");
        }

        [Fact]
        public void AcceptLatestIncomingCallAnswersTheOfferedCall()
        {
            int farMark = f.Far.Log.Mark, mark = f.Log.Mark;
            int cid = Offered(f.Far);
            Assert.True(AmsipCalls.AcceptLatestIncomingCall());
            int farCid = f.Far.Cid(farMark, "OUTGOING CONNECTED");
            f.Far.Send("hangup " + farCid);
            f.Log.WaitFor(mark, "cid=" + cid + " INCOMING DISCONNECTED reason=RELEASED");
        }

        [Fact]
        public void OfferedCallIsRejectedHereAndMissedWhenTheCallerGivesUp()
        {
            int farMark = f.Far.Log.Mark;
            // Hanging up a call that is still offered shows on the caller's side as REJECTED, not
            // RELEASED.
            Assert.True(AmsipCalls.Hangup(Offered(f.Far)));
            f.Far.Log.WaitFor(farMark, "OUTGOING DISCONNECTED reason=REJECTED");

            int mark = f.Log.Mark;
            // The far phone's reply to "call" ends with its cid, which is needed to hang up before
            // this phone answers.
            string farCid = f.Far.Send("call 201").Split(' ').Last();
            f.Log.WaitFor(mark, "CallNew");
            f.Far.Send("hangup " + farCid);
            // A caller that gives up before an answer leaves a MISSED entry for 202.
            f.Log.WaitFor(mark, "CallInfo 202 MISSED");
        }

        [Fact]
        public void SecondCallIsRejectedWithRejectSecondCallOrForwardedWithForwardSecondCallTo()
        {
            // Selects the Plantronics headset so that the in-call flag can be checked after the
            // second call is rejected.
            AmsipHid.HookDeviceChange(PlantronicsSdk.Device.Id);
            Connected(f.Far, "202");
            Assert.True(AmsipCalls.Hangup(Offered(Third)));
            // Rejecting the second call does not clear the headset's in-call state for the first
            // call.
            Assert.True(PlantronicsSdk.Device.IsInCall);

            int mark = f.Log.Mark, thirdMark = Third.Log.Mark;
            AmsipPhone.RejectSecondCall = true;
            try
            {
                Third.Send("call 201");
                Third.Log.WaitFor(thirdMark, "OUTGOING DISCONNECTED reason=REJECTED");
                // RejectSecondCall stays true here, and the call is still forwarded to 800, so the
                // forward target wins when both are set.
                AmsipPhone.ForwardSecondCallTo = "800";
                thirdMark = Third.Log.Mark;
                Third.Send("call 201");
                // The value after the second '=' of this CallUpdate line is used as the cid to
                // hang up.
                string update = Third.Log.WaitFor(thirdMark, "CallUpdate", "remote=800");
                Third.Log.WaitFor(thirdMark, "OUTGOING CONNECTED");
                Third.Send("hangup " + update.Split('=')[2].Split(' ')[0]);
                // Neither second call was offered to this phone.
                Assert.False(f.Log.Has(mark, "CallNew"));
            }
            finally
            {
                AmsipPhone.RejectSecondCall = false;
                AmsipPhone.ForwardSecondCallTo = string.Empty;
            }
        }

        [Fact]
        public void CallToAnUnknownNumberFails()
        {
            int mark = f.Log.Mark;
            // The PBX knows no 299, so the call ends with WRONG_NUMBER.
            int cid = AmsipCalls.InitiateCall(false, "299").Cid;
            f.Log.WaitFor(mark, "cid=" + cid + " OUTGOING DISCONNECTED reason=WRONG_NUMBER");
        }

        [Fact]
        public void HoldAndHoldFirstAreSeenOnTheFarSide()
        {
            var call = Connected(f.Far, "202");
            int farMark = f.Far.Log.Mark;
            AmsipCalls.Hold(call.Item1, true, false);
            f.Far.Log.WaitFor(farMark, "CallHoldRemote cid=" + call.Item2 + " True");
            // A new mark before each step is needed, because the later True wait would otherwise
            // match the first True line.
            farMark = f.Far.Log.Mark;
            AmsipCalls.Hold(call.Item1, false, true);
            f.Far.Log.WaitFor(farMark, "CallHoldRemote cid=" + call.Item2 + " False");
            farMark = f.Far.Log.Mark;
            AmsipCalls.HoldFirst(true);
            f.Far.Log.WaitFor(farMark, "CallHoldRemote cid=" + call.Item2 + " True");
            farMark = f.Far.Log.Mark;
            AmsipCalls.HoldFirst(false);
            f.Far.Log.WaitFor(farMark, "CallHoldRemote cid=" + call.Item2 + " False");
        }

        [Fact]
        public void ConferenceTakesTheHeldCallBackAndHoldsAllMembers()
        {
            var first = Connected(f.Far, "202");
            int farMark = f.Far.Log.Mark;
            var second = Connected(Third, "203");
            // Connecting the second call puts the first far side on hold.
            f.Far.Log.WaitFor(farMark, "CallHoldRemote cid=" + first.Item2 + " True");

            farMark = f.Far.Log.Mark;
            Assert.True(AmsipCalls.Conference(second.Item1));
            f.Far.Log.WaitFor(farMark, "CallHoldRemote cid=" + first.Item2 + " False");

            farMark = f.Far.Log.Mark;
            int thirdMark = Third.Log.Mark;
            AmsipCalls.HoldAllInConference(true);
            f.Far.Log.WaitFor(farMark, "CallHoldRemote cid=" + first.Item2 + " True");
            Third.Log.WaitFor(thirdMark, "CallHoldRemote cid=" + second.Item2 + " True");
            // Only the second call is hung up here; Dispose ends the first.
            AmsipCalls.Hangup(second.Item1);
        }

        [Fact]
        public void ForwardWhileRingingRedirectsTheCaller()
        {
            int farMark = f.Far.Log.Mark, mark = f.Log.Mark;
            int cid = Offered(f.Far);
            Assert.True(AmsipCalls.Forward(cid, "800", false));
            f.Far.Log.WaitFor(farMark, "CallUpdate", "remote=800");
            f.Far.Log.WaitFor(farMark, "OUTGOING CONNECTED");
            f.Log.WaitFor(mark, "cid=" + cid + " INCOMING DISCONNECTED");
            // The far cid comes from the CallUpdate line written after the redirect.
            f.Far.Send("hangup " + f.Far.Cid(farMark, "CallUpdate").ToString());
        }

        [Fact]
        public void ForwardOfAConnectedCallTransfersTheFarSide()
        {
            var call = Connected(f.Far, "202");
            int farMark = f.Far.Log.Mark, mark = f.Log.Mark;
            Assert.True(AmsipCalls.Forward(call.Item1, "800", false));
            string update = f.Far.Log.WaitFor(farMark, "CallUpdate cid=" + call.Item2, "remote=800");
            // After the transfer, this phone's leg to 202 ends as RELEASED.
            f.Log.WaitFor(mark, "cid=" + call.Item1 + " OUTGOING DISCONNECTED reason=RELEASED");
            f.Far.Send("hangup " + update.Split('=')[2].Split(' ')[0]);
        }

        [Fact]
        public void AttendedTransferJoinsTheTwoFarSides()
        {
            var first = Connected(f.Far, "202");
            var second = Connected(Third, "203");
            int farMark = f.Far.Log.Mark, thirdMark = Third.Log.Mark, mark = f.Log.Mark;
            Assert.True(AmsipCalls.Refered(first.Item1, second.Item1));
            // The hold re-INVITE a quick transfer leaves queued goes out just after the REFER and
            // crosses the far side's BYE.
            AmsipPhone.Hold(true, first.Item1, string.Empty);
            // 202's existing call is updated to point at 203.
            string update = f.Far.Log.WaitFor(farMark, "CallUpdate cid=" + first.Item2, "remote=203");
            Third.Log.WaitFor(thirdMark, "CallUpdate cid=" + second.Item2);
            f.Log.WaitFor(mark, "cid=" + first.Item1 + " OUTGOING DISCONNECTED");
            f.Log.WaitFor(mark, "cid=" + second.Item1 + " OUTGOING DISCONNECTED");
            // Both of this phone's legs are gone after the transfer.
            Assert.Equal(0, AmsipCalls.GetAllCallsCount());
            // The far side got an update, not a new call.
            Assert.False(f.Far.Log.Has(farMark, "CallNew"));
            f.Far.Send("hangup " + update.Split('=')[2].Split(' ')[0]);
        }

        [Fact]
        public void ReferedToVoiceSendsTheFarSideToVoicemail()
        {
            var call = Connected(f.Far, "202");
            int farMark = f.Far.Log.Mark;
            Assert.True(AmsipCalls.ReferedToVoice(call.Item1));
            // Voicemail is reached as remote 800 in the far phone's CallUpdate.
            string update = f.Far.Log.WaitFor(farMark, "CallUpdate cid=" + call.Item2, "remote=800");
            f.Far.Send("hangup " + update.Split('=')[2].Split(' ')[0]);
        }

        [Fact]
        public void MuteReachesTheHeadsetAndDtmfTheFarSide()
        {
            // Init comes before the selection; Mute and Unmute then show on the selected Jabra
            // device.
            AmsipHid.Init();
            AmsipHid.HookDeviceChange(JabraSdk.Device.Id);
            var call = Connected(f.Far, "202");
            AmsipCalls.Mute(call.Item1);
            Assert.True(JabraSdk.Device.IsMuted);
            AmsipCalls.Unmute(call.Item1);
            Assert.False(JabraSdk.Device.IsMuted);

            int farMark = f.Far.Log.Mark;
            AmsipCalls.SendDtmf(call.Item1, '7');
            // A single DTMF digit arrives as an INFO signal with the same digit.
            f.Far.Log.WaitFor(farMark, "SipNotify INFO", "Signal=7");
        }
    }

    /// <summary>
    /// Has no Dispose, so each test that changes accounts re-registers 201 itself.
    /// </summary>
    [Collection("phone")]
    public class RegistrationTests
    {
        private readonly PhoneFixture f;

        public RegistrationTests(PhoneFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void ExamplePhoneStartsAndStops()
        {
            using (var phone = new FarPhone("204", "secret204", f.Registrar))
            {
                // A new FarPhone has a fresh log, so waiting from mark 0 covers its whole
                // start-up.
                phone.Log.WaitFor(0, "LiveState REGISTER");
                phone.Log.WaitFor(0, "LiveState REGISTERED");
                int mark = phone.Log.Mark;
                Assert.True(phone.Quit());
                phone.Log.WaitFor(mark, "LiveState RESET");
            }
        }

        [Fact]
        public void RefusedOrUnreachableRegistrarGivesTheErrorState()
        {
            using (var refused = new FarPhone("204", "wrong", f.Registrar))
            using (var unreachable = new FarPhone("204", "secret204", "192.0.2.1:5060"))
            {
                refused.Log.WaitFor(0, "AccountState main FAILURE_LOGIN error");
                unreachable.Log.WaitFor(0, "AccountState main FAILURE_CONNECTION error");
            }
        }

        [Fact]
        public void TwoAccountsRegisterUnregisterAndTheMainOneChanges()
        {
            try
            {
                int mark = f.Log.Mark;
                // 201 is the main account and 204 gets the id acc204, as the AccountState lines
                // show.
                f.RegisterOnly(f.Account("201", true), f.Account("204", false));
                f.Log.WaitFor(mark, "AccountState acc204 SUCCESS ok");
                f.Log.WaitFor(mark, "AccountState main SUCCESS ok");

                mark = f.Log.Mark;
                AmsipPhone.ChangeMainAccount("acc204");
                f.Log.WaitFor(mark, "MainAccount 204");
                // The account list shows the new main flag after the change.
                Assert.True(AmsipPhone.Accounts().Single(a => a.ID == "acc204").IsMainAccount);

                mark = f.Log.Mark;
                AmsipPhone.Unregister();
                f.Log.WaitFor(mark, "AccountState main UNREGISTERED ok");
                f.Log.WaitFor(mark, "AccountState acc204 UNREGISTERED ok");
                // With all accounts unregistered, the own status becomes OFFLINE.
                f.Log.WaitFor(mark, "OwnStatus OFFLINE");

                // An unregister while unregistered is dropped, and the next one still goes out.
                AmsipPhone.Unregister();
                // The second unregister gets time to be dropped before the mark, so it cannot mask
                // the next register.
                System.Threading.Thread.Sleep(1000);
                mark = f.Log.Mark;
                AmsipPhone.Register();
                f.Log.WaitFor(mark, "AccountState main SUCCESS ok");
                mark = f.Log.Mark;
                AmsipPhone.Unregister();
                f.Log.WaitFor(mark, "AccountState main UNREGISTERED ok");

                // An empty account list leaves nothing to register.
                f.RegisterOnly();
                // Polls up to 100 times, 50 ms apart (about 5 s), because the account list empties
                // asynchronously.
                for (int i = 0; i < 100 && AmsipPhone.Accounts().Length > 0; i++)
                    System.Threading.Thread.Sleep(50);
                Assert.Empty(AmsipPhone.Accounts());
            }
            finally
            {
                int mark = f.Log.Mark;
                f.RegisterOnly(f.Account("201", true));
                f.Log.WaitFor(mark, "AccountState main SUCCESS ok");
            }
        }

        [Fact]
        public void InitWithoutThePbxPlugInLeavesThePhoneUninitialisedUntilAnInitFindsIt()
        {
            string noPlugIns = System.IO.Path.Combine(f.Settings, "no-plug-ins");
            System.IO.Directory.CreateDirectory(noPlugIns);
            try
            {
                AmsipPhone.Init(f.Settings, noPlugIns);
                // Waits up to about 5 s for initialisation to drop.
                for (int i = 0; i < 100 && AmsipPhone.IsInitialized; i++)
                    System.Threading.Thread.Sleep(50);
                Assert.False(AmsipPhone.IsInitialized);
            }
            finally
            {
                int mark = f.Log.Mark;
                // The test's base directory holds the PBX plug-in, so this Init succeeds and the
                // registration comes back.
                AmsipPhone.Init(f.Settings, AppDomain.CurrentDomain.BaseDirectory);
                AmsipPhone.Register();
                f.Log.WaitFor(mark, "AccountState main SUCCESS ok");
            }
        }

        [Fact]
        public void RegisterFailoverChangesTheProtocolOnce()
        {
            string protocol = AmsipPhone.Protocol;
            try
            {
                AmsipPhone.RegisterFailoverChangeProtocol = true;
                AmsipPhone.Protocol = "UDP";
                int mark = f.Log.Mark;
                // Over UDP to a registrar that does not answer, the registration fails with
                // FAILURE_CONNECTION.
                f.RegisterOnly(f.Account("201", true, registrar: "192.0.2.1:5060"));
                f.Log.WaitFor(mark, "AccountState main FAILURE_CONNECTION error");
                // The failover switched the protocol from UDP to TCP.
                Assert.Equal("TCP", AmsipPhone.Protocol);
            }
            finally
            {
                AmsipPhone.RegisterFailoverChangeProtocol = false;
                AmsipPhone.Protocol = protocol;
                int mark = f.Log.Mark;
                f.RegisterOnly(f.Account("201", true));
                f.Log.WaitFor(mark, "AccountState main SUCCESS ok");
            }
        }
    }
}
