using System;
using System.Collections.Generic;
using System.Linq;

using System.Reflection;
using System.IO;

using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using ExAdaptorLib;
using Melmeto.Managed.Helpers;
using MelmetoAgentRegistrar;
using ExLogger;

namespace FenteTra
{
    /**
     * CAgentCounter class keeps a static counter of agents created. We have created this 
     * class so that we may use this count to determine the following:
     *  The first agent instance (for example, to register the adaptor).
     *  The last agent instance (for example, to unregister the adaptor).
     */
    public class CAgentCounter
    {
        /// <summary>
        /// These three counters are static, so every instance of this class reads and writes the
        /// same values. A new CAgentCounter is only a handle onto this shared state.
        /// </summary>
        static ulong smtpRef = 0;
        static ulong routingRef = 0;
        /// <summary>
        /// This single count covers both SMTP and routing agents. It reaches zero only after every
        /// agent of both kinds has been finalized.
        /// </summary>
        static ulong numAgents = 0;
        /// <summary>
        /// Agents are made on transport threads and finalized on the finalizer thread, so the
        /// counters are only read and written under this lock.
        /// </summary>
        static readonly object counterLock = new object();

        public ulong GetSmtpRef()
        {
            lock (counterLock)
            {
                // The counter is incremented first and then tested. Cookies run 1, 2, ... up to
                // ulong.MaxValue - 1, and the next call yields 0 instead of MaxValue. MaxValue itself
                // is never handed out.
                smtpRef = (++smtpRef == ulong.MaxValue) ? 0 : smtpRef;
                // Each cookie request counts as one live agent. This must be balanced by exactly one
                // DecrementAgents call, made from the finalizer.
                numAgents++;
                return smtpRef;
            }
        }

        public ulong GetRoutingRef()
        {
            lock (counterLock)
            {
                // This wraps the same way as GetSmtpRef but uses its own sequence, so an SMTP agent
                // and a routing agent can hold the same cookie number.
                routingRef = (++routingRef == ulong.MaxValue) ? 0 : routingRef;
                numAgents++;
                return routingRef; 
            }
        }

        public void DecrementAgents()
        {
            lock (counterLock)
            {
                // Nothing guards against going below zero. Because the value is unsigned, a decrement
                // at zero would wrap to ulong.MaxValue.
                numAgents--;
            }
        }

        public ulong NumAgents()
        {
            lock (counterLock)
            {
                return numAgents;
            }
        }
    }


    /******************************* SMTP AGENT ************************************/
    /**
     * MelmetoSmtpAgentFactory is constructor class for the SMTP agent. Called when
     * an instance of the agent is created.
     */
    public sealed class MelmetoSmtpAgentFactory : SmtpReceiveAgentFactory
    {
        public override SmtpReceiveAgent CreateAgent(Microsoft.Exchange.Data.Transport.SmtpServer server)
        {
            return new MelmetoSmtpAgent();
        }
    }

    /**
     * MelmetoSmtpAgent represents a new instance of an SMTP agent .  
     * SmtpReceiveAgent provides the methods that must be implemented by a receive 
     * SMTP agent. When implementing your own agent, you must derive your agent from 
     * SmtpReceiveAgent.
     * 
     * The MelmetoSmtpAgent class uses a simple logging mechanism to enable debugging.
     * 
     */
    public class MelmetoSmtpAgent : SmtpReceiveAgent
    {
        
        private static Logger m_Log = new Logger();
        /// <summary>
        /// The cookie only tags log lines with the agent instance. Nothing else in this file uses
        /// it.
        /// </summary>
        private ulong m_Cookie;

        //  Instance of the Melmeto Adaptor
        private ExAdaptorLib.ExWrapper adaptor = new ExWrapperClass();

        public MelmetoSmtpAgent()
        {  
            // assign a cookie to this instance
            CAgentCounter agentCounter = new CAgentCounter();
            // Taking a cookie also bumps the shared agent count that the finalizer later uses to
            // detect the last agent.
            m_Cookie = agentCounter.GetSmtpRef();
            
            m_Log.Log(LogLevel.INFO, "Created MelmetoSmtpAgent instance with magick cookie : {0}", m_Cookie);
            
            // call the Melmeto method to initialize the sink connector 
            adaptor.Protocol();

            //
            // Hook up the handler such that any registered event will cause to assembly resolver to be called.
            // It is taken off first, so that each kind of agent hooks it up only once.
            //
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(AssemblyResolver);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);

