using ExAdaptorLib;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Melmeto.Managed.Helpers;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Mime;

namespace FenteTra
{
    /// <remarks>
    /// This is a specific version of the Adaptor helper for Exchange 2007.
    /// It will process an `Envelope` not a mail item so many of the functions
    /// are different to the Exchange 2003 version.
    /// </remarks>
    public class ExHelper
    {
        ExLogger.Logger m_Log;
        ulong m_Cookie;
        /// <summary>
        /// This is the header name used to carry each encoded custom property inside the message.
        /// </summary>
        private string custHeaderName = "X-ExProperty";

        #region General Functions

        public ExHelper(ulong cookie)
        {
            m_Cookie = cookie;
            m_Log = new ExLogger.Logger();
        }


        public void Stream_MailItemToAdaptor(MailItem mailItem, ExWrapper wrapper)
        {
            // The COM stream object is wrapped so it can be used as a System.IO.Stream.
            // StreamSourceToTarget closes that wrapper when it finishes.
            System.Runtime.InteropServices.ComTypes.IStream stmTarget = (System.Runtime.InteropServices.ComTypes.IStream)wrapper.GetCDOStream();
            IStreamAdaptor targetStream = new IStreamAdaptor(stmTarget);

            // Both streams are closed when the copy ends, also when it fails.
            using (System.IO.Stream sourceStream = mailItem.GetMimeReadStream())
            using (targetStream)
            {
                StreamSourceToTarget(sourceStream, targetStream);
            }
        }

        public void Stream_AdaptorToMailItem(ExWrapper wrapper, MailItem mailItem)
        {
            System.Runtime.InteropServices.ComTypes.IStream stmSource = (System.Runtime.InteropServices.ComTypes.IStream)wrapper.GetCDOStream();
            IStreamAdaptor sourceStream = new IStreamAdaptor(stmSource);

            System.IO.Stream targetStream = mailItem.GetMimeWriteStream();

            StreamSourceToTarget(sourceStream, targetStream);
        }

        /// <param name="stmSource"></param>
        /// <param name="stmTarget"></param>
        public void StreamSourceToTarget(System.IO.Stream stmSource, System.IO.Stream stmTarget)
        {
  
            // The 32768-byte buffer is reused, and each Write only copies the count returned by
            // Read.
            byte[] buf = new byte[32768];
            int read = 0;
            do
            {
                // A return of 0 means end of stream. That 0-byte write is harmless and is what
                // ends the loop.
                read = stmSource.Read(buf, 0, buf.Length);
                stmTarget.Write(buf, 0, read);
            } while (read != 0);                
            
            // The target is flushed and closed here. The caller must not write to it afterwards,
            // and for the mail item write stream this is what commits the new MIME content.
            stmTarget.Flush();
            stmTarget.Close();                       
        }

        ///<remarks>
        /// This function gathers the recipients from an Exchange (2007) Envelope
        /// and stuffs them into the Adaptor as a semi-colon delimited string.
        /// </remarks>
        public void AddEnvelopeCorrespondents(MailItem mailItem, ExWrapper wrapper)
        {
            m_Log.Log(ExLogger.LogLevel.DEBUG, "AddEnvelopeCorrespondents {0}", m_Cookie);

            string sRecips = "";
            foreach (EnvelopeRecipient recip in mailItem.Recipients)
            {
                // Each address is followed by ";" including the last, so three recipients give
                // "a;b;c;". An empty recipient list gives "".
                sRecips += recip.Address.ToString() + ";";
            }

            //get the email receipents and sender properties from mailItem and set it to wrapper       
            wrapper.EnvelopeRecipients = sRecips;
            wrapper.EnvelopeSender = mailItem.FromAddress.ToString();

        }


