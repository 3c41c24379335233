// Stands in for Windows: the Windows.Storage.Streams part of the Windows Runtime, which only Windows
// has. Every stream and buffer here holds its bytes in memory.
using System;
using System.IO;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    public interface IOutputStream { }

    public interface IRandomAccessStream { }

    /// <summary>Bytes detached from a DataWriter.</summary>
    internal sealed class Buffer : IBuffer
    {
        public Buffer(byte[] bytes) { Bytes = bytes; }
        public byte[] Bytes { get; private set; }
    }

    /// <summary>
    /// Writes into a stream's bytes from a fixed place on: writing 3 bytes at position 2 of an
    /// empty stream leaves it 5 bytes long, zeros first.
    /// </summary>
    internal sealed class OutputAt : IOutputStream
    {
        private readonly MemoryStream target;
        private long position;

        public OutputAt(MemoryStream target, long position) { this.target = target; this.position = position; }

        public void Write(byte[] bytes)
        {
            lock (this.target)
            {
                this.target.Position = this.position;
                this.target.Write(bytes, 0, bytes.Length);
                this.position += bytes.Length;
            }
        }
    }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream, IDisposable
    {
        private readonly MemoryStream data = new MemoryStream();
        private long position;

        public IOutputStream GetOutputStreamAt(ulong position) { return new OutputAt(this.data, (long)position); }

        /// <summary>Readers start at this position.</summary>
        public void Seek(ulong position) { this.position = (long)position; }

        /// <summary>The bytes from the current position to the end.</summary>
        internal byte[] ReadToEnd()
        {
            lock (this.data)
            {
                var all = this.data.ToArray();
                var rest = new byte[Math.Max(0, all.Length - this.position)];
                Array.Copy(all, all.Length - rest.Length, rest, 0, rest.Length);
                return rest;
            }
        }

        public void Dispose() { this.data.Dispose(); }
    }

    /// <summary>
    /// Collects bytes until StoreAsync hands them to the stream, or DetachBuffer takes them as a
    /// buffer.
    /// </summary>
    public sealed class DataWriter : IDisposable
    {
        private readonly MemoryStream pending = new MemoryStream();
        private OutputAt stream;

        public DataWriter() { }

        public DataWriter(IOutputStream outputStream) { this.stream = (OutputAt)outputStream; }

        public void WriteBytes(byte[] value) { this.pending.Write(value, 0, value.Length); }

        public IBuffer DetachBuffer()
        {
            var bytes = this.pending.ToArray();
            this.pending.SetLength(0);
            return new Buffer(bytes);
        }

        public IOutputStream DetachStream()
        {
            var s = this.stream;
            this.stream = null;
            return s;
        }

        /// <summary>The result is the number of bytes stored.</summary>
        public IAsyncOperation<uint> StoreAsync()
        {
            var bytes = ((Buffer)this.DetachBuffer()).Bytes;
            var s = this.stream;
            return AsyncOperation<uint>.Run(() =>
            {
                if (s == null) throw new InvalidOperationException("The writer has no stream.");
                s.Write(bytes);
                return (uint)bytes.Length;
            });
        }

        /// <summary>Stored bytes are in memory already, so there is nothing left to flush.</summary>
        public IAsyncOperation<bool> FlushAsync() { return AsyncOperation<bool>.Run(() => true); }

        public void Dispose() { this.pending.Dispose(); }
    }
}
