// Stand-in for ExAdaptorLib, the COM adaptor of the Melmeto engine, which is out of reach. It holds
// for real what is handed to it. Execute() stands for the engine's decision: it runs ExecuteHook,
// which only a test's own call sets; without one nothing is changed, no response is asked for,
// nothing is aborted and no result item is made.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ExAdaptorLib
{
    public interface ExWrapper
    {
        string EnvelopeRecipients { get; set; }
        string EnvelopeSender { get; set; }
        object GetCDOStream();
        void GetEnvelopeData();
        void SetEncodedCustomPropItem(string prop);
        uint GetNumCustomProps();
        void GetEncodedCustomPropItem(uint index, out string prop);
        void Protocol();
        void MsgSub();
        void Routing();
        void FlushMessage();
        void SetProtocolISICCData(string name, string value);
        void SetProtocolISessionData(int key, string value);
        void Execute();
        int EndProtocolConversation();
        string GetProtocolResponse();
        int MessageAborted();
        int GetResultsCount();
        void GetResultsItemSenderRecips(int index, out string sender, out string recipients);
        void PrepResultsItemForSubmission(int index);
        object GetResultsItemStream(int index);
        void ReleaseMelmetoSinks();
    }

    public class ResultItem
    {
        public string Sender;
        public string Recipients;
        public byte[] Content;
    }

    public class ExWrapperClass : ExWrapper
    {
        public static Action<ExWrapperClass> ExecuteHook;
        public static int SinksReleased;

        public byte[] Message = new byte[0];
        public readonly List<string> CustomProperties = new List<string>();
        public readonly Dictionary<string, string> ProtocolData = new Dictionary<string, string>();
        public readonly Dictionary<int, string> SessionData = new Dictionary<int, string>();
        // The decision of the last Execute().
        public int EndConversation;
        public string Response;
        public int Aborted;
        public readonly List<ResultItem> Results = new List<ResultItem>();

        public string EnvelopeRecipients { get; set; } = "";
        public string EnvelopeSender { get; set; } = "";

        // A read starts at the beginning of the message; a write replaces it.
        public object GetCDOStream() => new ComStream(Message, content => Message = content);

        public void GetEnvelopeData()
        {
        }

        public void SetEncodedCustomPropItem(string prop) => CustomProperties.Add(prop);
        public uint GetNumCustomProps() => (uint)CustomProperties.Count;
        public void GetEncodedCustomPropItem(uint index, out string prop) => prop = CustomProperties[(int)index];

        public void Protocol() => NewMessage();
        public void MsgSub() => NewMessage();
        public void Routing() => NewMessage();
        public void FlushMessage() => NewMessage();

        private void NewMessage()
        {
            Message = new byte[0];
            EnvelopeRecipients = EnvelopeSender = "";
            CustomProperties.Clear();
        }

        public void SetProtocolISICCData(string name, string value) => ProtocolData[name] = value;
        public void SetProtocolISessionData(int key, string value) => SessionData[key] = value;

        public void Execute()
        {
            EndConversation = Aborted = 0;
            Response = null;
            Results.Clear();
            ExecuteHook?.Invoke(this);
        }

        public int EndProtocolConversation() => EndConversation;
        public string GetProtocolResponse() => Response;
        public int MessageAborted() => Aborted;
        public int GetResultsCount() => Results.Count;

        public void GetResultsItemSenderRecips(int index, out string sender, out string recipients)
        {
            sender = Results[index].Sender;
            recipients = Results[index].Recipients;
        }

        public void PrepResultsItemForSubmission(int index)
        {
        }

        public object GetResultsItemStream(int index) => new ComStream(Results[index].Content, null);
        public void ReleaseMelmetoSinks() => SinksReleased++;
    }

    // A COM IStream over bytes: reads run from the start, and the first write begins new content
    // that is handed to replace after every write.
    internal class ComStream : IStream
    {
        private readonly MemoryStream content = new MemoryStream();
        private readonly Action<byte[]> replace;
        private bool written;

        public ComStream(byte[] bytes, Action<byte[]> replace)
        {
            content.Write(bytes, 0, bytes.Length);
            content.Position = 0;
            this.replace = replace;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = content.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, read);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            if (!written)
            {
                content.SetLength(0);
                written = true;
            }
            content.Write(pv, 0, cb);
            replace(content.ToArray());
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }

        public void Commit(int grfCommitFlags)
        {
        }

        /// <summary>
        /// Clone, CopyTo, LockRegion, Revert, Seek, SetSize, Stat and UnlockRegion all throw
        /// NotSupportedException here, while a COM IStream moves its seek pointer on Seek and
        /// reports its size on Stat. A caller of this stub can therefore only read forward from the
        /// start and cannot ask for the length first.
        /// </summary>
        public void Clone(out IStream ppstm) => throw new NotSupportedException();
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void Revert() => throw new NotSupportedException();
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) => throw new NotSupportedException();
        public void SetSize(long libNewSize) => throw new NotSupportedException();
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag) => throw new NotSupportedException();
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
    }
}