        ///<remarks>
        /// This function takes a semi-colon delimited Recipients string from the Adaptor object and
        /// and converts it back into an Exchange (2007) Envelope by adding ENvelopeRecipient objects in the
        /// MailItem object. 
        /// 
        /// It then uses a Dictionary (colRecips) to match recipients to report flags because
        /// the deafult is NEVER.
        /// </remarks>
        public void SetEnvelopeCorrespondents(ExWrapper wrapper, MailItem mailItem, Dictionary<string, DsnTypeRequested> colRecips )
        {
            m_Log.Log(ExLogger.LogLevel.DEBUG, "SetEnvelopeCorrespondents {0}", m_Cookie);
            wrapper.GetEnvelopeData();
            string sRecips = wrapper.EnvelopeRecipients;

            // Commas are also treated as separators, so "a@x,b@x;c@x" splits into three
            // recipients. A trailing ";" (as AddEnvelopeCorrespondents writes) leaves an empty
            // last entry, which adds no recipient.
            sRecips = sRecips.Replace(',', ';');
            string[] recipients = sRecips.Split(';');

            // Every recipient on the envelope is replaced by the adaptor's list, so any recipient
            // the adaptor dropped is lost. Recipients without a colRecips entry keep the default
            // report setting.
            mailItem.Recipients.Clear();


            foreach (string strItem in recipients)
            {
                // Addresses are lower-cased before lookup, so the colRecips keys have to be
                // lower-case too or the report flags will not match.
                string RecipientAddress = strItem.Trim().ToLower();
                if (RecipientAddress.Length == 0)
                    continue;
                RoutingAddress newRecipient = new RoutingAddress(RecipientAddress);

                mailItem.Recipients.Add(newRecipient);


                if (colRecips.ContainsKey(RecipientAddress))
                {
                    //again when talking of recipient here, it means an index to the recipient list of mailItem.
                    mailItem.Recipients[mailItem.Recipients.Count - 1].RequestedReports = colRecips[RecipientAddress];
                }

                m_Log.Log(ExLogger.LogLevel.DEBUG, "Recipient {0}({1}) has flag {2}", RecipientAddress, mailItem.Recipients[mailItem.Recipients.Count - 1].Address, mailItem.Recipients[mailItem.Recipients.Count - 1].RequestedReports);
            }

            string sndr = wrapper.EnvelopeSender;
            // The sender is replaced as well, using the adaptor's sender string exactly as it
            // comes, without trimming or lower-casing.
            mailItem.FromAddress = new RoutingAddress(sndr);
        }

        #endregion //General Functions


        /// <summary>
        /// This function performs a copy of the custom properties from the mail item into the adaptor wrapper
        /// Aiming to the adaptor use correct data 
        /// </summary>
        /// <param name="mail"></param>
        /// <param name="adaptor"></param>
        public void CustomProperties_MailItemToAdaptor(MailItem mail, ExWrapper adaptor)
        {
            m_Log.Log(ExLogger.LogLevel.DEBUG, "CustomProperties_FromMailItemHeadersToAdaptorProps {0}", m_Cookie);

            if (mail == null)
                return;
            try
            {
                System.Collections.ArrayList colProps = GetCustomPropertiesFromMailItem(mail);

                foreach (string prop in colProps)
                {
                    adaptor.SetEncodedCustomPropItem(prop);
                }
            }
            catch (Exception e)
            {
                m_Log.Log(ExLogger.LogLevel.ERROR, "EXCEPTION: CustomProperties_FromMailItemHeadersToAdaptorProps :{0}", e);
            }
        }

        /// <param name="adaptor"></param>
        /// <param name="mailItem"></param>
        /// <remarks>
        /// This function performs a copy of the custom properties from adaptor wrapper 
        /// into the mail item for couple of reasons .
        /// 1. Restore for Changes that the core did not know could be performed
        /// 2. Flow Down Custom Properties for logging and Reporting purpose.
        /// </remarks>
        public void CustomProperties_AdaptorToMailItem(ExWrapper adaptor, MailItem mailItem)
        {

            m_Log.Log(ExLogger.LogLevel.DEBUG, "CustomProperties_FromAdaptorPropsToMailItemHeaders {0}", m_Cookie);

            if (mailItem == null || mailItem.Message == null)
                return;
            try
            {
                // Any failure while reading or appending is logged and swallowed, so the mail item
                // can end up with only some of the headers.
                System.Collections.ArrayList colProps = GetCustomPropertiesFromAdaptor(adaptor);

                //NOTE!! the custom property header is always append ( Not insert ) 

                for (int i = 0; i < colProps.Count; i++)
                {
                    // Each property becomes its own header, so n properties add n headers under
                    // the same name. Calling this twice without
                    // StripCustomPropertyHeadersFromMailItem first will duplicate them.
                    TextHeader textHeader = new TextHeader(custHeaderName, colProps[i] as string);
                    // AppendChild puts the header at the end, so the order of the properties is
                    // kept and GetCustomPropertiesFromMailItem reads them back in that same order.
                    mailItem.Message.RootPart.Headers.AppendChild(textHeader); 
                }

            }
            catch (Exception e)
            {
                m_Log.Log(ExLogger.LogLevel.ERROR, "EXCEPTION: CustomProperties_FromAdaptorPropsToMailItemHeaders {0}", e);
            }
        }