            // Register the agent's SMTP event handlers
            OnHeloCommand += new HeloCommandEventHandler(this.HeloEventHandler);
            // Every SMTP handler below follows the same steps. It sets the command text, sets
            // session data with the remote IP, runs Execute, then checks EndProtocolConversation.
            OnEhloCommand += new EhloCommandEventHandler(this.EhloEventHandler);            
            OnMailCommand += new MailCommandEventHandler(this.MailEventHandler);
            OnRcptCommand += new RcptCommandEventHandler(this.RcptEventHandler);            
            OnDataCommand += new DataCommandEventHandler(this.DataEventHandler);
            OnEndOfData += new EndOfDataEventHandler(this.EndDataEventHandler);
            OnDisconnect += new DisconnectEventHandler(this.QuitEventHandler);
        }

        //
        //  Destructor
        //
        ~MelmetoSmtpAgent()
        {
            // decrement agent count
            CAgentCounter agentCounter = new CAgentCounter();
            agentCounter.DecrementAgents();

            m_Log.Log(LogLevel.INFO, "Destroying MelmetoSmtpAgent instance with magick cookie : {0}", m_Cookie);
            m_Log.Log(LogLevel.INFO, "MelmetoSmtpAgent. Number of Agents = {0}", agentCounter.NumAgents());

            // This is the last agent instance - release the adaptor COM object
            if (agentCounter.NumAgents() == 0)
            {
                m_Log.Log(LogLevel.INFO, "Last Agent. Releasing Melmeto Sinks  Cookie :{0}", m_Cookie);
                adaptor = new ExWrapperClass();
                adaptor.ReleaseMelmetoSinks();
                
            }

        }

        //
        //  HeloEvent     
        //
        private void HeloEventHandler(ReceiveCommandEventSource source, HeloCommandEventArgs eventArg)
        {
            m_Log.Log(LogLevel.INFO, "MelmetoSmtpAgent.HeloEventHandler Cookie :{0}", m_Cookie );
            try
            {
                // construct command string and pass it to the adaptor
                string commandString = "helo ";
                commandString += eventArg.Domain;
                adaptor.SetProtocolISICCData("Command", commandString);
                string remoteAddress = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                // The client's remote IP is passed with the same key 0x06 in every handler, so the
                // engine always sees it alongside the command.
                adaptor.SetProtocolISessionData(0x06,remoteAddress);

                // call the execute method
                adaptor.Execute();       
                                
                // A result of 1 means the engine wants a response sent. Any other value lets the
                // command continue unchanged.
                if (adaptor.EndProtocolConversation() == 1)
                {                                        
                    string responseString = adaptor.GetProtocolResponse();
                    SmtpResponse ourResponse;
                    // If the engine's response text does not parse as an SMTP response, there is
                    // no reply to send, so the session is dropped. A parsed response is sent as a
                    // rejection of this command.
                    if (!SmtpResponse.TryParse(responseString, out ourResponse))
                    {

                        source.Disconnect();
                    }
                    else
                    {
                        source.RejectCommand(ourResponse);
                    }
                }

            }
            catch (Exception ex)
            {
                // All exceptions are swallowed here. If the engine fails, the command is accepted
                // as though no response had been requested.
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: HeloEventHandler Cookie :{0} Error:{1}", m_Cookie, ex.ToString());
            }           

        }


