// Stand-in for the transport host, Exchange Server 2007 (Microsoft.Exchange.Data.Transport, .Smtp,
// .Routing, .Email and Microsoft.Exchange.Data.Mime), which no registry serves. It holds only the
// types and members that src/ calls, a plain way for a host to raise each agent event (Raise...),
// and event sources that record what the agent did. A mail item's Message is the header block of
// its MIME content: both read and write the same content.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>
    /// Empty in this stub, whereas the Exchange SmtpServer handed to factories carries members such
    /// as the address book and accepted domains, none of which an agent can reach here.
    /// </summary>
    public class SmtpServer
    {
    }

    internal static class EventRaiser
    {
        internal static T Raise<T>(T source, Action<T> raise)
        {
            raise(source);
            return source;
        }
    }

    public enum DsnTypeRequested
    {
        Default, Never, Success, Failure, Delay
    }

    public struct RoutingAddress
    {
        private readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        private int At => address.LastIndexOf('@');
        public string LocalPart => At < 0 ? address : address.Substring(0, At);
        public string DomainPart => At < 0 ? "" : address.Substring(At + 1);
        public override string ToString() => address;
    }

    public struct SmtpResponse
    {
        private readonly string text;

        private SmtpResponse(string text)
        {
            this.text = text;
        }

        // A response is a reply code from 200 to 599, alone or followed by a space or a hyphen.
        public static bool TryParse(string text, out SmtpResponse response)
        {
            response = new SmtpResponse(text);
            return text != null && Regex.IsMatch(text, @"^[2-5][0-9][0-9]([ -]|$)");
        }

        public override string ToString() => text;
    }

    public class EnvelopeRecipient
    {
        internal EnvelopeRecipient(RoutingAddress address)
        {
            Address = address;
        }

        public RoutingAddress Address { get; }
        public DsnTypeRequested RequestedReports { get; set; }
    }

    public class EnvelopeRecipientCollection : Collection<EnvelopeRecipient>
    {
        public void Add(RoutingAddress address) => Add(new EnvelopeRecipient(address));
    }

    public class MailItem
    {
        public EnvelopeRecipientCollection Recipients { get; } = new EnvelopeRecipientCollection();
        public RoutingAddress FromAddress { get; set; }
        public EmailMessage Message { get; private set; } = EmailMessage.Load(new byte[0]);
        public long MimeStreamLength => Message.ToBytes().Length;

        public Stream GetMimeReadStream() => new MemoryStream(Message.ToBytes(), false);

        // What is written becomes the mail item's content when the stream is closed.
        public Stream GetMimeWriteStream() => new MimeWriteStream(this);

        private class MimeWriteStream : MemoryStream
        {
            private readonly MailItem mailItem;

            public MimeWriteStream(MailItem mailItem)
            {
                this.mailItem = mailItem;
            }

            protected override void Dispose(bool disposing)
            {
                mailItem.Message = EmailMessage.Load(ToArray());
                base.Dispose(disposing);
            }
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private string body = "";

        public MimePart RootPart { get; } = new MimePart();

        // The header block ends at the first empty line; a line that starts with white space
        // continues the header above it.
        internal static EmailMessage Load(byte[] content)
        {
            EmailMessage message = new EmailMessage();
            string text = Latin1.GetString(content);
            Match end = Regex.Match(text, @"\r?\n\r?\n");
            if (end.Success)
            {
                message.body = text.Substring(end.Index + end.Length);
                text = text.Substring(0, end.Index);
            }
            foreach (string line in Regex.Split(text, @"\r?\n(?![ \t])"))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    message.RootPart.Headers.AppendChild(new TextHeader(line.Substring(0, colon), line.Substring(colon + 1).TrimStart(' ', '\t')));
                }
            }
            return message;
        }

        internal byte[] ToBytes()
        {
            StringBuilder text = new StringBuilder();
            foreach (Header header in RootPart.Headers)
            {
                text.Append(header.Name).Append(": ").Append(header.Value).Append("\r\n");
            }
            return Latin1.GetBytes(text.Append("\r\n").Append(body).ToString());
        }
    }
}

