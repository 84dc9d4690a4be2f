/*
 * Builds and tears down the environment that the phone tests share. It starts the PBX process on a
 * free loopback port, registers the in-process phone as 201 and launches an example phone process
 * as 202. Each event the in-process phone raises becomes a text line in Log. Each example phone's
 * stdout and stderr lines go into its own EventLog, so tests assert by waiting for lines. A mark,
 * which is the line count taken before an action, limits each wait to the lines that come after
 * it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PrireRex.Phone;
using Xunit;

namespace PrireRex.Tests
{
    /// <summary>
    /// Waits on lines of events: those this process's phone raises, or those a far-end example
    /// phone prints.
    /// </summary>
    public class EventLog
    {
        /// <summary>
        /// Guarded by locking on the list itself, because lines are added from process output
        /// threads and event callbacks while tests read them.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        public void Add(string line)
        {
            lock (_lines)
                _lines.Add(line);
        }

        /// <summary>
        /// The current line count. Passing it to WaitFor or Has later limits the search to lines
        /// added after this point.
        /// </summary>
        public int Mark
        {
            get { lock (_lines) return _lines.Count; }
        }

        /// <summary>
        /// The first line from mark on that holds every part; fails after the timeout.
        /// </summary>
        public string WaitFor(int mark, params string[] parts)
        {
            // Polls every 20 ms for up to 10 seconds, and holds the lock only while scanning.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (DateTime.Now < end)
            {
                lock (_lines)
                {
                    // A line matches when it contains every part as a substring, e.g. the parts
                    // "Failure" and "feature=True" match "Failure x feature=True". With no parts,
                    // All is true, so the first line after mark is returned.
                    string line = _lines.Skip(mark).FirstOrDefault(l => parts.All(l.Contains));
                    if (line != null)
                        return line;
                }
                Thread.Sleep(20);
            }
            // On timeout, the message lists up to 20 errors from the whole trace log, then the
            // parts it looked for and every line after mark, to show what did arrive.
            lock (_lines)
                throw new Xunit.Sdk.XunitException(string.Join("\n", PrireRex.TraceLog.GetDat(DateTime.MinValue, PrireRex.ResultLogType.Error).Select(m => m.MethodeName + " " + (m.ExceptionObject != null ? m.ExceptionObject.Message : m.Message)).Take(20)) + "no line with '" + string.Join("', '", parts) + "' in:\n" + string.Join("\n", _lines.Skip(mark)));
        }

        /// <summary>
        /// A check with the same matching rule that doesn't wait; tests use it to assert that
        /// something did not happen.
        /// </summary>
        public bool Has(int mark, params string[] parts)
        {
            lock (_lines)
                return _lines.Skip(mark).Any(l => parts.All(l.Contains));
        }
    }

    /// <summary>
    /// An example phone in a process of its own, driven by typed commands.
    /// </summary>
    public class FarPhone : IDisposable
    {
        public readonly EventLog Log = new EventLog();
        private readonly Process _process;

        public FarPhone(string number, string password, string registrar)
        {
            // The arguments are the example executable under the build configuration's net48
            // folder, then number, password and registrar, and a name such as Far202.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(PhoneFixture.Root, "example", "PhoneExample", "bin", PhoneFixture.Configuration, "net48", "PhoneExample.exe") + "\" " + number + " " + password + " " + registrar + " Far" + number)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            _process = Process.Start(info);
            // Null Data marks the end of the stream and is skipped.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) Log.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) Log.Add(e.Data); };
            // Asynchronous reading starts only after both handlers are attached, so no line is
            // missed.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Send(string command)
        {
            int mark = Log.Mark;
            _process.StandardInput.WriteLine(command);
            // Waits for the far phone to echo "> " plus the command's first word, e.g. "acceptfile
            // /tmp/x" waits for "> acceptfile", and returns that line.
            return Log.WaitFor(mark, "> " + command.Split(' ')[0]);
        }

        /// <summary>
        /// The cid in the first line from mark that holds every part.
        /// </summary>
        public int Cid(int mark, params string[] parts)
        {
            string line = Log.WaitFor(mark, parts);
            // Parses the text after "cid=" up to the next space, e.g. "CallNew cid=7 from=201"
            // gives 7. int.Parse throws if what follows is not an integer.
            return int.Parse(line.Substring(line.IndexOf("cid=") + 4).Split(' ')[0]);
        }

        public bool Quit()
        {
            _process.StandardInput.WriteLine("quit");
            // True if the process exits within 10 seconds of being told to quit.
            return _process.WaitForExit(10000);
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
        }
    }

    /// <summary>
    /// The PBX stand-in, this process's phone registered as 201 and a far-end example phone 202.
    /// </summary>
    public class PhoneFixture : IDisposable
    {
        /// <summary>
        /// Walks five levels up from the test output directory. The example and stubs folders are
        /// looked up under this root.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        /// <summary>
        /// The name of the directory above the output directory, e.g. Debug for
        /// bin/Debug/&lt;framework&gt;/. FarPhone uses it to find the example's build.
        /// </summary>
        public static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name;

        public readonly EventLog Log = new EventLog();
        public readonly EventLog Pbx = new EventLog();
        public readonly string Registrar;
        /// <summary>
        /// A unique temp folder that serves both as the phone's settings directory and as a file
        /// transfer target.
        /// </summary>
        public readonly string Settings = Path.Combine(Path.GetTempPath(), "prirerex-tests-" + Guid.NewGuid());
        public FarPhone Far;
        private FarPhone _third;
        private readonly Process _pbx;

        /// <summary>
        /// A second far-end phone, 203, started when a test first needs it.
        /// </summary>
        public FarPhone Third
        {
            get
            {
                // Started on first use and returned only after its account reports SUCCESS. Mark 0
                // searches its whole log.
                if (_third == null)
                {
                    _third = new FarPhone("203", "secret203", Registrar);
                    _third.Log.WaitFor(0, "AccountState main SUCCESS");
                }
                return _third;
            }
        }

        public PhoneFixture()
        {
            // port is passed to the PBX and becomes the registrar, while port + 1 is passed to the
            // PBX as well and set as the phone's CTIPort.
            int port = freePort();
            Registrar = "127.0.0.1:" + port;
            _pbx = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs", "amsip", "amsip-pbx"),
                port + " " + (port + 1) + " \"" + Path.Combine(Root, "stubs", "amsip", "accounts.txt") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            _pbx.OutputDataReceived += (s, e) => { if (e.Data != null) Pbx.Add(e.Data); };
            _pbx.BeginOutputReadLine();
            Directory.CreateDirectory(Settings);
            // Writes a dial-out rule into the settings folder that is passed to Init below. The
            // rule drops a leading 0, e.g. 0202 becomes 202.
            File.WriteAllText(Path.Combine(Settings, "DialOutRules.xml"), "<DialOutRules><Rule Match=\"^0(\\d+)$\" Replace=\"$1\"/></DialOutRules>");

            AmsipPhone.MaxAudioCalls = 4;
            AmsipPhone.DTMFMode = Call_DTMF_Type.INBAND_RFC2833.ToString();
            AmsipPhone.Voicemail = "800";
            AmsipPhone.CTIPort = port + 1;
            AmsipPhone.CTIOwnerNumber = "201";
            AmsipPhone.CTIUser = "201";
            AmsipPhone.CTIPwd = "wrong";
            AmsipSound.SetRecordingDevice(string.Empty);
            AmsipSound.SetPlaybackDevice(string.Empty);
            AmsipSound.SetRingerDevice(string.Empty);
            // Each handler renders its event as a line with a fixed prefix, and that text is what
            // the tests' WaitFor calls search for, e.g. "CallStatus cid=3 ..." or "Status 202
            // ONLINE". The handlers are subscribed before registration so that early events are
            // logged too.
            AmsipPhone.OnLiveStateChanged += state => Log.Add("LiveState " + state);
            AmsipPhone.OnAccountStateChanged += list =>
            {
                foreach (var account in list)
                    Log.Add("AccountState " + account.ID + " " + account.RegisterState + (account.IsError ? " error" : " ok"));
            };
            AmsipPhone.OnMainAccountChanged += (list, name, number) => Log.Add("MainAccount " + number);
            AmsipCalls.OnCallStatus += (cid, uuid, video, direction, status, media, infos, reason, local) =>
                Log.Add("CallStatus cid=" + cid + " " + direction + " " + status + " reason=" + reason);
            AmsipCalls.OnCallInfo += (uuid, direction, state, id, name, local, media) => Log.Add("CallInfo " + id + " " + state);
            AmsipCalls.OnCallNew += (call, reinvite) => Log.Add("CallNew cid=" + call.Cid + " from=" + call.RemotePart.SipUriUser);
            AmsipCalls.OnCallUpdate += (oldCid, newCid, direction, remote, local) => Log.Add("CallUpdate cid=" + oldCid + " newcid=" + newCid + " remote=" + remote);
            AmsipCalls.OnCallHoldRemote += (call, hold) => Log.Add("CallHoldRemote cid=" + call.Cid + " " + hold);
            AmsipCalls.OnCallMuteChange += (call, muted) => Log.Add("CallMute cid=" + call.Cid + " " + muted);
            AmsipSound.OnRecorded += (uuid, number, file) => Log.Add("Recorded " + number.SipUriUser + " " + file);
            AmsipVideo.OnVideoCallback += (pin, width, height, format, size, data) => Log.Add("VideoFrame " + width + "x" + height + " format " + format + " size " + size);
            AmsipCalls.OnSipNotify += (sender, e) => Log.Add("SipNotify " + e.Event + " " + e.NotificationBody);
            AmsipCalls.OnFailure += (sender, e) => Log.Add("Failure " + e.Reason + " feature=" + e.IsFeatureToggle);
            AmsipChats.OnChatMessage += (id, messageId, message, echo, type) => Log.Add("ChatMessage " + id + " " + message + (echo ? " echo" : ""));
            AmsipChats.OnChatResponse += (uri, messageId, type) => Log.Add("ChatResponse " + uri);
            AmsipChats.OnChatClose += (chat, direction, reason, type) => Log.Add("ChatClose " + chat.InviteUri);
            AmsipPresence.OnChangeOwnStatus += status => Log.Add("OwnStatus " + status);
            AmsipPresence.OnChangeStatus += (address, status) => Log.Add("Status " + address.SipUriUser + " " + status);
            AmsipPresence.OnVoiceMail += (available, newCount, total) => Log.Add("VoiceMail " + available + " " + newCount + "/" + total);
            AmsipPhone.OnFeaturesReceived += items => Log.Add("Features " + string.Join(",", items.Select(i => i.Code + "=" + i.Enabled)));
            AmsipPhone.OnFeatureCodeChanged += (id, feature) => Log.Add("FeatureCodeChanged " + id + " " + feature.Name + " " + feature.IsOn);

            int mark = Log.Mark;
            // Stages only account 201, as main. RegisterOnly registers only when IsInitialized is
            // true, so Register is called explicitly after Init.
            RegisterOnly(Account("201", true));
            AmsipPhone.Init(Settings, AppDomain.CurrentDomain.BaseDirectory);
            AmsipPhone.Register();
            Log.WaitFor(mark, "AccountState main SUCCESS ok");
            // The far phone starts only after 201 is registered, and the constructor doesn't
            // return until 202 also reports SUCCESS.
            Far = new FarPhone("202", "secret202", Registrar);
            Far.Log.WaitFor(0, "AccountState main SUCCESS");
        }

        public AmsipPhone.AccountInfo Account(string number, bool main, string password = null, string registrar = null)
        {
            // Account 201 gets the id main and any other number gets accN, e.g. acc203. The
            // password defaults to secret plus the number, and each account carries the dnd
            // feature code and voicemail 800.
            return new AmsipPhone.AccountInfo(number == "201" ? "main" : "acc" + number, main, "", number, password ?? "secret" + number, number,
                registrar ?? Registrar, "", "", "", 3600, new List<FeatureCode> { new FeatureCode("main", "dnd", "*446", "#446") }, "800");
        }

        /// <summary>
        /// Stages the accounts and registers them afresh.
        /// </summary>
        public void RegisterOnly(params AmsipPhone.AccountInfo[] accounts)
        {
            // Replaces the whole account list, then registers again if the phone is already
            // running.
            AmsipPhone.ChangeAccountList(accounts.ToList());
            if (AmsipPhone.IsInitialized)
                AmsipPhone.Register();
        }

        public void Dispose()
        {
            // Stops the far phones first, then disposes the in-process phone, and stops the PBX
            // last.
            Far.Dispose();
            if (_third != null)
                _third.Dispose();
            AmsipPhone.Dispose();
            if (!_pbx.HasExited)
                _pbx.Kill();
        }

        private static int freePort()
        {
            // Binding to port 0 lets the OS pick a free UDP port, which is read back and released
            // so the PBX can use it.
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            udp.Close();
            return port;
        }
    }

    /// <summary>
    /// Ties PhoneFixture to the "phone" collection, so every class marked [Collection("phone")]
    /// shares one instance that is disposed after all of them.
    /// </summary>
    [CollectionDefinition("phone")]
    public class PhoneCollection : ICollectionFixture<PhoneFixture>
    {
    }
}
