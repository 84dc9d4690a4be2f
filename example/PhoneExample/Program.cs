/*
 * A console phone that sets one account from the arguments, runs each typed command as one library
 * call and prints every library event on its own line. Main sets the static library options and
 * attaches the event handlers. Only then does it hand over the account and call Init, Register and
 * AskForEvents, so events raised during start-up are already printed. Commands share three fields:
 * _calls, which Keep fills both from placed calls and from OnCallNew; _transfer, the latest file
 * transfer, which Watch sets; and the _frames counter used to thin out video frame lines.
 */
using PrireRex;
using PrireRex.Phone;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrireRex.Example
{
    /// <summary>
    /// A console phone: one account from the arguments, each typed command one library call, and
    /// every event the library raises printed on a line of its own.
    /// usage: PhoneExample.exe number password [registrar] [display name]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Lock object used only by Print.
        /// </summary>
        private static readonly object _print = new object();

        /// <summary>
        /// Every output line, from the command loop or from an event handler, goes through this
        /// lock so two writers cannot mix their text within one line.
        /// </summary>
        private static void Print(string text)
        {
            lock (_print)
                Console.WriteLine(text);
        }

        public static int Main(string[] args)
        {
            // Number and password are required; without them the usage text goes to standard error
            // and the exit code is 2.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PhoneExample.exe number password [registrar] [display name]");
                return 2;
            }
            string number = args[0];
            string registrar = args.Length > 2 ? args[2] : "127.0.0.1:5960";
            string displayName = args.Length > 3 ? args[3] : number;

            // These static options are set before Init reads the settings.
            AmsipPhone.MaxAudioCalls = 4;
            AmsipPhone.DTMFMode = Call_DTMF_Type.INBAND_RFC2833.ToString();
            AmsipPhone.Voicemail = "800";
            AmsipPhone.HoldBeforeTransfer = false;
            AmsipSound.SetRecordingDevice(string.Empty);
            AmsipSound.SetPlaybackDevice(string.Empty);
            AmsipSound.SetRingerDevice(string.Empty);
            AmsipPhone.CTIPort = int.Parse(registrar.Split(':').Last()) + 1;
            AmsipPhone.CTIOwnerNumber = number;
            AmsipPhone.CTIUser = number;
            AmsipPhone.CTIPwd = args[1];
            // Handlers go on before the account list, Init and Register, so no start-up event is
            // missed.
            Subscribe();

            // Each number gets its own settings folder under the temp path. CreateDirectory leaves
            // an existing folder as it is.
            string settings = Path.Combine(Path.GetTempPath(), "prirerex-phone-" + number);
            Directory.CreateDirectory(settings);
            // The feature and features commands look these codes up by Name in the "main" list.
            var features = new List<FeatureCode> { new FeatureCode("main", "dnd", "*446", "#446"), new FeatureCode("main", "cfu", "*21", "#21") };
            // The "main" key given here is the one the feature commands pass to FeatureCodeGet and
            // FeatureCodeChange.
            var account = new AmsipPhone.AccountInfo("main", true, displayName, number, args[1], number, registrar, "", "", "", 3600, features, "800");
            AmsipPhone.ChangeAccountList(new List<AmsipPhone.AccountInfo> { account });
            AmsipPhone.Init(settings, AppDomain.CurrentDomain.BaseDirectory);
            AmsipPhone.Register();
            AmsipPhone.AskForEvents();
            AmsipHid.Init();
            Print("ready: type help for the commands");

            // The loop ends at end of input, when ReadLine returns null, or at a line whose first
            // word is quit.
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Runs of spaces count as one separator, so "call   100" yields the two words call
                // and 100.
                string[] word = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (word.Length == 0)
                    continue;
                if (word[0] == "quit")
                    break;
                // Any exception from a command is printed as failed and the loop goes on. Examples
                // are a missing word (IndexOutOfRangeException) or a non-numeric id
                // (FormatException).
                try
                {
                    Print("> " + word[0] + ": " + Run(word));
                }
                catch (Exception ex)
                {
                    Print("> " + word[0] + " failed: " + ex.Message);
                }
            }
            AmsipPhone.Dispose();
            System.Threading.Thread.Sleep(1000);
            return 0;
        }

        /// <summary>
        /// Parses the word at index as a number. A missing or non-numeric word throws, and Main
        /// prints that as a failure.
        /// </summary>
        private static int Id(string[] word, int index)
        {
            return int.Parse(word[index]);
        }

        /// <summary>
        /// Maps the first word to one library call and returns a value for Main to print after the
        /// command name. A null result prints nothing after the colon.
        /// </summary>
        private static object Run(string[] word)
        {
            switch (word[0])
            {
                // Keep records the Call under its cid and returns that cid, or null when no call
                // was started.
                case "call": return Keep(AmsipCalls.InitiateCall(false, word[1]));
                case "videocall": return Keep(AmsipCalls.InitiateCall(true, word[1]));
                case "answervideo": return AmsipCalls.Accept(true, Id(word, 1), true);
                // With a cid this accepts that call; without one it accepts the latest incoming
                // call.
                case "answer": return word.Length > 1 ? AmsipCalls.Accept(false, Id(word, 1), true) : AmsipCalls.AcceptLatestIncomingCall();
                case "hangup": return AmsipCalls.Hangup(Id(word, 1));
                case "hold": return AmsipCalls.Hold(Id(word, 1), true, false);
                case "unhold": return AmsipCalls.Hold(Id(word, 1), false, true);
                // The toggle is on unless the second word is exactly off; conferencehold and
                // rejectsecond follow the same rule.
                case "holdfirst": return AmsipCalls.HoldFirst(word.Length < 2 || word[1] != "off");
                case "conference": return AmsipCalls.Conference(Id(word, 1));
                case "conferencehold": return AmsipCalls.HoldAllInConference(word.Length < 2 || word[1] != "off");
                // Passes the HoldBeforeTransfer option, which Main sets to false.
                case "forward": return AmsipCalls.Forward(Id(word, 1), word[2], AmsipPhone.HoldBeforeTransfer);
                case "transfer": return AmsipCalls.Refered(Id(word, 1), Id(word, 2));
                case "tovoicemail": return AmsipCalls.ReferedToVoice(Id(word, 1));
                case "mute": AmsipCalls.Mute(Id(word, 1)); return true;
                case "unmute": AmsipCalls.Unmute(Id(word, 1)); return true;
                case "dtmf":
                    // Each character of the third word is sent as its own DTMF digit, so "dtmf 3
                    // 12#" sends 1, 2 and #.
                    foreach (char digit in word[2])
                        AmsipCalls.SendDtmf(Id(word, 1), digit);
                    return true;
                case "rejectsecond": AmsipPhone.RejectSecondCall = word.Length < 2 || word[1] != "off"; return AmsipPhone.RejectSecondCall;
                // Without a number the option is set to the empty string.
                case "forwardsecond": AmsipPhone.ForwardSecondCallTo = word.Length > 1 ? word[1] : string.Empty; return AmsipPhone.ForwardSecondCallTo;
                case "calls": return AmsipCalls.GetAllCallsCount() + " calls, " + AmsipCalls.GetConnectedCallsCount() + " connected";
                case "register": AmsipPhone.Register(); return true;
                case "unregister": AmsipPhone.Unregister(); return true;
                // Words after the number are joined back with single spaces. The chat type "T140"
                // is the same one chatclose resolves against.
                case "chat": return AmsipChats.SendMessage("T140", word[1], string.Join(" ", word.Skip(2)));
                case "chatclose": return AmsipChats.Close("T140", AmsipChats.ResolveURI("T140", word[1]));
                case "chattypes": return string.Join(", ", AmsipChats.GetChatTypes());
                // Watch makes this transfer the current one and returns its cid, or false when
                // SendFile gave null.
                case "sendfile": return Watch(AmsipFileTransfer.SendFile(word[1], word[2]));
                // acceptfile, declinefile and cancelfile act on _transfer, the last file sent or
                // offered. Before any transfer it is null, and the command fails with an
                // exception.
                case "acceptfile": AmsipFileTransfer.Accept(_transfer, word[1]); return _transfer.TransferFileInfo.Name;
                case "declinefile": AmsipFileTransfer.Decline(_transfer); return true;
                case "cancelfile": AmsipFileTransfer.Cancel(_transfer); return true;
                case "features": return string.Join(", ", AmsipPhone.FeatureCodeGet("main").Select(f => f.Name + " (" + f.Label + ")"));
                case "feature":
                    // The named code's IsOn is set from the third word, where anything but on
                    // means off, and then written back with FeatureCodeChange.
                    FeatureCode feature = AmsipPhone.FeatureCodeGet("main").Find(f => f.Name == word[1]);
                    feature.IsOn = word[2] == "on";
                    AmsipPhone.FeatureCodeChange("main", feature);
                    return feature.IsOn;
                case "featureinit": AmsipPhone.FeatureCodeSendInit(); return true;
                case "video": AmsipCalls.Video(Id(word, 1), word[2] == "on"); return true;
                // Only calls that Keep recorded can be found here. An unknown cid throws
                // KeyNotFoundException.
                case "videoconnected": return AmsipCalls.VideoConnected(_calls[Id(word, 1)].Did);
                // Camera names may contain spaces, so all remaining words are joined back.
                case "camera": AmsipVideo.CamDevice = string.Join(" ", word.Skip(1)); return AmsipVideo.CamDevice;
                case "cameras": return string.Join(", ", AmsipVideo.CameraDevices.Select(d => d.Name));
                // ReInit applies the new video setting; bandwidth and videocodecs do the same.
                case "resolution": AmsipVideo.Resolution = word[1]; AmsipVideo.ReInit(); return AmsipVideo.Resolution;
                case "bandwidth": AmsipVideo.UpBandwidth = Id(word, 1); AmsipVideo.DownBandwidth = Id(word, 2); AmsipVideo.ReInit(); return true;
                // Codecs are given comma-separated without spaces, for example "a,b" becomes the
                // list a, b.
                case "videocodecs": AmsipVideo.VideoCodecPrios = word[1].Split(',').ToList(); AmsipVideo.ReInit(); return true;
                case "show": AmsipVideo.Show(word[1] == "on"); return true;
                case "record": return AmsipCalls.RecordingStart(Id(word, 1), word[2]);
                case "stoprecord": return AmsipCalls.RecordingStop(Id(word, 1), word.Length > 2 && word[2] == "delete");
                case "devices":
                    return "in: " + string.Join(", ", AmsipSound.RecordingDevices().Select(d => d.DisplayName)) +
                        "; out: " + string.Join(", ", AmsipSound.PlaybackDevices().Select(d => d.DisplayName));
                // The && chain stops at the first setter that returns false, so later devices stay
                // unchanged and the result is false.
                case "selectdevices": return AmsipSound.SetRecordingDevice(word[1]) && AmsipSound.SetPlaybackDevice(word[2]) && AmsipSound.SetRingerDevice(word[3]);
                case "volume":
                    // rec sets the recording volume and play the playback volume; any other word
                    // sets the ringer volume.
                    if (word[1] == "rec") AmsipSound.ChangeCallVolumeRecording(Id(word, 2));
                    else if (word[1] == "play") AmsipSound.ChangeCallVolumePlayback(Id(word, 2));
                    else AmsipSound.ChangeCallVolumeRinger(Id(word, 2));
                    return true;
                case "volumes": return AmsipSound.GetInVolume() + " " + AmsipSound.GetPlaybackVolume() + " " + AmsipSound.GetRingerVolume();
                case "ringer": AmsipSound.RingerInWavFile = word[1]; AmsipSound.RingerOutWavFile = word[2]; return true;
                case "codec": AmsipSound.SetAudioCodecPrio(Id(word, 1), word[2]); return true;
                case "echo": return AmsipSound.SetUseEchoCanceller(word[1] == "on");
                case "rate": return AmsipSound.SetRate(Id(word, 1));
                case "noise": return AmsipSound.SetReduceBackgroundNoise(word[1] == "on");
                case "headsets": return string.Join(", ", AmsipHid.HookDeviceList().Keys);
                case "headset": AmsipHid.HookDeviceChange(word[1]); return word[1];
                case "press":
                    // jabra picks the Jabra device and any other word the Plantronics one. The
                    // button name is parsed ignoring case, and an unknown name throws.
                    var headset = word[1] == "jabra" ? Headsets.JabraSdk.Device : Headsets.PlantronicsSdk.Device;
                    headset.Press((Headsets.HeadsetButton)Enum.Parse(typeof(Headsets.HeadsetButton), word[2], true));
                    return "ringing " + headset.IsRinging + ", in call " + headset.IsInCall + ", muted " + headset.IsMuted;
                // on selects CTI calls and any other word selects AUDIO.
                case "cti": AmsipCalls.DefaultCallType = word[1] == "on" ? DefaultCallType.CTI : DefaultCallType.AUDIO; return AmsipCalls.DefaultCallType;
                case "machineid": return AmsipProtection.GetHDDGuid();
                // Counts the log entries of each ResultLogType since DateTime.MinValue, so every
                // stored entry is counted.
                case "log": return string.Join(", ", Enum.GetValues(typeof(ResultLogType)).Cast<ResultLogType>().Select(t => t + " " + TraceLog.GetDat(DateTime.MinValue, t).Count));
                case "accounts": return string.Join(", ", AmsipPhone.Accounts().Select(a => a.ID + " " + a.RegisterState + (a.IsError ? " error" : "")));
                case "help":
                    return "call N, answer [cid], hangup cid, hold cid, unhold cid, holdfirst [off], conference cid, conferencehold [off], " +
                        "forward cid N, transfer cid cid, tovoicemail cid, mute cid, unmute cid, dtmf cid digits, rejectsecond [off], " +
                        "forwardsecond [N], calls, register, unregister, accounts, chat N text, chatclose N, chattypes, sendfile N path, " +
                        "answervideo cid, acceptfile folder, declinefile, cancelfile, features, feature name on|off, featureinit, videocall N, video cid on|off, " +
                        "videoconnected cid, camera name, cameras, resolution qcif|cif|vga|hd, bandwidth up down, videocodecs a,b, show on|off, " +
                        "record cid folder, stoprecord cid [delete], devices, selectdevices in out ring, volume rec|play|ring N, volumes, " +
                        "ringer in.wav out.wav, codec index name, echo on|off, rate N, noise on|off, headsets, headset id, " +
                        "press jabra|plantronics answer|hangup|mute, cti on|off, machineid, log, quit";
            }
            // Reached only when no case matched the first word.
            return "unknown command";
        }

        /// <summary>
        /// The latest transfer. Every sendfile, including a failed one, and every offered file
        /// replace it.
        /// </summary>
        private static PrireRex.FileTransfer.SipFileTransfer _transfer;
        /// <summary>
        /// Counts every video frame callback; it is used to print one frame in ten.
        /// </summary>
        private static int _frames;
        /// <summary>
        /// Calls by cid, for commands that need a Call object rather than a cid. Nothing in this
        /// class removes an entry.
        /// </summary>
        private static readonly Dictionary<int, Call> _calls = new Dictionary<int, Call>();

        /// <summary>
        /// A null call returns null and leaves the map alone. A cid that comes again replaces the
        /// earlier Call.
        /// </summary>
        private static object Keep(Call call)
        {
            if (call == null)
                return null;
            _calls[call.Cid] = call;
            return call.Cid;
        }

        /// <summary>
        /// _transfer is set before the null check, so a failed send clears the previous transfer.
        /// Each transfer gets print handlers for progress, completion and cancellation.
        /// </summary>
        private static object Watch(PrireRex.FileTransfer.SipFileTransfer transfer)
        {
            _transfer = transfer;
            if (transfer == null)
                return false;
            transfer.OnProgressTransfer += percent => Print("event FileProgress " + percent);
            transfer.OnCompleteFileTransfer += t => Print("event FileComplete " + t.TransferFileInfo.FullName);
            transfer.OnCancel += reason => Print("event FileCancel " + reason);
            return transfer.Cid;
        }

        private static void Subscribe()
        {
            // Echoed messages are skipped, and only messages with echo false are printed.
            AmsipChats.OnChatMessage += (id, messageId, message, echo, type) => { if (!echo) Print("event ChatMessage " + id + " " + message); };
            AmsipChats.OnChatResponse += (uri, messageId, type) => Print("event ChatResponse " + uri);
            AmsipChats.OnChatClose += (chat, direction, reason, type) => Print("event ChatClose " + chat.InviteUri + " " + reason);
            // Watch makes the offered file current before it is printed, so acceptfile or
            // declinefile typed next acts on it.
            AmsipFileTransfer.OnFileTransferOffered += transfer =>
            {
                Watch(transfer);
                Print("event FileOffered " + transfer.TransferFileInfo.Name + " " + transfer.TransferFileSize + " from " + transfer.Contact.SipUriUser);
            };
            AmsipSound.OnRecorded += (uuid, number, file) => Print("event Recorded " + number.SipUriUser + " " + file);
            AmsipVideo.OnVideoShow += enable => Print("event VideoShow " + enable);
            AmsipHid.OnHidDeviceChanged += () => Print("event HeadsetsChanged " + string.Join(", ", AmsipHid.HookDeviceList().Values));
            TraceLog.OnAppStop += (message, stack) => Print("event AppStop " + message);
            AmsipVideo.OnVideoCallback += (pin, width, height, format, size, data) =>
            {
                // The counter is raised before the test, so frames 1, 11, 21 and so on are
                // printed.
                if (++_frames % 10 == 1)
                    Print("event VideoFrame " + width + "x" + height + " format " + format + " size " + size);
            };
            AmsipPresence.OnChangeOwnStatus += status => Print("event OwnStatus " + status);
            AmsipPresence.OnChangeStatus += (address, status) => Print("event Status " + address.SipUriUser + " " + status);
            AmsipPresence.OnVoiceMail += (available, newCount, total) => Print("event VoiceMail " + available + " " + newCount + "/" + total);
            AmsipPhone.OnLiveStateChanged += state => Print("event LiveState " + state);
            AmsipPhone.OnError += ex => Print("event Error " + ex.Message);
            AmsipPhone.OnRegistrarChanged += registrar => Print("event Registrar " + registrar);
            AmsipPhone.OnMainAccountChanged += (list, name, number) => Print("event MainAccount " + name + " " + number);
            AmsipPhone.OnAccountStateChanged += list =>
            {
                foreach (var account in list)
                    Print("event AccountState " + account.ID + " " + account.RegisterState + (account.IsError ? " error" : "") + " " + account.Reason);
            };
            AmsipPhone.OnFeatureCodeChanged += (id, feature) => Print("event FeatureCodeChanged " + id + " " + feature.Name + " " + feature.IsOn);
            // This handler is attached before the printing one, so the call is already in _calls
            // when its CallNew line appears.
            AmsipCalls.OnCallNew += (call, reinvite) => Keep(call);
            AmsipCalls.OnCallNew += (call, reinvite) => Print("event CallNew cid=" + call.Cid + " from=" + call.RemotePart.SipUriUser + " video=" + call.IsVideo);
            AmsipCalls.OnCallStatus += (cid, uuid, video, direction, status, media, infos, reason, local) =>
                Print("event CallStatus cid=" + cid + " " + direction + " " + status + " reason=" + reason);
            AmsipCalls.OnCallUpdate += (oldCid, newCid, direction, remote, local) => Print("event CallUpdate cid=" + oldCid + " newcid=" + newCid + " remote=" + remote);
            AmsipCalls.OnCallHold += (call, hold) => Print("event CallHold cid=" + call.Cid + " " + hold);
            AmsipCalls.OnCallHoldRemote += (call, hold) => Print("event CallHoldRemote cid=" + call.Cid + " " + hold);
            AmsipCalls.OnCallChangeVideo += (call, enable) => Print("event CallChangeVideo cid=" + call.Cid + " " + enable);
            AmsipCalls.OnCallActive += (uuid, cid) => Print("event CallActive cid=" + cid);
            AmsipCalls.OnCallMuteChange += (call, muted) => Print("event CallMute cid=" + call.Cid + " " + muted);
            AmsipCalls.OnCallOpenCalls += count => Print("event OpenCalls " + count);
            // Line breaks in the notification body become spaces, so each notification stays on a
            // single output line.
            AmsipCalls.OnSipNotify += (sender, e) => Print("event SipNotify " + e.Event + " " + e.ContentType + " " + e.NotificationBody.Replace("\r\n", " ").Trim());
            AmsipCalls.OnFailure += (sender, e) => Print("event Failure " + e.Reason + " feature=" + e.IsFeatureToggle);
            AmsipCalls.OnRemotePartUpdate += (sender, e) => Print("event RemotePartUpdate cid=" + e.CallId + " " + e.RemotePart);
        }
    }
}
