/*
 * Drives chat, file transfer, presence, voicemail and feature codes of the in-process phone
 * against the far phone, then asserts on the text lines that both sides log. Each test first takes
 * a Mark on the near log and on the far log. WaitFor then only looks at lines written after that
 * point, so lines from earlier tests can't satisfy a wait. The tests share one PhoneFixture, so
 * any state a test changes, such as the voicemail address, is restored in finally.
 */
using System;
using System.IO;
using System.Linq;
using PrireRex.FileTransfer;
using PrireRex.Phone;
using Xunit;

namespace PrireRex.Tests
{
    /// <summary>
    /// Chat, file transfer, presence, voicemail and feature codes between this process's phone
    /// (201) and the far-end example phone (202) through the PBX stand-in.
    /// </summary>
    [Collection("phone")]
    public class MessagingTests
    {
        /// <summary>
        /// The shared fixture. Its Log receives this process's phone events, and Far.Log receives
        /// the far process's output.
        /// </summary>
        private readonly PhoneFixture f;

        public MessagingTests(PhoneFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void ChatDeliversBothWaysWithResponsesAndClosesOnBothSides()
        {
            string far = "sip:202@" + f.Registrar, near = "sip:201@" + f.Registrar;
            Assert.Contains("T140", AmsipChats.GetChatTypes());
            Assert.Equal(far, AmsipChats.ResolveURI("T140", "202"));

            int mark = f.Log.Mark, farMark = f.Far.Log.Mark;
            Assert.Equal(far, AmsipChats.SendMessage("T140", "202", "hello"));
            f.Far.Log.WaitFor(farMark, "ChatMessage " + near + " hello");
            f.Log.WaitFor(mark, "ChatResponse " + far);
            f.Far.Send("chat 201 back again");
            f.Log.WaitFor(mark, "ChatMessage " + far + " back again");
            AmsipChats.SendMessage("T140", "202", "second");
            f.Far.Log.WaitFor(farMark, "ChatMessage " + near + " second");

            Assert.True(AmsipChats.Close("T140", far));
            f.Log.WaitFor(mark, "ChatClose " + far);
            f.Far.Log.WaitFor(farMark, "ChatClose " + near);
            // With an empty number no URI is resolved, and SendMessage returns string.Empty.
            Assert.Equal(string.Empty, AmsipChats.SendMessage("T140", "", "to nobody"));
        }

        /// <summary>
        /// Writes size pseudo-random bytes to a new temp file. Seeding Random with size makes the
        /// content repeatable for a given size, and the GUID name keeps files from different calls
        /// apart.
        /// </summary>
        private static string TempFile(int size)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            var bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Turns the transfer's progress, completion and cancel events into log lines prefixed with
        /// name, so WaitFor can tell several transfers in one test apart.
        /// </summary>
        private void Watch(SipFileTransfer transfer, string name)
        {
            transfer.OnProgressTransfer += percent => f.Log.Add(name + " progress " + percent);
            transfer.OnCompleteFileTransfer += t => f.Log.Add(name + " complete");
            transfer.OnCancel += reason => f.Log.Add(name + " cancel " + reason);
        }

        [Fact]
        public void FileIsOfferedAcceptedAndArrivesWhole()
        {
            string file = TempFile(200000), folder = Path.Combine(f.Settings, Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            int mark = f.Log.Mark, farMark = f.Far.Log.Mark;
            // The far phone logs the offer as file name, byte size and sender number; 200000 here
            // matches TempFile(200000).
            Watch(AmsipFileTransfer.SendFile("202", file), "sent");
            f.Far.Log.WaitFor(farMark, "FileOffered " + Path.GetFileName(file) + " 200000 from 201");
            f.Far.Send("acceptfile " + folder);
            f.Log.WaitFor(mark, "sent progress 100");
            f.Log.WaitFor(mark, "sent complete");
            f.Far.Log.WaitFor(farMark, "FileComplete");
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(folder, Path.GetFileName(file))));
        }

