// Stand-in for Melmeto.Managed.Helpers, the engine's managed helpers: IStreamAdaptor is a
// System.IO.Stream that reads and writes through a COM IStream.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Melmeto.Managed.Helpers
{
    public class IStreamAdaptor : Stream
    {
        private readonly IStream stream;

        public IStreamAdaptor(IStream stream)
        {
            this.stream = stream;
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Flush() => stream.Commit(0);

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] chunk = new byte[count];
            IntPtr read = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                stream.Read(chunk, count, read);
                int bytesRead = Marshal.ReadInt32(read);
                Array.Copy(chunk, 0, buffer, offset, bytesRead);
                return bytesRead;
            }
            finally
            {
                Marshal.FreeHGlobal(read);
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] chunk = new byte[count];
            Array.Copy(buffer, offset, chunk, 0, count);
            stream.Write(chunk, count, IntPtr.Zero);
        }
    }
}
