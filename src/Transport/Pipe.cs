/*
 * Runs one named-pipe connection on its own thread. It connects if no connected stream was
 * supplied, issues asynchronous 4096-byte reads, and joins the chunks into whole pipe messages.
 * Each message is decoded into a Call and passed to MessageReceived. Run and ReadCallback
 * coordinate through the sync monitor: Run waits on it, and the callback appends bytes and pulses
 * it. Stop clears keepAlive and pulses the same monitor, so the loop ends, disposes the pipe and
 * raises PipeClosed with the recorded reason.
 */
namespace CyvaVio.EikonBus.Transport
{
    #region Uses

    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Security.Principal;
    using System.Threading;
    using Tools;

    #endregion

    public class UnhandledExceptionEventArgs : EventArgs
    {
        public System.Exception Exception { get; set; }
    }

    internal class PipeClosedEventArgs : EventArgs
    {
        public DisconnectionReason Reason { get; set; }
    }

    internal class Pipe
    {
        #region Constants

        /// <summary>
        /// Size of each read; a longer pipe message arrives over several reads and is collected in
        /// readStream.
        /// </summary>
        private const int ReadBufferSize = 4096;
        #endregion


        /// <summary>
        /// Used only to number pipes in console diagnostics.
        /// </summary>
        private static int idGenerator;
        private readonly byte[] readBuffer;
        private readonly MemoryStream readStream;
        private readonly object sync;
        private readonly object startupSync;

        private readonly int id;
        /// <summary>
        /// Cleared by Stop; the read loop and WriteCall both stop acting once it is false.
        /// </summary>
        private bool keepAlive;
        private PipeStream pipe;
        private Action startupAction;
        /// <summary>
        /// Defaults to UserDisconnected and becomes RemoteClosed when a read or write hits an
        /// IOException or a pending read finds the pipe disconnected; it is reported in PipeClosed.
        /// </summary>
        private DisconnectionReason reason;
        private Thread thread;

        public Pipe(string name)
            : this(name, null)
        {
        }

        /// <summary>
        /// When a connected stream is passed in, Run uses it as is and skips connecting.
        /// </summary>
        public Pipe(string name, PipeStream pipe)
        {
            this.pipe = pipe;
            this.IsRunning = false;
            this.keepAlive = true;
            this.readBuffer = new byte[ReadBufferSize];
            this.readStream = new MemoryStream();
            this.Name = name;
            this.sync = new object();
            this.startupSync = new object();
            this.reason = DisconnectionReason.UserDisconnected;

            this.id = Interlocked.Increment(ref idGenerator);
        }

        public bool IsRunning { get; private set; }

        public bool Connected
        {
            get { return this.pipe != null && this.pipe.IsConnected; }
        }

        public string Name { get; private set; }

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler<PipeClosedEventArgs> PipeClosed;
        public event EventHandler<UnhandledExceptionEventArgs> UnhandledException;
        public class MessageReceivedEventArgs : EventArgs
        {
            public Call Call { get; set; }
        }
#region Public Methods

        /// <summary>
        /// Completes a read on an I/O thread. The lock is only free while Run is in Monitor.Wait,
        /// so the appended bytes are always seen by a waiting loop.
        /// </summary>
        public static void ReadCallback(IAsyncResult ar)
        {
            Pipe t = (Pipe) ar.AsyncState;

            lock (t.sync)
            {
                if (t.pipe.IsConnected)
                {
                    int bytesRead;

                    try
                    {
                        bytesRead = t.pipe.EndRead(ar);
                    }
                    catch (IOException)
                    {
                        // Stop re-enters sync on this thread (monitors are reentrant) and pulses
                        // Run so the loop ends.
                        t.reason = DisconnectionReason.RemoteClosed;
                        t.Stop();
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }

                    t.readStream.Write(t.readBuffer, 0, bytesRead);
                    // The chunk is copied into readStream before the buffer is zeroed for the next
                    // BeginRead.
                    Array.Clear(t.readBuffer, 0, ReadBufferSize);
                    t.WakeUp();
                }
                else if (t.keepAlive)
                {
                    // The remote end closed the pipe while the read was pending.
                    t.reason = DisconnectionReason.RemoteClosed;
                    t.Stop();
                }
            }
        }

