/*
 * Drives the Melmeto SMTP and routing agents through the stub host's Raise methods, with
 * ExWrapperClass.ExecuteHook playing the engine. Each hook records what the agent handed over
 * before Execute and sets the decision the agent reads afterwards. AgentTests checks one event per
 * test, comparing protocol data, session data, message bytes, custom properties and envelope with
 * what comes back into the mail item or event source. AgentLifetimeTests checks the count kept by
 * CAgentCounter, the cookies agents take, the release of the sinks when the last agent is
 * finalized, and the assembly resolver fed from the registry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using ExAdaptorLib;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using Xunit;

// The agent count and the engine's hook are shared by every agent, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenteTra.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets two fresh agents. It calls
    /// Dispose after each test, which clears the static hook so that one test's engine decision
    /// cannot reach the next.
    /// </summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// Plain is 21 bytes: 13 for the header line, 2 for the empty line and 6 for the body. That
        /// is the number the DATA case expects in its bdat command.
        /// </summary>
        const string Plain = "Subject: hi\r\n\r\nbody\r\n";
        static readonly SmtpSession Session = new SmtpSession(new IPEndPoint(IPAddress.Loopback, 2525));
        readonly SmtpReceiveAgent smtp = new MelmetoSmtpAgentFactory().CreateAgent(new SmtpServer());
        readonly RoutingAgent routing = new MelmetoRoutingAgentFactory().CreateAgent(new SmtpServer());

        public void Dispose()
        {
            ExWrapperClass.ExecuteHook = null;
        }

        /// <summary>
        /// Closing the write stream is what loads the bytes into the item's Message. Each recipient
        /// starts with RequestedReports at Default, the first enum value.
        /// </summary>
        static MailItem Mail(string content, string from, params string[] recipients)
        {
            MailItem item = new MailItem();
            byte[] bytes = Encoding.ASCII.GetBytes(content);
            Stream stream = item.GetMimeWriteStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.Close();
            item.FromAddress = new RoutingAddress(from);
            foreach (string recipient in recipients)
            {
                item.Recipients.Add(new RoutingAddress(recipient));
            }
            return item;
        }

        static string Content(MailItem item) => new StreamReader(item.GetMimeReadStream()).ReadToEnd();

        static string Outcome(ReceiveEventSource source) => source.Disconnected ? "dropped" : source.Rejected.HasValue ? "rejected " + source.Rejected : "passed";

        static IEnumerable<string> Envelope(MailItem item) => item.Recipients.Select(r => r.Address + " " + r.RequestedReports);

        /// <summary>
        /// Any verb other than the four named ones, which is "data" in the tests, raises DATA with
        /// a fresh copy of Plain that has no recipients.
        /// </summary>
        ReceiveCommandEventSource Command(string verb)
        {
            switch (verb)
            {
                case "helo": return smtp.RaiseHeloCommand(new HeloCommandEventArgs(Session, "mx.example.com"));
                case "ehlo": return smtp.RaiseEhloCommand(new EhloCommandEventArgs(Session, "mx.example.com"));
                case "mail": return smtp.RaiseMailCommand(new MailCommandEventArgs(Session, new RoutingAddress("ann@example.com")));
                case "rcpt": return smtp.RaiseRcptCommand(new RcptCommandEventArgs(Session, new RoutingAddress("bob@example.org")));
                default: return smtp.RaiseDataCommand(new DataCommandEventArgs(Session, Mail(Plain, "ann@example.com")));
            }
        }

        // A response that does not parse drops the session.
        [Theory]
        [InlineData("helo", "helo mx.example.com", null, "passed")]
        [InlineData("helo", "helo mx.example.com", "550 5.7.1 Refused", "rejected 550 5.7.1 Refused")]
        [InlineData("helo", "helo mx.example.com", "Refused", "dropped")]
        [InlineData("ehlo", "ehlo mx.example.com", "421 Busy", "rejected 421 Busy")]
        [InlineData("ehlo", "ehlo mx.example.com", "", "dropped")]
        [InlineData("mail", "mail FROM:<ann@example.com>", "553 No", "rejected 553 No")]
        [InlineData("mail", "mail FROM:<ann@example.com>", "55 No", "dropped")]
        [InlineData("rcpt", "rcpt TO:<bob@example.org>", "550 Unknown user", "rejected 550 Unknown user")]
        [InlineData("rcpt", "rcpt TO:<bob@example.org>", "Unknown user", "dropped")]
        [InlineData("data", "bdat 21", "452 Full", "rejected 452 Full")]
        [InlineData("data", "bdat 21", "Full", "dropped")]
        public void SmtpCommandGoesToTheEngineWhichMayRejectItOrDropTheSession(string verb, string command, string response, string outcome)
        {
            // The hook asks to end the conversation only when the case has a response, so null
            // passes. A response that parses rejects, while one that does not, such as "55 No"
            // with only two digits or the empty string, drops the session.
            string seen = null;
            ExWrapperClass.ExecuteHook = w =>
            {
                seen = w.ProtocolData["Command"] + " from " + w.SessionData[0x06];
                w.EndConversation = response == null ? 0 : 1;
                w.Response = response;
            };
            Assert.Equal(outcome, Outcome(Command(verb)));
            Assert.Equal(command + " from 127.0.0.1", seen);
        }

        [Fact]
        public void MailFromFlushesTheEnginesMessage()
        {
            smtp.RaiseEndOfData(new EndOfDataEventArgs(Session, Mail(Plain, "ann@example.com")));
            // Starts at -1 so the assertion fails if the hook never runs. The end of data before
            // it leaves Plain in the engine, because Execute changes nothing with no hook set, so
            // a 0 shows that MAIL emptied it.
            int length = -1;
            ExWrapperClass.ExecuteHook = w => length = w.Message.Length;
            Command("mail");
            Assert.Equal(0, length);
        }

        [Fact]
        public void EndOfDataTakesBackTheEnginesMessageAndProperties()
        {
            // The engine is expected to see "_eod " followed by the item's bytes. Its replacement
            // message comes back with one X-ExProperty header per custom property, in the order
            // they were added, after the engine's own headers.
            MailItem item = Mail(Plain, "ann@example.com");
            string seen = null;
            ExWrapperClass.ExecuteHook = w =>
            {
                seen = w.ProtocolData["Command"] + Encoding.ASCII.GetString(w.Message);
                w.Message = Encoding.ASCII.GetBytes("Subject: tagged\r\n\r\nbody\r\n");
                w.CustomProperties.Add("score=5");
                w.CustomProperties.Add("list=b");
            };
            Assert.Equal("passed", Outcome(smtp.RaiseEndOfData(new EndOfDataEventArgs(Session, item))));
            Assert.Equal("_eod " + Plain, seen);
            Assert.Equal("Subject: tagged\r\nX-ExProperty: score=5\r\nX-ExProperty: list=b\r\n\r\nbody\r\n", Content(item));
        }

        [Theory]
        [InlineData("554 5.7.1 Spam", "rejected 554 5.7.1 Spam")]
        [InlineData("Spam", "dropped")]
        public void EndOfDataResponseRejectsTheMessageOrDropsTheSession(string response, string outcome)
        {
            // Whether the response rejects the message or drops the session, the emptied engine
            // message is not copied back, so the item keeps Plain.
            MailItem item = Mail(Plain, "ann@example.com");
            ExWrapperClass.ExecuteHook = w =>
            {
                w.EndConversation = 1;
                w.Response = response;
                w.Message = new byte[0];
            };
            Assert.Equal(outcome, Outcome(smtp.RaiseEndOfData(new EndOfDataEventArgs(Session, item))));
            Assert.Equal(Plain, Content(item));
        }

        [Fact]
        public void DisconnectTellsTheEngineToQuit()
        {
            string seen = null;
            ExWrapperClass.ExecuteHook = w => seen = w.ProtocolData["Command"] + w.SessionData[0x06];
            smtp.RaiseDisconnect(new DisconnectEventArgs(Session));
            Assert.Equal("quit 127.0.0.1", seen);
        }

        // An engine that changes nothing gives back exactly what it was handed.
        [Fact]
        public void SubmittedMessageRoundTripsThroughTheEngine()
        {
            // The X-ExProperty header reaches the engine as the custom property score=5 and is
            // left out of the message bytes. Recipients go as a list ending in a semicolon, and
            // the sender keeps its case. On the way back the property becomes a header again, now
            // after Subject, and each recipient keeps its DSN request.
            MailItem item = Mail("X-ExProperty: score=5\r\n" + Plain, "Ann@Example.com", "bob@example.org", "carol@example.net");
            item.Recipients[0].RequestedReports = DsnTypeRequested.Success;
            string seen = null;
            ExWrapperClass.ExecuteHook = w => seen = string.Join("|", w.CustomProperties) + "|" + w.EnvelopeRecipients + "|" + w.EnvelopeSender + "|" + Encoding.ASCII.GetString(w.Message);
            Assert.False(routing.RaiseSubmittedMessage(new QueuedMessageEventArgs(item)).Deleted);
            Assert.Equal("score=5|bob@example.org;carol@example.net;|Ann@Example.com|" + Plain, seen);
            Assert.Equal("Subject: hi\r\nX-ExProperty: score=5\r\n\r\nbody\r\n", Content(item));
            Assert.Equal(new[] { "bob@example.org Success", "carol@example.net Default" }, Envelope(item));
            Assert.Equal("Ann@Example.com", item.FromAddress.ToString());
        }

        [Fact]
        public void RecipientsComeBackLowerCasedWithTheDsnRequestTheyHad()
        {
            MailItem item = Mail(Plain, "ann@example.com", "Bob@Example.org", "carol@example.net");
            item.Recipients[0].RequestedReports = DsnTypeRequested.Success;
            item.Recipients[1].RequestedReports = DsnTypeRequested.Never;
            ExWrapperClass.ExecuteHook = w => w.EnvelopeRecipients = "CAROL@example.net,bob@example.org;dave@example.com";
            routing.RaiseSubmittedMessage(new QueuedMessageEventArgs(item));
            Assert.Equal(new[] { "carol@example.net Never", "bob@example.org Success", "dave@example.com Default" }, Envelope(item));
        }

        [Fact]
        public void RoutedMessageTakesBackTheEnginesMessageWithoutPropertyHeaders()
        {
            // Unlike end of data, the routed event copies the engine's message back with no
            // X-ExProperty header at all. This drops both the engine's own list=b line and the
            // score=5 it was handed as a property.
            MailItem item = Mail("X-ExProperty: score=5\r\n" + Plain, "ann@example.com", "bob@example.org");
            string seen = null;
            ExWrapperClass.ExecuteHook = w =>
            {
                seen = string.Join("|", w.CustomProperties) + "|" + Encoding.ASCII.GetString(w.Message);
                w.Message = Encoding.ASCII.GetBytes("Subject: routed\r\nX-ExProperty: list=b\r\n\r\nbody\r\n");
            };
            Assert.False(routing.RaiseRoutedMessage(new QueuedMessageEventArgs(item)).Deleted);
            Assert.Equal("score=5|" + Plain, seen);
            Assert.Equal("Subject: routed\r\n\r\nbody\r\n", Content(item));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AbortedMessageIsDeletedAndNothingIsCopiedBack(bool submitted)
        {
            // With MessageAborted set, both events are expected to mark the message deleted. They
            // should also leave the content and recipients as they were, even though the engine
            // emptied the message and replaced the recipients.
            MailItem item = Mail(Plain, "ann@example.com", "bob@example.org");
            ExWrapperClass.ExecuteHook = w =>
            {
                w.Aborted = 1;
                w.Message = new byte[0];
                w.EnvelopeRecipients = "eve@example.com;";
            };
            QueuedMessageEventArgs args = new QueuedMessageEventArgs(item);
            Assert.True(submitted ? routing.RaiseSubmittedMessage(args).Deleted : routing.RaiseRoutedMessage(args).Deleted);
            Assert.Equal(Plain, Content(item));
            Assert.Equal(new[] { "bob@example.org Default" }, Envelope(item));
        }

        [Fact]
        public void PropertiesSetAtEndOfDataReachRoutingAndAreGoneAfterTheRoutedEvent()
        {
            // The property added at end of data becomes a header on the item, so both routing
            // events hand it to the engine. The submitted event writes it back as a header, and
            // the routed event then drops it, leaving Plain.
            MailItem item = Mail(Plain, "ann@example.com", "bob@example.org");
            ExWrapperClass.ExecuteHook = w => w.CustomProperties.Add("score=5");
            smtp.RaiseEndOfData(new EndOfDataEventArgs(Session, item));
            List<string> seen = new List<string>();
            ExWrapperClass.ExecuteHook = w => seen.Add(string.Join("|", w.CustomProperties));
            routing.RaiseSubmittedMessage(new QueuedMessageEventArgs(item));
            routing.RaiseRoutedMessage(new QueuedMessageEventArgs(item));
            Assert.Equal(new[] { "score=5", "score=5" }, seen);
            Assert.Equal(Plain, Content(item));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(2)]
        public void EachResultItemBecomesOneFileInTheReplayDirectory(int count)
        {
            // A fresh folder under the temp path becomes the replay directory through
            // MELMETO_REPLAY_DIR, which the stub registrar reads.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("MELMETO_REPLAY_DIR", dir);
            ExWrapperClass.ExecuteHook = w =>
            {
                for (int i = 0; i < count; i++)
                {
                    w.Results.Add(new ResultItem { Sender = "engine@example.com", Recipients = "user" + i + "@example.com", Content = Encoding.ASCII.GetBytes("Subject: report " + i + "\r\n") });
                }
            };
            routing.RaiseSubmittedMessage(new QueuedMessageEventArgs(Mail(Plain, "ann@example.com", "bob@example.org")));
            string[] files = Directory.GetFiles(dir);
            // Sorting the texts makes the check independent of file order. The folder is deleted
            // before the assertions so that a failing one does not leave it behind.
            string[] texts = files.Select(File.ReadAllText).OrderBy(t => t).ToArray();
            Directory.Delete(dir, true);
            // Each name is expected to be 32 lower-case hex digits plus .eml. Each text should be
            // X-Sender, X-Receiver and Received: EMU lines ending in a bare newline, followed by
            // the engine's content unchanged with its CRLF. A count of 0 should give no file.
            Assert.All(files, f => Assert.Matches("^[0-9a-f]{32}\\.eml$", Path.GetFileName(f)));
            Assert.Equal(Enumerable.Range(0, count).Select(i => "X-Sender: engine@example.com\nX-Receiver: user" + i + "@example.com\nReceived: EMU\nSubject: report " + i + "\r\n"), texts);
        }

        [Fact]
        public void GetHeaderGivesTheFirstHeaderWithExactlyThatName()
        {
            // The lower-case x-tag comes first but is skipped, so the match is expected to be
            // case-sensitive, and of the two X-Tag headers the first one wins. A name that is
            // absent gives null.
            MailItem item = Mail("x-tag: lower\r\nX-Tag: first\r\nX-Tag: second\r\n" + Plain, "ann@example.com");
            ExHelper helper = new ExHelper(1);
            Assert.Equal("first", helper.GetHeader("X-Tag", item.Message).Value);
            Assert.Null(helper.GetHeader("X-Other", item.Message));
        }
    }

    public class AgentLifetimeTests
    {
        static ulong Cookie(object agent) => (ulong)agent.GetType().GetField("m_Cookie", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(agent);

        /// <summary>
        /// Finalizers run after one collection can drop the last references to more objects, so
        /// several rounds of collecting and waiting let those be finalized too before a count is
        /// read.
        /// </summary>
        static void CollectAgents()
        {
            for (int i = 0; i < 3; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        // Whichever kind of agent goes last releases the sinks.
        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void AgentsTakeCookiesOfTheirKindAndTheLastOneReleasesTheSinks(int last)
        {
            CAgentCounter counter = new CAgentCounter();
            CollectAgents();
            // Taken after earlier agents have been finalized, so only the release caused by this
            // test is compared.
            int released = ExWrapperClass.SinksReleased;
            object[] kept = new object[1];
            ulong[] cookies = null;
            ulong live = 0;
            // The agents are made on a thread of their own, so that no stack still points at them.
            Thread thread = new Thread(() =>
            {
                // Two of each kind, in alternation. The second agent of a kind is expected to get
                // the first one's cookie plus one, even though an agent of the other kind was made
                // in between.
                object[] agents = { new MelmetoSmtpAgentFactory().CreateAgent(new SmtpServer()), new MelmetoRoutingAgentFactory().CreateAgent(new SmtpServer()), new MelmetoSmtpAgentFactory().CreateAgent(new SmtpServer()), new MelmetoRoutingAgentFactory().CreateAgent(new SmtpServer()) };
                cookies = agents.Select(Cookie).ToArray();
                live = counter.NumAgents();
                kept[0] = agents[last];
            });
            thread.Start();
            thread.Join();
            // Four live agents here means the count was zero when the thread started, which the
            // CollectAgents call above is there to bring about.
            Assert.Equal(4UL, live);
            Assert.Equal(new[] { cookies[0] + 1, cookies[1] + 1 }, new[] { cookies[2], cookies[3] });
            CollectAgents();
            // Only agents[last] is still reachable, through kept: index 2 for an SMTP agent or 3
            // for a routing one. So one agent is counted and the sinks are not released yet.
            Assert.Equal(1UL, counter.NumAgents());
            Assert.Equal(released, ExWrapperClass.SinksReleased);
            kept[0] = null;
            CollectAgents();
            Assert.Equal(0UL, counter.NumAgents());
            // Dropping the last agent brings the count to zero and is expected to release the
            // sinks exactly once.
            Assert.Equal(released + 1, ExWrapperClass.SinksReleased);
        }

        [Fact]
        public void AgentCountHoldsWhileAgentsAreMadeAndFinalizedOnOtherThreads()
        {
            CAgentCounter counter = new CAgentCounter();
            CollectAgents();
            ulong before = counter.NumAgents();
            // The barrier starts both loops together so that the GetRoutingRef and DecrementAgents
            // calls overlap. The test expects the ten million calls on each side to cancel out
            // exactly, leaving the count where it was.
            Barrier together = new Barrier(2);
            Thread made = new Thread(() => { together.SignalAndWait(); for (int i = 0; i < 10000000; i++) counter.GetRoutingRef(); });
            Thread finalized = new Thread(() => { together.SignalAndWait(); for (int i = 0; i < 10000000; i++) counter.DecrementAgents(); });
            made.Start();
            finalized.Start();
            made.Join();
            finalized.Join();
            Assert.Equal(before, counter.NumAgents());
        }

        [Fact]
        public void MelmetoAssemblyIsLoadedFromTheInstallDirectoryInTheRegistry()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // An empty assembly saved to a folder of its own, away from the program's folder, so
            // it can be found only through the directory recorded in the registry.
            AssemblyBuilder probe = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("MelmetoProbe"), AssemblyBuilderAccess.Save, dir);
            probe.DefineDynamicModule("MelmetoProbe", "MelmetoProbe.dll");
            probe.Save("MelmetoProbe.dll");
            RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Melmeto Ltd\\melmeTo");
            key.SetValue("ControlFilePath", dir);
            try
            {
                // Two agents of each kind, so that a kind hooking its resolver up a second time
                // would show in the count below.
                for (int i = 0; i < 2; i++)
                {
                    new MelmetoSmtpAgentFactory().CreateAgent(new SmtpServer());
                    new MelmetoRoutingAgentFactory().CreateAgent(new SmtpServer());
                }
                // Loading by name finds the probe only if an AssemblyResolve handler looks in the
                // ControlFilePath folder.
                Assert.Equal(Path.Combine(dir, "MelmetoProbe.dll"), Assembly.Load("MelmetoProbe").Location);
                // Each kind of agent hooks its resolver up once, however many agents are made.
                Delegate[] resolvers = ((ResolveEventHandler)typeof(AppDomain).GetField("AssemblyResolve", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain)).GetInvocationList();
                // Reads the AppDomain's private AssemblyResolve field by reflection, so this check
                // depends on the runtime storing the event under that name.
                Assert.Equal(2, resolvers.Count(r => r.Method.DeclaringType.Assembly == typeof(CAgentCounter).Assembly));
                // With the key but no ControlFilePath value, the folder of the running program.
                key.DeleteValue("ControlFilePath");
                Assert.Equal(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), Utilities.GetMelmetoInstallDirectory());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Melmeto Ltd");
            }
        }
    }
}
