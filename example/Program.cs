// The start: plays the transport host's part for one message. It creates one agent through each
// factory, plays one SMTP session from a loopback client through the SMTP agent, hands the
// accepted mail item to the routing agent, and lists what the agents wrote into the replay
// directory.
using System;
using System.IO;
using System.Linq;
using System.Net;
using MelmetoAgentRegistrar;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace FenteTra.Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 1 only when fewer than three arguments are given. Otherwise it returns 0, even
        /// if the session was rejected or dropped, so the outcome shows only in the printed lines.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: mono Example.exe MESSAGE.eml SENDER RECIPIENT [RECIPIENT ...]");
                Console.WriteLine("MELMETO_REPLAY_DIR names the folder for the emails that the engine generates.");
                return 1;
            }
            SmtpReceiveAgent smtp = new MelmetoSmtpAgentFactory().CreateAgent(new SmtpServer());
            RoutingAgent routing = new MelmetoRoutingAgentFactory().CreateAgent(new SmtpServer());
            SmtpSession session = new SmtpSession(new IPEndPoint(IPAddress.Loopback, 25));

            // The content has to be written and the stream closed before any agent sees the item,
            // because closing the stream is what loads the bytes as the item's message.
            MailItem item = new MailItem();
            byte[] message = File.ReadAllBytes(args[0]);
            Stream content = item.GetMimeWriteStream();
            content.Write(message, 0, message.Length);
            content.Close();
            item.FromAddress = new RoutingAddress(args[1]);

            // The session goes on while each step passes.
            bool accepted = Step("EHLO localhost", smtp.RaiseEhloCommand(new EhloCommandEventArgs(session, "localhost")))
                && Step("MAIL FROM:<" + args[1] + ">", smtp.RaiseMailCommand(new MailCommandEventArgs(session, item.FromAddress)));
            // Recipients run from the third argument on, one RCPT each, and the loop stops at the
            // first one that is rejected or drops the session.
            for (int i = 2; accepted && i < args.Length; i++)
            {
                RoutingAddress recipient = new RoutingAddress(args[i]);
                accepted = Step("RCPT TO:<" + args[i] + ">", smtp.RaiseRcptCommand(new RcptCommandEventArgs(session, recipient)));
                item.Recipients.Add(recipient);
            }
            // The && skips every later step once one fails. After a rejected RCPT, for example,
            // neither DATA nor end of data is raised, and the routing agent never gets the item.
            accepted = accepted
                && Step("DATA", smtp.RaiseDataCommand(new DataCommandEventArgs(session, item)))
                && Step("end of data", smtp.RaiseEndOfData(new EndOfDataEventArgs(session, item)));
            // Raised whatever the outcome, as a client's QUIT would end the session either way.
            smtp.RaiseDisconnect(new DisconnectEventArgs(session));
            Console.WriteLine("QUIT: disconnected");

            if (accepted)
            {
                QueuedMessageEventArgs queued = new QueuedMessageEventArgs(item);
                // The || stops at the first event that deletes, so a message deleted on submission
                // is never raised as routed.
                bool deleted = routing.RaiseSubmittedMessage(queued).Deleted || routing.RaiseRoutedMessage(queued).Deleted;
                Console.WriteLine("Deleted: {0}", deleted ? "yes" : "no");
                Console.WriteLine("Sender: {0}", item.FromAddress);
                Console.WriteLine("Recipients: {0}", string.Join(", ", item.Recipients.Select(r => r.Address.ToString())));
                Console.WriteLine("Message as it leaves:");
                Console.WriteLine(new StreamReader(item.GetMimeReadStream()).ReadToEnd());
            }

            // Listed whether or not the message was accepted. The stub registrar throws if
            // MELMETO_REPLAY_DIR is unset, and Directory.GetFiles throws if the folder does not
            // exist.
            string replayDirectory = new MelmetoRegistrar().GetReplayDirectoryPath();
            Console.WriteLine("Files in the replay directory {0}:", replayDirectory);
            foreach (string file in Directory.GetFiles(replayDirectory))
            {
                Console.WriteLine("  {0}", Path.GetFileName(file));
            }
            return 0;
        }

        /// <summary>
        /// Disconnected is checked before Rejected, so a session that was both dropped and given a
        /// response prints as dropped. Either one ends the caller's chain of steps.
        /// </summary>
        static bool Step(string command, ReceiveEventSource source)
        {
            Console.WriteLine("{0}: {1}", command, source.Disconnected ? "session dropped" : source.Rejected.HasValue ? "rejected with " + source.Rejected : "passed");
            return !source.Disconnected && !source.Rejected.HasValue;
        }
    }
}