        //
        //  EhloEvent handler
        //
        private void EhloEventHandler(ReceiveCommandEventSource source, EhloCommandEventArgs eventArg)
        {
            m_Log.Log(LogLevel.INFO, "MelmetoSmtpAgent.EhloEventHandler Cookie :{0}", m_Cookie);
            try
            {
                // construct command string and pass it to the adaptor
                string commandString = "ehlo ";
                commandString += eventArg.Domain;
                
                adaptor.SetProtocolISICCData("Command", commandString);

                string remoteAddress = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                adaptor.SetProtocolISessionData(0x06, remoteAddress);

                adaptor.Execute();
                
                if (adaptor.EndProtocolConversation() == 1)
                {                                       
                    string responseString = adaptor.GetProtocolResponse();
                    SmtpResponse ourResponse;
                    if (!SmtpResponse.TryParse(responseString, out ourResponse))
                    {

                        source.Disconnect();
                    }
                    else
                    {
                        source.RejectCommand(ourResponse);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: EhloEventHandler Cookie:{0} Error:{1}",m_Cookie, ex.ToString());
            }
        }
        
        // <summary>
        // This event is raised when MAIL FROM: command is issued (XEXCH50 custom verb is sent from client before this)
        // </summary>        
        private void MailEventHandler(ReceiveCommandEventSource source, MailCommandEventArgs eventArg)
        {
            m_Log.Log(LogLevel.INFO, "MelmetoSmtpAgent.MailEventHandler Cookie :{0}", m_Cookie);
            try
            {
                // call the Melmeto method to flush the message buffer if we already have opened a
                // stream i.e if we already have a message
                adaptor.FlushMessage();

                // construct command string and pass it to the adaptor
                string commandString = "mail FROM:";               
                commandString += "<" + eventArg.FromAddress.LocalPart + "@" + eventArg.FromAddress.DomainPart + ">";
                adaptor.SetProtocolISICCData("Command", commandString);
                string remoteAddress = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                adaptor.SetProtocolISessionData(0x06, remoteAddress);
                
                adaptor.Execute(); 

                // if the return value is 1 then we need to send the return response
                if (adaptor.EndProtocolConversation() == 1)
                {                                
                    string responseString = adaptor.GetProtocolResponse();
                    SmtpResponse ourResponse;
                    if (!SmtpResponse.TryParse(responseString, out ourResponse))
                    {                        
                        source.Disconnect();
                    }
                    else
                    {                        
                        source.RejectCommand(ourResponse);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: MailEventHandler Cookie :{0} Error :{1}", m_Cookie, ex.ToString());
            }

        }
       
        //
        // This event is raised when RCPT TO: command is issued once for each recipient:
        //
        private void RcptEventHandler(ReceiveCommandEventSource source, RcptCommandEventArgs eventArg)
        {
            m_Log.Log(LogLevel.INFO, "MelmetoSmtpAgent.RcptEventHandler Cookie :{0}", m_Cookie);
            try
            {
                // construct command string and pass it to the adaptor
                string commandString = "rcpt ";
                commandString += "TO:";
                commandString += "<" + eventArg.RecipientAddress.LocalPart + "@" + eventArg.RecipientAddress.DomainPart + ">";
                adaptor.SetProtocolISICCData("Command", commandString);
                string remoteAddress = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                adaptor.SetProtocolISessionData(0x06, remoteAddress);
                
                adaptor.Execute();
                
                // if the return value is 1 then we need to send the return response
                if (adaptor.EndProtocolConversation() == 1)
                {                                        
                    string responseString = adaptor.GetProtocolResponse();
                    SmtpResponse ourResponse;
                    if (!SmtpResponse.TryParse(responseString, out ourResponse))
                    {                        
                        source.Disconnect();
                    }
                    else
                    {                        
                        source.RejectCommand(ourResponse);
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: RcptEventHandler Cookie :{0} Error :{1}", m_Cookie, ex.ToString());
            }
        }
        
        //
        //   DataEvent is sent by client when actual data is to be sent (before stream)
        //
        private void DataEventHandler(ReceiveCommandEventSource source, DataCommandEventArgs eventArg)
        {
            m_Log.Log(LogLevel.INFO, "MelmetoSmtpAgent.DataEventHandler Cookie :{0}",m_Cookie );
            try
            {
                // construct command string and pass it to the adaptor
                string commandString = "bdat ";

                // The command sent is "bdat" followed by the MIME stream length, regardless of
                // whether the client actually used DATA. For example, a length of 2048 gives "bdat
                // 2048".
                commandString = commandString + eventArg.MailItem.MimeStreamLength;
                adaptor.SetProtocolISICCData("Command", commandString);
                string remoteAddress = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                adaptor.SetProtocolISessionData(0x06, remoteAddress);

                adaptor.Execute();
                if (adaptor.EndProtocolConversation() == 1)
                {                    
                    string responseString = adaptor.GetProtocolResponse();
                    SmtpResponse ourResponse;
                    if (!SmtpResponse.TryParse(responseString, out ourResponse))
                    {                        
                        source.Disconnect();
                    }
                    else
                    {                        
                        source.RejectCommand(ourResponse);
                    }

                }
            }
            catch (Exception ex)
            {
                 m_Log.Log(LogLevel.ERROR, "EXCEPTION: DataEventHandler Cookie:{0} Error :{1}", m_Cookie, ex.ToString());
            }
        }
        
        // <summary>
        // This event is raised at end of data. We'll do stream update to adaptor and then the Melmeto processing
        // </summary>       
        void EndDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs eventArg)
        {
            m_Log.Log(LogLevel.INFO, "MelmetoSmtpAgent.EndDataEventHandler Cookie :{0}", m_Cookie);
            try
            {
                ExHelper exHelper = new ExHelper(m_Cookie);

                string commandString = "_eod ";
                adaptor.SetProtocolISICCData("Command", commandString);
                string remoteAddress = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                adaptor.SetProtocolISessionData(0x06, remoteAddress);
                // The message body is streamed to the engine before Execute runs, so the engine
                // can rewrite it during Execute.
                exHelper.Stream_MailItemToAdaptor(eventArg.MailItem, adaptor);
                
                adaptor.Execute(); 

                // if the return value is 1 then we need to send the return response
                if (adaptor.EndProtocolConversation() == 1)
                {                    
                    string responseString = adaptor.GetProtocolResponse();
                    SmtpResponse ourResponse;
                    if (!SmtpResponse.TryParse(responseString, out ourResponse))
                    {
                        source.Disconnect();
                    }
                    else
                    {
                        // At end of data, the parsed response rejects the whole message rather
                        // than a single command.
                        source.RejectMessage(ourResponse);
                    }
                }
                else
                {
                    // copy the adaptor stream contents back to the mail item stream
                    exHelper.Stream_AdaptorToMailItem(adaptor, eventArg.MailItem);
                    // copy the adaptor's custom properties back to our message                    
                    exHelper.CustomProperties_AdaptorToMailItem(adaptor, eventArg.MailItem);
                }
                
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: EndDataEventHandler Cookie :{0} Error :{1}", m_Cookie, ex.ToString());
            }
        }
        
        private void QuitEventHandler(DisconnectEventSource source, DisconnectEventArgs eventArg)
        {                
            m_Log.Log(LogLevel.INFO, "MelmetoSmtpAgent.QuitEventHandler Cookie :{0}", m_Cookie);
            try
            {
                string commandString = "quit ";
                adaptor.SetProtocolISICCData("Command", commandString);
                string remoteAddress = eventArg.SmtpSession.RemoteEndPoint.Address.ToString();
                adaptor.SetProtocolISessionData(0x06, remoteAddress);
                // The quit command's result is not checked. A disconnect cannot be rejected.
                adaptor.Execute();
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: QuitEventHandler Cookie :{0} Error :{1}", m_Cookie, ex.ToString());
            }
        }

        static Assembly AssemblyResolver(object p, ResolveEventArgs args)
        {

            // Only assemblies whose requested name contains "Melmeto" are resolved from the
            // install directory. Returning null leaves all other names to the normal binding
            // rules.
            if (args.Name.Contains("Melmeto"))
            {
                String melmetoInstallDir = Utilities.GetMelmetoInstallDirectory();

                return Assembly.LoadFrom(Path.Combine(melmetoInstallDir,
                                                       args.Name.Split(',')[0] + ".dll"));
            }
            else
            {
                return null;
            }
        }

    }

    /******************************* ROUTING AGENT ************************************/

    /**
     * MelmetoRoutingAgentFactory is constructor class for the Routing agent. Called when
     * an instance of the agent is created.
     */
    public sealed class MelmetoRoutingAgentFactory : RoutingAgentFactory
    {
        /* Create the routing agent for the exts object. */
        public override RoutingAgent CreateAgent(Microsoft.Exchange.Data.Transport.SmtpServer server)
        {
            return new MelmetoRoutingAgent();
        }
    }

    /**
     * MelmetoRoutingAgent represents a new instance of an Routing agent .  
     * RoutingAgent provides the methods that must be implemented by a receive 
     * Routing agent. When implementing your own agent, you must derive your agent from 
     * RoutingAgent.
     * 
     * The MelmetoRoutingAgent class uses a simple logging mechanism to enable debugging.
     * 
     */
    public class MelmetoRoutingAgent : RoutingAgent
    {
        private static Logger m_Log = new Logger();
        private ulong m_Cookie;

        // Instance of the Melmeto Adaptor
        private ExWrapper m_Adaptor = new ExWrapperClass();

        public MelmetoRoutingAgent()
        {
            //
            // Hook up the handler such that any registered event will cause to assembly resolver to be called.
            // It is taken off first, so that each kind of agent hooks it up only once.
            //
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(AssemblyResolver);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);

            // assign a cookie to this instance
            CAgentCounter agentCounter = new CAgentCounter();
            // This takes a routing cookie and also increments the agent count shared with the SMTP
            // agents.
            m_Cookie = agentCounter.GetRoutingRef();

            m_Log.Log(LogLevel.INFO, "Created MelmetoRoutingAgent instance with magick cookie : {0}", m_Cookie);

            m_Log.Log(LogLevel.INFO, "MelmetoRoutingAgent. Number of Agents = {0}", agentCounter.NumAgents());

            // register events we handle in this agent
            OnSubmittedMessage += new SubmittedMessageEventHandler(this.MelmetoSubmittedHandler);
            OnRoutedMessage += new RoutedMessageEventHandler(this.MelmetoRoutingHandler);
        }

        //
        //  Destructor
        //
        ~MelmetoRoutingAgent()
        {
            // decrement agent count
            CAgentCounter agentCounter = new CAgentCounter();
            agentCounter.DecrementAgents();

            m_Log.Log(LogLevel.INFO, "Destroying MelmetoRoutingAgent instance with magick cookie : {0}", m_Cookie);
            m_Log.Log(LogLevel.INFO, "MelmetoRoutingAgent. Number of Agents = {0}", agentCounter.NumAgents());

            // This is the last agent instance - release the adaptor COM object
            if (agentCounter.NumAgents() == 0)
            {
                m_Log.Log(LogLevel.INFO, "Last Agent. Releasing Melmeto Sinks  Cookie :{0}", m_Cookie);
                m_Adaptor.ReleaseMelmetoSinks();
            }

        }

        //
        //  This handler will get called when a message is submitted 
        //
        private void MelmetoSubmittedHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs eventArg)
        {
            m_Log.Log(LogLevel.INFO, "MelmetoSubmittedHandler Cookie :{0}", m_Cookie);
            try
            {
                ExHelper exHelper = new ExHelper(m_Cookie);

                // generate the stream - no params
                m_Adaptor.MsgSub();
                Dictionary<string, DsnTypeRequested> originalDSNParameter = new Dictionary<string, DsnTypeRequested>();
                string msg;
                foreach (EnvelopeRecipient recip in eventArg.MailItem.Recipients)
                {
                    // store the original DSN requirements for each recipient
                    originalDSNParameter[recip.Address.ToString().ToLower()] = recip.RequestedReports;

                    msg = "Envelope Recipient: " + (recip.Address.ToString()) + " (DSN:" + recip.RequestedReports + ")";
                    m_Log.Log(LogLevel.INFO, msg);
                }

                // Copy mailitem info into the adaptor object.
                exHelper.CustomProperties_MailItemToAdaptor(eventArg.MailItem, m_Adaptor);
                exHelper.StripCustomPropertyHeadersFromMailItem(eventArg.MailItem);
                exHelper.Stream_MailItemToAdaptor(eventArg.MailItem, m_Adaptor);                               
                       
                // add the envelope recipients
                exHelper.AddEnvelopeCorrespondents(eventArg.MailItem, m_Adaptor);

                // call the execute method
                m_Adaptor.Execute();

                
                m_Log.Log(LogLevel.INFO, "MelmetoSubmittedHandler Execute() complete, Cookie :{0}", m_Cookie);

                // Did we get a message aborted instruction
                if (m_Adaptor.MessageAborted() == 1)
                {
                    // Strip message from the pipeline
                    source.Delete();

                    m_Log.Log(LogLevel.WARN,"Message aborted by MelmetoSubmittedHandler() Cookie :{0}", m_Cookie);
                }
                else
                {
                    // copy the adaptor contents back to the mail item
                    exHelper.Stream_AdaptorToMailItem(m_Adaptor, eventArg.MailItem);                                        
                    
                    // copy the adaptor's custom properties back to our message
                    exHelper.CustomProperties_AdaptorToMailItem(m_Adaptor, eventArg.MailItem);
                    
                    // set the envelope recipients
                    exHelper.SetEnvelopeCorrespondents(m_Adaptor, eventArg.MailItem, originalDSNParameter);
                   
                }
                // Send out any new mail
                SendGeneratedEmails(m_Adaptor, exHelper);
            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: MelmetoSubmittedHandler Cookie :{0} Error:{1}", m_Cookie, ex.ToString());
            }
        }

        //
        //  This handler will get called when the routing process is done
        //
        private void MelmetoRoutingHandler(RoutedMessageEventSource source, QueuedMessageEventArgs eventArg)
        {
            m_Log.Log(LogLevel.INFO, "MelmetoRoutingHandler Cookie :{0}", m_Cookie);
            try
            {
                // stream conversion helpers
                ExHelper exHelper = new ExHelper(m_Cookie);

                // generate the stream - no params
                m_Adaptor.Routing();  
           
                string msg;
                foreach (EnvelopeRecipient recip in eventArg.MailItem.Recipients)
                {
                    msg = "Envelope Recipient: " + (recip.Address.ToString());
                    m_Log.Log(LogLevel.INFO, msg);
                }

                // Copy mailitem info into the adaptor object.
                exHelper.CustomProperties_MailItemToAdaptor(eventArg.MailItem, m_Adaptor);
                exHelper.StripCustomPropertyHeadersFromMailItem(eventArg.MailItem);
                exHelper.Stream_MailItemToAdaptor(eventArg.MailItem, m_Adaptor);

                // add the envelope recipients
                exHelper.AddEnvelopeCorrespondents(eventArg.MailItem, m_Adaptor);

                // call the execute method
                m_Adaptor.Execute();
               
                m_Log.Log(LogLevel.INFO, "MelmetoRoutingHandler Execute() complete, magick cookie {0}",m_Cookie);

                // Did we get a message aborted instruction
                if (m_Adaptor.MessageAborted() == 1)
                {
                    // Strip message from the pipeline
                    source.Delete();
                    
                    m_Log.Log(LogLevel.WARN, "Message aborted by MelmetoRoutingHandler() Cookie :{0}", m_Cookie);
                }
                else
                {
                    // copy the adaptor contents back to the mail item
                    exHelper.Stream_AdaptorToMailItem(m_Adaptor, eventArg.MailItem);

                    // Custom property headers are stripped again after the engine's stream is
                    // copied back, so any such headers the engine wrote into the body are removed.
                    exHelper.StripCustomPropertyHeadersFromMailItem(eventArg.MailItem);
                }

                // Send out any new mail
                SendGeneratedEmails(m_Adaptor, exHelper);

            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: MelmetoRoutingHandler Cookie :{0} Error :{1}", m_Cookie, ex.ToString());

            }
        }

        //
        // SendGeneratedEmails
        //
        private void SendGeneratedEmails(ExWrapper adaptor, ExHelper helper)
        {
            try
            {
                // Each result item becomes one .eml file in the replay directory. A count of 0
                // returns before the registrar is consulted.
                int nResultsCount = adaptor.GetResultsCount();

                //
                // m_Log.Log Send count
                m_Log.Log(LogLevel.INFO, "SendGeneratedEmails()  emails to send :{0}", nResultsCount);

                //
                // If no emails then return
                //
                if (nResultsCount == 0)
                {
                    return;
                }
                MelmetoRegistrar registrar = new MelmetoRegistrar();
                string localReplayDirPath = registrar.GetReplayDirectoryPath();

                m_Log.Log(LogLevel.INFO, "Got Replay Directory : {0}", localReplayDirPath);
                
                Byte[] buffer = new Byte[4096];

                for (int i = 0; i < nResultsCount; i++)
                {
                    String sender;
                    String recipient;

                    adaptor.GetResultsItemSenderRecips(i, out sender, out recipient);

                    String senderHeader = "X-Sender: " + sender;
                    String receiverHeader = "X-Receiver: " + recipient;

                    // Empty sender or recipient values are only logged. The file is still written
                    // with an empty X-Sender or X-Receiver header.
                    if ((sender.Length == 0) || (recipient.Length == 0))
                    {
                        m_Log.Log(LogLevel.ERROR, "SendGeneratedEmails() generating an invalid email. x-sender or x-receiver empty");
                    }

                    String receivedHeader = "Received: EMU";

                    // The envelope headers are written first in text mode. The engine's message
                    // bytes are then appended after them in binary.
                    String tempName = Path.GetTempFileName();
                    TextWriter temp = new StreamWriter(tempName);

                    temp.WriteLine(senderHeader);
                    temp.WriteLine(receiverHeader);
                    temp.WriteLine(receivedHeader);
                    temp.Flush();
                    temp.Close();

                    // This prepares item i before its stream is fetched below.
                    adaptor.PrepResultsItemForSubmission(i);

                    Stream tempStream = new FileStream(tempName, FileMode.Append, FileAccess.Write);

                    Stream adaptorStream = new IStreamAdaptor((System.Runtime.InteropServices.ComTypes.IStream)adaptor.GetResultsItemStream(i));

                    // Loop getting output from the COM stream and copying it into the pickup folder stream
                    int bytesRead = 0;                    
                    do
                    {
                        // Read returns 0 only at the end of the stream. That final zero-length
                        // Write writes nothing, and then the loop stops.
                        bytesRead = adaptorStream.Read(buffer, 0, buffer.Length);
                        tempStream.Write(buffer, 0, bytesRead); 
                    } while (bytesRead != 0);

                    tempStream.Flush();
                    tempStream.Close();
                    adaptorStream.Close();

                    // The file is built in the temp folder and only moved into the replay
                    // directory once it is complete, so that directory never receives a partial
                    // file. The "N" format gives 32 hex digits with no hyphens, for example
                    // "3f2a...9c.eml".
                    String newName = localReplayDirPath + "\\" + System.Guid.NewGuid().ToString("N") + ".eml";
                    File.Move(tempName, newName);
                   
                    m_Log.Log(LogLevel.INFO, "Email created as :{0}",newName);
                }

            }
            catch (Exception ex)
            {
                m_Log.Log(LogLevel.ERROR, "EXCEPTION: SendGeneratedEmails :{0}", ex.ToString());
            }
        }        

        static Assembly AssemblyResolver(object p, ResolveEventArgs args)
        {

            if (args.Name.Contains("Melmeto"))
            {
                String melmetoInstallDir = Utilities.GetMelmetoInstallDirectory();

                return Assembly.LoadFrom(Path.Combine(melmetoInstallDir,
                                                       args.Name.Split(',')[0] + ".dll"));
            }
            else
            {
                return null;
            }
        }
    }

    /* Diag Utilities */ 
    public class Utilities {
        
        private Utilities()
        {
        }

        public static String GetMelmetoInstallDirectory()
        {
            String path = "";
            // The install directory comes from the ControlFilePath value under this registry key.
            Microsoft.Win32.RegistryKey subKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Melmeto Ltd\\melmeTo");

            if (subKey != null)
            {
                path = subKey.GetValue("ControlFilePath", "").ToString();
                subKey.Close();
            }

            // With no key, or no or an empty value, the folder of the running executable is used instead.
            // For example, "C:\\p\\host.exe" becomes "C:\\p".
            if (path.Length == 0)
            {
                // if no registry key - assume we are running melmeto and use the current process dir
                System.Diagnostics.Process currentProc = System.Diagnostics.Process.GetCurrentProcess();
                path = currentProc.MainModule.FileName;
                int lastSlashIndex = path.LastIndexOf(Path.DirectorySeparatorChar);
                path = path.Remove(lastSlashIndex);
            }


            return path;

        }
    }
  
    /// <summary>
    /// This is a stub so that the OPS working visual studio solution will compile.
    /// We want the option available to support exch2007 administration.
    /// If we do actually implement the administration class we should then factor
    /// this out into a common assemlby shared with the Smtp, Store and Exchv2007 
    /// assemblies
    /// </summary>
    internal class MelmetoExchangePSProvider
    {
        public MelmetoExchangePSProvider()
        {
        }
    }
}