        [Fact]
        public void DecliningOrCancellingMidwayEndsBothSides()
        {
            int mark = f.Log.Mark, farMark = f.Far.Log.Mark;
            Watch(AmsipFileTransfer.SendFile("202", TempFile(1000)), "declined");
            f.Far.Log.WaitFor(farMark, "FileOffered");
            f.Far.Send("declinefile");
            // The cancel handler logs "declined cancel " plus the reason, and the test expects the
            // reason to print as cancel.
            f.Log.WaitFor(mark, "declined cancel cancel");

            farMark = f.Far.Log.Mark;
            // A 3,000,000-byte file keeps the transfer running long enough to cancel it after the
            // first far-side progress line.
            SipFileTransfer transfer = AmsipFileTransfer.SendFile("202", TempFile(3000000));
            Watch(transfer, "cancelled");
            f.Far.Log.WaitFor(farMark, "FileOffered");
            f.Far.Send("acceptfile " + f.Settings);
            f.Far.Log.WaitFor(farMark, "FileProgress");
            AmsipFileTransfer.Cancel(transfer);
            f.Log.WaitFor(mark, "cancelled cancel cancel");
            f.Far.Log.WaitFor(farMark, "FileCancel cancel");
            // mark still dates from the start of the test, so this checks that no completion was
            // ever logged for the cancelled transfer.
            Assert.False(f.Log.Has(mark, "cancelled complete"));
        }

        [Fact]
        public void PresenceShowsTheFarSideGoingOfflineAndBack()
        {
            int mark = f.Log.Mark;
            AmsipPhone.AskForEvents();
            // AskForEvents has to come before the wait. 202 is reported ONLINE because the fixture
            // only finishes once the far phone is registered.
            f.Log.WaitFor(mark, "Status 202 ONLINE");
            // A new mark, so the earlier ONLINE line can't satisfy the wait that follows the far
            // phone's re-registration.
            mark = f.Log.Mark;
            f.Far.Send("unregister");
            f.Log.WaitFor(mark, "Status 202 OFFLINE");
            f.Far.Send("register");
            f.Log.WaitFor(mark, "Status 202 ONLINE");
        }

        [Fact]
        public void VoicemailCountsArriveOnlyWithAVoicemailAddress()
        {
            string voicemail = AmsipPhone.Voicemail;
            int mark = f.Log.Mark;
            AmsipPhone.AskForEvents();
            // Counts are logged as new/total, so this expects 2 new messages out of 5 with the
            // voicemail address 800 that the fixture sets.
            f.Log.WaitFor(mark, "VoiceMail True 2/5");
            try
            {
                AmsipPhone.Voicemail = string.Empty;
                mark = f.Log.Mark;
                AmsipPhone.AskForEvents();
                // The feature states come after the voicemail counts on the same subscriptions.
                f.Log.WaitFor(mark, "Features 446=");
                Assert.False(f.Log.Has(mark, "VoiceMail"));
            }
            finally
            {
                // Restores the address so that later tests on the shared fixture still receive
                // voicemail events.
                AmsipPhone.Voicemail = voicemail;
            }
        }

        [Fact]
        public void FeatureCodesSwitchAtThePbxWithDoNotDisturbAndARefusedCodeFails()
        {
            AmsipPhone.FeatureCodeSendInit();
            FeatureCode dnd = AmsipPhone.FeatureCodeGet("main").Single(c => c.Name == "dnd");
            Assert.Equal("Do not disturb", dnd.Label);
            int mark = f.Log.Mark;
            dnd.IsOn = true;
            AmsipPhone.FeatureCodeChange("main", dnd);
            f.Log.WaitFor(mark, "FeatureCodeChanged main dnd True");
            // Switching dnd on is expected to show up as own presence status DND, and switching it
            // off as ONLINE.
            f.Log.WaitFor(mark, "OwnStatus DND");
            dnd.IsOn = false;
            AmsipPhone.FeatureCodeChange("main", dnd);
            f.Log.WaitFor(mark, "FeatureCodeChanged main dnd False");
            f.Log.WaitFor(mark, "OwnStatus ONLINE");

            // The fixture's account defines only the dnd code, so this code is refused, and the
            // failure must be flagged as a feature toggle.
            AmsipPhone.FeatureCodeChange("main", new FeatureCode("main", "unknown", "*77", "#77") { IsOn = true });
            f.Log.WaitFor(mark, "Failure", "feature=True");
        }
    }
}