        /// <summary>
        /// Finishes an asynchronous write without taking sync. A broken pipe records RemoteClosed
        /// and stops the loop.
        /// </summary>
        public static void WriteCallback(IAsyncResult ar)
        {
            Pipe t = (Pipe) ar.AsyncState;

            if (t.pipe.IsConnected)
            {
                try
                {
                    t.pipe.EndWrite(ar);
                    t.pipe.Flush();
                }
                catch (IOException)
                {
                    t.reason = DisconnectionReason.RemoteClosed;
                    t.Stop();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Blocks the caller until Run has connected, set ReadMode, run onStartup and pulsed
        /// startupSync. Start holds startupSync until Wait releases it, so Run cannot pulse before
        /// the caller is waiting. A pipe started again after it stopped connects again.
        /// </summary>
        public void Start(Action onStartup = null)
        {
            lock (this.startupSync)
            {
                this.reason = DisconnectionReason.UserDisconnected;
                this.keepAlive = true;
                this.startupAction = onStartup;
                this.thread = new Thread(this.Run);
                this.thread.Start();

                Monitor.Wait(this.startupSync);
            }
        }

        /// <summary>
        /// Does nothing before Run sets IsRunning. Otherwise the pulse wakes the read loop, which
        /// then sees keepAlive false and exits.
        /// </summary>
        public void Stop()
        {
            if (this.IsRunning)
            {
                this.keepAlive = false;

                lock (this.sync)
                {
                    this.WakeUp();
                }
            }
        }

        /// <summary>
        ///  WriteCall writes a call onto the output pipe.
        /// </summary>
        /// <param name="call">Call to write onto the output stream.</param>
        public void WriteCall(Call call)
        {
            // Writes are skipped silently once the pipe is stopping or disconnected. Each call is
            // sent as one write, which gives one message in message mode.
            if (this.keepAlive && this.pipe.IsConnected)
            {
                try
                {
                    var tmpBuf = call.Serialize();
                    this.pipe.BeginWrite(tmpBuf, 0, tmpBuf.Length, WriteCallback, this);
                }
                catch (IOException)
                {
                    this.reason = DisconnectionReason.RemoteClosed;
                    this.Stop();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        ///  Run starts executing the pipe I/O
        /// </summary>
        public void Run()
        {
            // Connect with no timeout blocks this worker thread until the server pipe can be
            // opened.
            if (this.pipe == null || !this.pipe.IsConnected)
            {
                // The pipe name is scoped by the logon id, as "<logon id>\<Name>" on the local
                // machine.
                var strm = new NamedPipeClientStream(".", $@"{GetUserInformation.GetLogonId()}\{this.Name}", PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Anonymous, HandleInheritability.None);

                strm.Connect();
                this.pipe = strm;
            }

            using (this.pipe)
            {
                // Message mode makes IsMessageComplete meaningful, which is how the loop knows
                // where one call ends.
                this.pipe.ReadMode = PipeTransmissionMode.Message;
                this.IsRunning = true;

                IAsyncResult arRead = null;
                // sync is held for the whole loop except inside Monitor.Wait and around the event
                // handlers.
                lock (this.sync)
                {
                    if (this.startupAction != null)
                    {
                        this.startupAction.Invoke();
                    }

                    // Taking startupSync here waits until Start is inside Monitor.Wait, so this
                    // pulse is never lost.
                    lock (this.startupSync)
                    {
                        Monitor.Pulse(this.startupSync);
                    }

                    while (this.keepAlive && this.pipe.IsConnected)
                    {
                        try
                        {
                            if (arRead == null)
                            {
                                // A new read is issued only after the previous one has been
                                // consumed (arRead cleared). Wait then releases sync so
                                // ReadCallback can append and pulse.
                                arRead = this.pipe.BeginRead(this.readBuffer, 0, ReadBufferSize, ReadCallback, this);

                                Monitor.Wait(this.sync);
                            }

                            if (!this.keepAlive || !this.pipe.IsConnected)
                            {
                                break;
                            }

                            // A pulse from Stop or a stray wake can arrive before the read
                            // finishes; in that case wait once more.
                            if (!arRead.IsCompleted)
                            {
                                Monitor.Wait(this.sync);
                            }

                            // Nothing buffered and the read still pending: loop again without
                            // issuing a second BeginRead.
                            if (this.readStream.Length == 0 && !arRead.IsCompleted)
                            {
                                continue;
                            }

                            arRead = null;

                            // A partial message leaves its bytes in readStream and starts another
                            // read. For example, a 10000-byte message arrives as 4096 + 4096 +
                            // 1808 bytes and is decoded only after the third read.
                            if (!this.pipe.IsMessageComplete)
                            {
                                continue;
                            }

                            this.readStream.Seek(0, SeekOrigin.Begin);

                            var receivedCall = new Call { ServerName = this.Name };
                            var success = true;

                            try
                            {
                                success = receivedCall.Deserialize(this.readStream);
                            }
                            catch (IOException ioe)
                            {
                                Console.WriteLine("{0} thrown while deserializing a call. Pipe {1}. Message: {2}", ioe.GetType(), this.id, ioe.Message);
                                Console.WriteLine(ioe.StackTrace);
                                success = false;
                            }

                            // Zeroes the used bytes and rewinds to empty, so the next message
                            // starts at offset 0.
                            Array.Clear(this.readStream.GetBuffer(), 0, (int)this.readStream.Length);
                            this.readStream.Position = 0;
                            this.readStream.SetLength(0);

                            // Notify attached observers
                            var handler = this.MessageReceived;
                            if (success && handler != null)
                            {
                                // sync is released while handlers run so other threads calling
                                // Stop are not held up. It is taken back before the loop touches
                                // the pipe again.
                                Monitor.Exit(this.sync);
                                try
                                {
                                    handler(this, new MessageReceivedEventArgs { Call = receivedCall });
                                }
                                catch (System.Exception userException)
                                {
                                    var unhandledHandler = this.UnhandledException;
                                    if (unhandledHandler != null)
                                    {
                                        unhandledHandler(this, new UnhandledExceptionEventArgs { Exception = userException });
                                    }
                                }
                                // The user consumer is done with the bytes we provided and we can now use the class again.
                                Monitor.Enter(this.sync);
                            }

                            continue;
                        }
                        catch (IOException ioe)
                        {
                            // A read-loop IOException means the remote end broke the pipe; it stops the loop.
                            Console.WriteLine("{0} thrown. Pipe {1}. Message: {2}", ioe.GetType(), this.id, ioe.Message);
                            Console.WriteLine(ioe.StackTrace);
                            this.reason = DisconnectionReason.RemoteClosed;
                            this.keepAlive = false;
                        }

                        break;
                    }
                }

                // Runs after the loop exits for any reason, so PipeClosed is raised once per Run.
                this.IsRunning = false;
                this.pipe.Close();
                this.pipe.Dispose();
                var closedHandler = this.PipeClosed;
                if (closedHandler != null)
                {
                    closedHandler(this, new PipeClosedEventArgs { Reason = this.reason });
                }
            }
        }
#endregion
#region Private Methods

        private void WakeUp()
        {
            Monitor.Pulse(this.sync);
        }


#endregion
    }
}
