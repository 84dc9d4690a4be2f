/*
 * Tests of dial plans, address parsing, account settings, chat item serialization and the trace
 * log, none of which need the PBX. The assembly attribute turns off parallel test runs. That
 * matters here because the tests change static state such as AmsipPhone.DomainSuffix and
 * TraceLog.DebugMode, and they read the shared trace log. The GUID method names keep each test's
 * log entries apart from those of the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PrireRex;
using PrireRex.Number;
using PrireRex.Phone;
using Welsarex.DialPlan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrireRex.Tests
{
    public class DialPlanTests
    {
        /// <summary>
        /// Rules are tried in order: ^0(\d+) turns 030 into +4930, and ^9 applies only with purpose
        /// In, giving in77 for 977. The JSON set leaves out the second rule, so equal results show
        /// that the first matching rule wins.
        /// </summary>
        const string Xml = "<DialOutRules><Rule Match=\"^0(\\d+)\" Replace=\"+49$1\"/><Rule Match=\"^0\" Replace=\"never\"/><Rule Match=\"^9\" Replace=\"in\" Purpose=\"In\"/></DialOutRules>";

        [Fact]
        public void XmlStringAndJsonGiveTheSameRules()
        {
            var fromXml = new DialPlanManager(null, false);
            fromXml.LoadFromXml(Xml);
            var fromJson = new DialPlanManager(null, false);
            // The backslash is escaped twice, once for C# and once for JSON, which gives the same
            // regex ^0(\d+) as the XML.
            fromJson.LoadJson("[{\"Match\":\"^0(\\\\d+)\",\"Replace\":\"+49$1\"},{\"Match\":\"^9\",\"Replace\":\"in\",\"Purpose\":\"In\"}]");

            foreach (var manager in new[] { fromXml, fromJson })
            {
                Assert.Equal("+4930", manager.ConvertRules("030", DialPlanManager.Purpose.Out));
                // 977 matches only the In rule, so with purpose Out it passes through unchanged.
                Assert.Equal("977", manager.ConvertRules("977", DialPlanManager.Purpose.Out));
                Assert.Equal("in77", manager.ConvertRules("977", DialPlanManager.Purpose.In));
            }
        }
    }

    public class AddressTests
    {
        [Fact]
        public void ParseReadsEveryAddressForm()
        {
            // A full address with a display name, angle brackets and a tag parameter. The expected
            // values show that the tag is dropped from SipUri and FullUri.
            var full = Spliter.Parse("\"Bob Smith\" <sip:201@pbx.local>;tag=abc");
            Assert.Equal("Bob Smith", full.DisplayName);
            Assert.Equal("201", full.SipUriUser);
            Assert.Equal("201@pbx.local", full.NotifyUri);
            Assert.Equal("sip:201@pbx.local", full.SipUri);
            Assert.Equal("sip:201@pbx.local", full.InviteUri);
            Assert.Equal("\"Bob Smith\" <sip:201@pbx.local>", full.FullUri);
            Assert.Equal("Bob Smith", full.Label);

            // Without a display name, Label falls back to the user part.
            foreach (var form in new[] { "<sip:201@pbx.local>", "sip:201@pbx.local", "201@pbx.local" })
            {
                var parsed = Spliter.Parse(form);
                Assert.Equal("sip:201@pbx.local", parsed.InviteUri);
                Assert.Equal("201", parsed.Label);
            }
            // A bare number has no host, so NotifyUri is just 201.
            Assert.Equal("201", Spliter.Parse("201").NotifyUri);
        }

        [Fact]
        public void ConvertKeepsAddressesAndQualifiesNumbers()
        {
            // With no domain, a bare number is qualified with the registrar host and port, while
            // an address that already has a host keeps it.
            SipConvertion.Init("", "", "10.0.0.1:5070", "");
            Assert.Equal("sip:202@10.0.0.1:5070", SipConvertion.Convert("202").InviteUri);
            Assert.Equal("sip:bob@other.org", SipConvertion.Convert("bob@other.org").InviteUri);

            SipConvertion.Init("corp.example.org", "example.org", "10.0.0.1", "");
            Assert.Equal("sip:202@corp.example.org", SipConvertion.Convert("202").InviteUri);
        }
    }

    public class AccountTests : IDisposable
    {
        /// <summary>
        /// Resets the static suffixes after each test; xUnit creates one instance of the class per
        /// test and disposes it afterwards.
        /// </summary>
        public void Dispose()
        {
            AmsipPhone.DomainSuffix = null;
            AmsipPhone.RegistrarSuffix = null;
        }

        /// <summary>
        /// Builds a non-main account 201 that differs only in the settings passed in. The defaults
        /// are registrar pbx.local:5060 and a re-register time of 3600.
        /// </summary>
        private static AmsipPhone.AccountInfo Account(string registrar = "pbx.local:5060", string domain = "", string outbound = "", bool disabled = false, string password = "pw", int reregister = 3600)
        {
            return new AmsipPhone.AccountInfo("", false, "", "201", password, "201", registrar, domain, "", outbound, reregister, new List<FeatureCode>(), "", disabled);
        }

        [Fact]
        public void HostGatewayProxyAndIdentityFollowTheSettings()
        {
            var plain = Account();
            Assert.Equal("pbx.local:5060", plain.Host);
            // Gateway is the host without its port, and an outbound proxy, when one is given,
            // takes the host's place.
            Assert.Equal("pbx.local", plain.Gateway);
            Assert.Equal("sip:pbx.local:5060", plain.Proxy);
            Assert.Equal("\"201\" <sip:201@pbx.local:5060>", plain.SipIdentity.FullUri);
            Assert.Equal("outbound.local", Account(outbound: "outbound.local:5080").Gateway);

            AmsipPhone.DomainSuffix = "example.org";
            var withDomain = Account(domain: "corp");
            // A domain plus DomainSuffix gives corp.example.org as both Host and Domain. With no
            // domain, the suffix alone becomes the host.
            Assert.Equal("corp.example.org", withDomain.Host);
            Assert.Equal("corp.example.org", withDomain.Domain);
            Assert.Equal("example.org", Account().Host);

            AmsipPhone.DomainSuffix = null;
            AmsipPhone.RegistrarSuffix = "example.org";
            Assert.Equal("pbx.example.org", Account(registrar: "pbx").Host);
        }

        [Fact]
        public void ReregisterIsAtLeastSeventySeconds()
        {
            // A re-register time of 0 is raised to the floor of 70 seconds, while 3600 is kept.
            Assert.Equal(70, Account(reregister: 0).ReInterval);
            Assert.Equal(3600, Account().ReInterval);
        }

        [Fact]
        public void EqualsComparesTheConnectionFields()
        {
            Assert.True(Account().Equals(Account()));
            Assert.False(Account().Equals(Account(password: "other")));
            Assert.False(Account().Equals(Account(disabled: true)));
        }

        [Fact]
        public void ChangeAccountListAsksForInitOnlyForEnabledAccounts()
        {
            // The result is true only when the list holds an enabled account. A list with only
            // disabled accounts, or an empty list, returns false.
            Assert.True(AmsipPhone.ChangeAccountList(new List<AmsipPhone.AccountInfo> { Account() }));
            Assert.False(AmsipPhone.ChangeAccountList(new List<AmsipPhone.AccountInfo> { Account(disabled: true) }));
            Assert.False(AmsipPhone.ChangeAccountList(new List<AmsipPhone.AccountInfo>()));
        }
    }

    public class ChatItemTests
    {
        [Fact]
        public void MessageRoundTripsAndAResponseCarriesNoText()
        {
            var item = new ChatItem("hello <b>&");
            var back = (ChatItem)new ChatItem().Deserialize(item.Serialize());
            Assert.Equal(item.Guid, back.Guid);
            Assert.Equal("hello <b>&", back.Message);
            Assert.False(back.Response);

            var response = new ChatItem(item.Guid, "ignored") { Response = true };
            back = (ChatItem)new ChatItem().Deserialize(response.Serialize());
            Assert.True(back.Response);
            // A response carries no text, so Message comes back empty even though "ignored" was
            // passed in.
            Assert.Equal(string.Empty, back.Message);
            // Input that can't be parsed gives null rather than an exception.
            Assert.Null(new ChatItem().Deserialize("not xml"));
        }
    }

    public class TraceLogTests
    {
        /// <summary>
        /// Polls the trace log up to 100 times, 50 ms apart, for one method's entries. It returns
        /// an empty list after about five seconds, because written entries may show up only later.
        /// </summary>
        private static List<MessageObj> WaitFor(DateTime start, ResultLogType type, string method)
        {
            for (int i = 0; i < 100; i++)
            {
                var found = TraceLog.GetDat(start, type).FindAll(m => m.MethodeName == method);
                if (found.Count > 0)
                    return found;
                Thread.Sleep(50);
            }
            return new List<MessageObj>();
        }

        [Fact]
        public void GetDatFiltersByTypeAndDebugModeZeroKeepsErrorsOnly()
        {
            DateTime start = DateTime.Now.AddMilliseconds(-1);
            string method = Guid.NewGuid().ToString();
            TraceLog.WriteLine(LogMessageType.Info, "info", method);
            TraceLog.WriteLine(LogMessageType.Error, "error", method);
            Assert.Single(WaitFor(start, ResultLogType.Error, method));
            Assert.Single(WaitFor(start, ResultLogType.Info, method));
            Assert.Equal(2, WaitFor(start, ResultLogType.All, method).Count);

            try
            {
                // With DebugMode 0, the Info entry is expected to be dropped and only the Error
                // entry kept. DebugMode is set back to 6 in finally.
                TraceLog.DebugMode = 0;
                string quiet = Guid.NewGuid().ToString();
                TraceLog.WriteLine(LogMessageType.Info, "info", quiet);
                TraceLog.WriteLine(LogMessageType.Error, "error", quiet);
                Assert.Single(WaitFor(start, ResultLogType.Error, quiet));
                Assert.Single(TraceLog.GetDat(start, ResultLogType.All).FindAll(m => m.MethodeName == quiet));
            }
            finally
            {
                TraceLog.DebugMode = 6;
            }
        }

        [Fact]
        public void HistoryReadWhileItIsWrittenAndTrimmedHasNoGaps()
        {
            DateTime start = DateTime.Now.AddMilliseconds(-1);
            string method = Guid.NewGuid().ToString();
            bool done = false;
            // Writes 1100 numbered entries at once, then 20 more every 100 ms for five seconds,
            // while the main loop keeps reading.
            var writer = new Thread(() =>
            {
                int written = 0;
                for (; written < 1100; written++)
                    TraceLog.WriteLineNow(LogMessageType.Info, method, written.ToString(), null);
                for (DateTime end = DateTime.Now.AddSeconds(5); DateTime.Now < end; Thread.Sleep(100))
                    for (int i = 0; i < 20; i++, written++)
                        TraceLog.WriteLineNow(LogMessageType.Info, method, written.ToString(), null);
                done = true;
            }) { IsBackground = true };
            writer.Start();
            while (!done)
            {
                // Each read must list consecutive numbers. Trimming the oldest entries while
                // writing goes on may shorten the list, but it must not leave a gap or change the
                // order.
                var numbers = TraceLog.GetDat(start, ResultLogType.Info).FindAll(m => m.MethodeName == method).ConvertAll(m => int.Parse(m.Datas[0]));
                for (int i = 1; i < numbers.Count; i++)
                    Assert.Equal(numbers[i - 1] + 1, numbers[i]);
            }
        }

        [Fact]
        public void LogIsTrimmedPastItsBufferAndAppStopIsRaised()
        {
            string stopped = null;
            LogAppStopHandler onStop = (message, stack) => stopped = message;
            TraceLog.OnAppStop += onStop;
            try
            {
                // 1300 filler entries push the log past its buffer, so trimming takes place.
                for (int i = 0; i < 1300; i++)
                    TraceLog.WriteLine(LogMessageType.Info, "filler", "filler");
                // An ErrorAppStop entry with an exception raises OnAppStop with that exception's
                // message.
                TraceLog.WriteLine(LogMessageType.ErrorAppStop, "Stop", Environment.StackTrace, new Exception("stopping"));
                for (int i = 0; i < 200 && stopped == null; i++)
                    Thread.Sleep(50);
                Assert.Equal("stopping", stopped);
                // Waits up to ten seconds for trimming to bring the count to 1000 or fewer, and
                // then expects between 900 and 1000 entries.
                for (int i = 0; i < 200 && TraceLog.GetDat(DateTime.MinValue, ResultLogType.All).Count > 1000; i++)
                    Thread.Sleep(50);
                Assert.InRange(TraceLog.GetDat(DateTime.MinValue, ResultLogType.All).Count, 900, 1000);
            }
            finally
            {
                TraceLog.OnAppStop -= onStop;
            }
        }
    }
}
