// Stand-in for Windows.Storage.Streams: IBuffer, DataReader and DataWriter over byte buffers and the
// serial port streams of the stand-in reader.
using System;
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] bytes;

        internal ByteBuffer(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)bytes.Length; }
        }
    }

    public enum InputStreamOptions
    {
        None,
        Partial,
        ReadAhead
    }

    public interface IInputStream
    {
        IAsyncOperation<IBuffer> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public interface IOutputStream
    {
        IAsyncOperation<uint> WriteAsync(IBuffer buffer);
    }

    public sealed class DataReader : IDisposable
    {
        IInputStream stream;
        readonly Queue<byte> loaded = new Queue<byte>();

        public DataReader(IInputStream inputStream)
        {
            stream = inputStream;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            DataReader reader = new DataReader(null);
            foreach (byte b in ((ByteBuffer)buffer).bytes) reader.loaded.Enqueue(b);
            return reader;
        }

        /// <summary>
        /// Reads at most count bytes: with Partial, what the stream has (0 when none came); else it
        /// waits until all count bytes have come.
        /// </summary>
        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            uint total = 0;
            do
            {
                // Blocks the caller until each read returns, where Windows completes
                // asynchronously.
                byte[] bytes = ((ByteBuffer)stream.ReadAsync(null, count - total, InputStreamOptions).AsTask().Result).bytes;
                foreach (byte b in bytes) loaded.Enqueue(b);
                total += (uint)bytes.Length;
            } while ((InputStreamOptions & InputStreamOptions.Partial) == 0 && total < count);
            return new AsyncOperation<uint>(total);
        }

        public void ReadBytes(byte[] value)
        {
            for (int i = 0; i < value.Length; i++) value[i] = loaded.Dequeue();
        }

        public IInputStream DetachStream()
        {
            IInputStream detached = stream;
            stream = null;
            return detached;
        }

        public void Dispose()
        {
            // Only drops the stream; Windows closes an attached stream on Dispose.
            stream = null;
        }
    }

    public sealed class DataWriter : IDisposable
    {
        IOutputStream stream;
        List<byte> pending = new List<byte>();

        public DataWriter()
        {
        }

        public DataWriter(IOutputStream outputStream)
        {
            stream = outputStream;
        }

        public void WriteBytes(byte[] value)
        {
            pending.AddRange(value);
        }

        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new ByteBuffer(pending.ToArray());
            pending = new List<byte>();
            return buffer;
        }

        public IAsyncOperation<uint> StoreAsync()
        {
            return stream.WriteAsync(DetachBuffer());
        }

        public IOutputStream DetachStream()
        {
            IOutputStream detached = stream;
            stream = null;
            return detached;
        }

        public void Dispose()
        {
            stream = null;
        }
    }
}