        /// <param name="name"></param>
        /// <param name="email"></param>
        /// <returns></returns>
        public Microsoft.Exchange.Data.Mime.Header GetHeader(string name, Microsoft.Exchange.Data.Transport.Email.EmailMessage email)
        {
            m_Log.Log(ExLogger.LogLevel.DEBUG, "GetHeaderVal {0}, {1}", m_Cookie, name);
            Microsoft.Exchange.Data.Mime.MimeNode.Enumerator<Microsoft.Exchange.Data.Mime.Header> headerEnum = email.RootPart.Headers.GetEnumerator();
            while (headerEnum.MoveNext())
            {
                // Only the first header with this exact name is returned. If there is none, the
                // result is null.
                if (headerEnum.Current.Name == name)
                {
                    return headerEnum.Current;
                }
            }
            return null;
        }

        /// <param name="adaptor"></param>
        protected System.Collections.ArrayList GetCustomPropertiesFromAdaptor(ExWrapper adaptor)
        {
            //returns ArrayList of string one per custom property setting

            m_Log.Log(ExLogger.LogLevel.DEBUG, "GetCustomPropertiesFromAdaptor {0}", m_Cookie);

            System.Collections.ArrayList arrProps = new System.Collections.ArrayList();

            uint lCount = adaptor.GetNumCustomProps();
            for (uint i = 0; i < lCount; i++)
            {
                string encProp = null;

                // Indexes run from 0 to GetNumCustomProps() - 1. With a count of 0 the result is
                // an empty list.
                adaptor.GetEncodedCustomPropItem(i, out encProp);
                arrProps.Add(encProp);
            }
            return arrProps;
        }

        /// <param name="mailItem"></param>
        protected System.Collections.ArrayList GetCustomPropertiesFromMailItem(Microsoft.Exchange.Data.Transport.MailItem mailItem)
        {
            //returns ArrayList of string one per custom property setting
            m_Log.Log(ExLogger.LogLevel.DEBUG, "GetCustomPropertiesFromMailItem {0}", m_Cookie);

            System.Collections.ArrayList arrProps = new System.Collections.ArrayList();

            Microsoft.Exchange.Data.Mime.MimeNode.Enumerator<Microsoft.Exchange.Data.Mime.Header> hdrEnum = mailItem.Message.RootPart.Headers.GetEnumerator();
            while (hdrEnum.MoveNext())
            {
                // The name comparison is exact and case-sensitive, so a header whose name differs
                // only in case is not treated as a custom property.
                if (hdrEnum.Current.Name == custHeaderName)
                {
                    string encProp = hdrEnum.Current.Value;
                    arrProps.Add(encProp);
                }
            }
            return arrProps;
        }

        /// <param name="mailItem"></param>
        public void StripCustomPropertyHeadersFromMailItem(Microsoft.Exchange.Data.Transport.MailItem mailItem)
        {
            m_Log.Log(ExLogger.LogLevel.DEBUG, "StripCustomPropertyHeadersFromMailItem {0}", m_Cookie);

            HeaderList hdrList = mailItem.Message.RootPart.Headers;

            // Matches are collected first and removed afterwards, because removing a child while
            // the header enumerator is still running would change the list it walks.
            List<Microsoft.Exchange.Data.Mime.Header> toRemove = new List<Microsoft.Exchange.Data.Mime.Header>();
            Microsoft.Exchange.Data.Mime.MimeNode.Enumerator<Microsoft.Exchange.Data.Mime.Header> e = hdrList.GetEnumerator();
            while (e.MoveNext())
            {
                if (e.Current.Name == this.custHeaderName)
                {
                    toRemove.Add(e.Current);
                }
            }
            foreach (Microsoft.Exchange.Data.Mime.Header header in toRemove)
            {
                hdrList.RemoveChild(header);
            }
        }
    }
}
