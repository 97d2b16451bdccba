/*
 * Stand-in, off Windows only, for Windows' message-mode named pipes (System.IO.Pipes'
 * PipeStream, NamedPipeServerStream and NamedPipeClientStream), with just the members that src/
 * calls. It frames messages over Mono's own byte-mode named pipes: each Write is one message (a
 * four-byte length, then the bytes), a read returns at most the rest of the current message, and
 * IsMessageComplete is true once all of it has been read. A peer that has gone makes the read fail
 * with IOException. The PipeSecurity is taken and not used: the mode of the socket file, from the
 * umask, decides who may connect.
 */
extern alias SystemCore;

namespace System.IO.Pipes
{
    using System.IO;
    using System.Security.Principal;
    using System.Threading.Tasks;

    using Real = SystemCore::System.IO.Pipes;

    internal abstract class PipeStream : IDisposable
    {
        private readonly Real.PipeStream inner;
        private readonly object writeLock = new object();
        private int remaining;

        protected PipeStream(Real.PipeStream inner)
        {
            this.inner = inner;
        }

        public bool IsConnected { get; protected set; }

        public bool IsMessageComplete
        {
            get { return this.remaining == 0; }
        }

        public PipeTransmissionMode ReadMode { get; set; }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var result = new TaskCompletionSource<int>(state);
            this.ReadAsync(buffer, offset, count).ContinueWith(read =>
            {
                if (read.IsFaulted)
                {
                    result.SetException(read.Exception.InnerExceptions);
                }
                else if (read.IsCanceled)
                {
                    result.SetCanceled();
                }
                else
                {
                    result.SetResult(read.Result);
                }
                callback?.Invoke(result.Task);
            });
            return result.Task;
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Writes the whole message at once under a lock, apart from any read pending on this
        /// pipe, so that messages written from several threads never mix.
        /// </summary>
        public IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var message = new byte[4 + count];
            BitConverter.GetBytes(count).CopyTo(message, 0);
            Buffer.BlockCopy(buffer, offset, message, 4, count);
            lock (this.writeLock)
            {
                this.inner.Write(message, 0, message.Length);
            }

            var result = new TaskCompletionSource<int>(state);
            result.SetResult(count);
            callback?.Invoke(result.Task);
            return result.Task;
        }

        public void EndWrite(IAsyncResult asyncResult)
        {
        }

        public void Flush()
        {
        }

        public void Close()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            this.IsConnected = false;
            this.inner.Dispose();
        }

        private async Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            if (this.remaining == 0)
            {
                var length = new byte[4];
                for (var read = 0; read < length.Length;)
                {
                    read += await this.ReadSomeAsync(length, read, length.Length - read);
                }
                this.remaining = BitConverter.ToInt32(length, 0);
            }

            var bytesRead = await this.ReadSomeAsync(buffer, offset, Math.Min(count, this.remaining));
            this.remaining -= bytesRead;
            return bytesRead;
        }

        private async Task<int> ReadSomeAsync(byte[] buffer, int offset, int count)
        {
            var bytesRead = await this.inner.ReadAsync(buffer, offset, count);
            if (bytesRead == 0)
            {
                throw new IOException("The pipe has been ended.");
            }
            return bytesRead;
        }
    }

    internal sealed class NamedPipeServerStream : PipeStream
    {
        private readonly Real.NamedPipeServerStream server;

        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity)
            : this(new Real.NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, PipeTransmissionMode.Byte, options, inBufferSize, outBufferSize))
        {
        }

        private NamedPipeServerStream(Real.NamedPipeServerStream server)
            : base(server)
        {
            this.server = server;
        }

        public IAsyncResult BeginWaitForConnection(AsyncCallback callback, object state)
        {
            return this.server.BeginWaitForConnection(callback, state);
        }

        public void EndWaitForConnection(IAsyncResult asyncResult)
        {
            this.server.EndWaitForConnection(asyncResult);
            this.IsConnected = true;
        }
    }

    internal sealed class NamedPipeClientStream : PipeStream
    {
        private readonly Real.NamedPipeClientStream client;

        public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction, PipeOptions options, TokenImpersonationLevel impersonationLevel, HandleInheritability inheritability)
            : this(new Real.NamedPipeClientStream(serverName, pipeName, direction, options, impersonationLevel, inheritability))
        {
        }

        private NamedPipeClientStream(Real.NamedPipeClientStream client)
            : base(client)
        {
            this.client = client;
        }

        public void Connect()
        {
            this.client.Connect();
            this.IsConnected = true;
        }
    }
}