namespace Microsoft.Exchange.Data.Mime
{
    public abstract class MimeNode
    {
        public struct Enumerator<T> where T : MimeNode
        {
            private List<T>.Enumerator items;

            internal Enumerator(List<T> list)
            {
                items = list.GetEnumerator();
            }

            public T Current => items.Current;
            public bool MoveNext() => items.MoveNext();
        }
    }

    public class MimePart : MimeNode
    {
        public HeaderList Headers { get; } = new HeaderList();
    }

    public class HeaderList : MimeNode
    {
        private readonly List<Header> headers = new List<Header>();

        public Enumerator<Header> GetEnumerator() => new Enumerator<Header>(headers);
        public void AppendChild(Header header) => headers.Add(header);
        public void RemoveChild(Header header) => headers.Remove(header);
    }

    public abstract class Header : MimeNode
    {
        protected Header(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        /// <summary>
        /// Read-only in this stub, while the Exchange Header.Value can also be set. Here a header
        /// can only be changed by removing it and appending a new one.
        /// </summary>
        public string Value { get; }
    }

    public class TextHeader : Header
    {
        public TextHeader(string name, string value) : base(name, value)
        {
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }

    public class SmtpSession
    {
        public SmtpSession(IPEndPoint remoteEndPoint)
        {
            RemoteEndPoint = remoteEndPoint;
        }

        public IPEndPoint RemoteEndPoint { get; }
    }

    public abstract class ReceiveEventArgs : EventArgs
    {
        protected ReceiveEventArgs(SmtpSession session)
        {
            SmtpSession = session;
        }

        public SmtpSession SmtpSession { get; }
    }

    public class HeloCommandEventArgs : ReceiveEventArgs
    {
        public HeloCommandEventArgs(SmtpSession session, string domain) : base(session)
        {
            Domain = domain;
        }

        public string Domain { get; }
    }

    public class EhloCommandEventArgs : HeloCommandEventArgs
    {
        public EhloCommandEventArgs(SmtpSession session, string domain) : base(session, domain)
        {
        }
    }

    public class MailCommandEventArgs : ReceiveEventArgs
    {
        public MailCommandEventArgs(SmtpSession session, RoutingAddress fromAddress) : base(session)
        {
            FromAddress = fromAddress;
        }

        public RoutingAddress FromAddress { get; }
    }

    public class RcptCommandEventArgs : ReceiveEventArgs
    {
        public RcptCommandEventArgs(SmtpSession session, RoutingAddress recipientAddress) : base(session)
        {
            RecipientAddress = recipientAddress;
        }

        public RoutingAddress RecipientAddress { get; }
    }

    public class DataCommandEventArgs : ReceiveEventArgs
    {
        public DataCommandEventArgs(SmtpSession session, MailItem mailItem) : base(session)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; }
    }

    public class EndOfDataEventArgs : DataCommandEventArgs
    {
        public EndOfDataEventArgs(SmtpSession session, MailItem mailItem) : base(session, mailItem)
        {
        }
    }

    public class DisconnectEventArgs : ReceiveEventArgs
    {
        public DisconnectEventArgs(SmtpSession session) : base(session)
        {
        }
    }

    // Records what the agent did: the response it rejected with, or that it dropped the session.
    public abstract class ReceiveEventSource
    {
        public SmtpResponse? Rejected { get; protected set; }
        public bool Disconnected { get; private set; }

        /// <summary>
        /// Only sets a flag in this stub, whereas Exchange closes the connection. Here the host has
        /// to check Disconnected and stop the session itself.
        /// </summary>
        public void Disconnect() => Disconnected = true;
    }

    public class ReceiveCommandEventSource : ReceiveEventSource
    {
        /// <summary>
        /// Only records the response in this stub. In Exchange the response goes to the client and
        /// the command does not go through, so here the caller must read Rejected itself.
        /// </summary>
        public void RejectCommand(SmtpResponse response) => Rejected = response;
    }

    public class ReceiveMessageEventSource : ReceiveEventSource
    {
        public void RejectMessage(SmtpResponse response) => Rejected = response;
    }

    public class DisconnectEventSource
    {
    }

    public delegate void HeloCommandEventHandler(ReceiveCommandEventSource source, HeloCommandEventArgs e);
    public delegate void EhloCommandEventHandler(ReceiveCommandEventSource source, EhloCommandEventArgs e);
    public delegate void MailCommandEventHandler(ReceiveCommandEventSource source, MailCommandEventArgs e);
    public delegate void RcptCommandEventHandler(ReceiveCommandEventSource source, RcptCommandEventArgs e);
    public delegate void DataCommandEventHandler(ReceiveCommandEventSource source, DataCommandEventArgs e);
    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);
    public delegate void DisconnectEventHandler(DisconnectEventSource source, DisconnectEventArgs e);

    public abstract class SmtpReceiveAgent
    {
        public event HeloCommandEventHandler OnHeloCommand;
        public event EhloCommandEventHandler OnEhloCommand;
        public event MailCommandEventHandler OnMailCommand;
        public event RcptCommandEventHandler OnRcptCommand;
        public event DataCommandEventHandler OnDataCommand;
        public event EndOfDataEventHandler OnEndOfData;
        public event DisconnectEventHandler OnDisconnect;

        // The host's part: each raises one event and gives back its source.
        public ReceiveCommandEventSource RaiseHeloCommand(HeloCommandEventArgs e) => EventRaiser.Raise(new ReceiveCommandEventSource(), s => OnHeloCommand?.Invoke(s, e));
        public ReceiveCommandEventSource RaiseEhloCommand(EhloCommandEventArgs e) => EventRaiser.Raise(new ReceiveCommandEventSource(), s => OnEhloCommand?.Invoke(s, e));
        public ReceiveCommandEventSource RaiseMailCommand(MailCommandEventArgs e) => EventRaiser.Raise(new ReceiveCommandEventSource(), s => OnMailCommand?.Invoke(s, e));
        public ReceiveCommandEventSource RaiseRcptCommand(RcptCommandEventArgs e) => EventRaiser.Raise(new ReceiveCommandEventSource(), s => OnRcptCommand?.Invoke(s, e));
        public ReceiveCommandEventSource RaiseDataCommand(DataCommandEventArgs e) => EventRaiser.Raise(new ReceiveCommandEventSource(), s => OnDataCommand?.Invoke(s, e));
        public ReceiveMessageEventSource RaiseEndOfData(EndOfDataEventArgs e) => EventRaiser.Raise(new ReceiveMessageEventSource(), s => OnEndOfData?.Invoke(s, e));
        public void RaiseDisconnect(DisconnectEventArgs e) => OnDisconnect?.Invoke(new DisconnectEventSource(), e);
    }
}

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public class QueuedMessageEventArgs : EventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; }
    }

    // Records whether the agent deleted the message.
    public abstract class QueuedMessageEventSource
    {
        public bool Deleted { get; private set; }

        /// <summary>
        /// Only records the deletion in this stub. Exchange deletes the queued message, while here
        /// the item stays as it was unless the host checks Deleted.
        /// </summary>
        public void Delete() => Deleted = true;
    }

    public class SubmittedMessageEventSource : QueuedMessageEventSource
    {
    }

    public class RoutedMessageEventSource : QueuedMessageEventSource
    {
    }

    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);
    public delegate void RoutedMessageEventHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent
    {
        public event SubmittedMessageEventHandler OnSubmittedMessage;
        public event RoutedMessageEventHandler OnRoutedMessage;

        // The host's part: each raises one event and gives back its source.
        public SubmittedMessageEventSource RaiseSubmittedMessage(QueuedMessageEventArgs e) => EventRaiser.Raise(new SubmittedMessageEventSource(), s => OnSubmittedMessage?.Invoke(s, e));
        public RoutedMessageEventSource RaiseRoutedMessage(QueuedMessageEventArgs e) => EventRaiser.Raise(new RoutedMessageEventSource(), s => OnRoutedMessage?.Invoke(s, e));
    }
}
