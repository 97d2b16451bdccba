/*
 * Named-pipe hub that accepts gateway connections, gives each one a gateway number and relays
 * messages between them. A background thread keeps a pool of pipe instances waiting for clients,
 * and each connection is wrapped in a Pipe whose calls reach OnMessageReceived. Data requests fan
 * out to the channel's subscribers and to backdoor pipes, while data responses go to the pipe
 * registered under the destination gateway number. Control messages update the registration and
 * subscription tables. subSync guards the plain lists and per-channel lists, and sync coordinates
 * Start, the accept loop and Stop.
 */
namespace CyvaVio.EikonBus.Server
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO.Pipes;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading;

    using CyvaVio.EikonBus.Messages;
    using CyvaVio.EikonBus.Tools;
    using CyvaVio.EikonBus.Transport;

    using Type = CyvaVio.EikonBus.Transport.Type;

    /// <summary>
    /// Named pipes transport layer server
    /// </summary>
    public class Server : IDisposable
    {
        /// <summary>
        /// Number of pipe instances kept waiting for a client at once; Run refills the pool to this
        /// count whenever connections are taken.
        /// </summary>
        private const int OutstandingPipesPoolSize = 10;
        /// <summary>
        /// Buffer sizes passed to each pipe instance, 4096 bytes in each direction.
        /// </summary>
        private const int InBufferSize  = 4*1024;
        private const int OutBufferSize = 4*1024;

        /// <summary>
        /// Waiting pipe instances, keyed by the async result of their wait so that OnPipeConnected
        /// can find and remove its own pipe.
        /// </summary>
        private readonly ConcurrentDictionary<IAsyncResult, NamedPipeServerStream> outstandingPipes; 
        /// <summary>
        /// Connected pipes that have not yet asked for a gateway number; guarded by subSync.
        /// </summary>
        private readonly List<Pipe> unsyncedPipes;
        /// <summary>
        /// Pipes that have been given a gateway number, used to deliver data responses by
        /// DstGatewayId.
        /// </summary>
        private readonly ConcurrentDictionary<int, Pipe> pipesByGatewayId;
        /// <summary>
        /// Subscriber lists per channel name; each list is changed and enumerated only under
        /// subSync within this class.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<Pipe>> routingTable; 
        /// <summary>
        /// Pipes subscribed to "|*"; each one receives a copy of every data request.
        /// </summary>
        private readonly List<Pipe> backdoorPipes;
        /// <summary>
        /// Monitor used for the start handshake, the accept loop's timed wait, and wake-ups from
        /// OnPipeConnected and Stop.
        /// </summary>
        private readonly object sync;
        private readonly object subSync;
        private bool keepAlive;
        /// <summary>
        /// Last gateway number issued; it is never reset, so numbers keep increasing across Stop
        /// and Start.
        /// </summary>
        private int gatewayIdGenerator = 0;
        private Thread thread;

        /// <summary>
        /// Initializes a new instance of the <see cref="Server"/> class.
        /// </summary>
        /// <param name="serverName">Name of the server.</param>
        public Server(string serverName)
        {
            this.Name = serverName;
            this.outstandingPipes  = new ConcurrentDictionary<IAsyncResult, NamedPipeServerStream>();
            this.unsyncedPipes     = new List<Pipe>();
            this.pipesByGatewayId  = new ConcurrentDictionary<int, Pipe>();
            this.routingTable      = new ConcurrentDictionary<string, List<Pipe>>();
            this.backdoorPipes     = new List<Pipe>();
            this.keepAlive = true;
            this.sync = new object();
            this.subSync = new object();
            this.IsRunning = false;
        }

        /// <summary>
        /// Gets the name of the server
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is running.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            // Reset because a previous Stop left keepAlive false, and Run would otherwise exit at
            // once.
            this.keepAlive = true;
            this.IsRunning = false;
            lock (this.sync)
            {
                // Start holds sync and then waits on it, and Run can take the lock only after Wait
                // releases it. Run's first Pulse, sent once IsRunning is set and the pool is
                // filled, wakes Start.
                this.thread = new Thread(this.Run);
                this.thread.Start();
                Monitor.Wait(this.sync);
            }
        }

        /// <summary>
        /// Stops this instance.
        /// </summary>
        public void Stop()
        {
            // Clearing keepAlive before pulsing means the woken loop sees false and leaves;
            // without the pulse it would still exit after its 100 ms wait.
            if (this.IsRunning)
            {
                this.keepAlive = false;
                lock (this.sync)
                {
                    Monitor.Pulse(this.sync);
                }
            }
            
            // Pipes are stopped and tables cleared whether or not the loop was running.
            lock (this.subSync)
            {
                foreach (var pipe in this.unsyncedPipes)
                {
                    pipe.Stop();
                }
                this.unsyncedPipes.Clear();
                this.backdoorPipes.Clear();
            }
            foreach (var pipe in this.pipesByGatewayId)
            {
                pipe.Value.Stop();
            }
            // Instances still waiting for a client have no Pipe wrapper yet, so the raw streams
            // are disposed instead.
            foreach (var stream in this.outstandingPipes)
            {
                stream.Value.Dispose();
            }

            this.pipesByGatewayId.Clear();
            this.outstandingPipes.Clear();
            this.routingTable.Clear();
        }

        /// <summary>
        /// Releases all the resources.
        /// </summary>
        public void Dispose()
        {
            // Only calls Stop, so a disposed server can still be started again.
            Stop();
        }

        /// <summary>
        /// Called when a connection is made to the pipe.
        /// </summary>
        /// <param name="iar">The IAsyncresult.</param>
        /// <exception cref="System.IO.IOException">An I/O error occured.</exception>
        private static void OnPipeConnected(IAsyncResult iar)
        {
            //here is another worker thread, avoid touching server's internal state without synchronization

            var server = (Server)iar.AsyncState;
            NamedPipeServerStream pipe;
            // Completions that arrive for a stopped server, or for a pipe no longer in the pool,
            // are dropped.
            if (!server.IsRunning || !server.outstandingPipes.TryGetValue(iar, out pipe))
            {
                return;
            }

            // Taking the pipe out of the pool lowers its count, which lets Run create a
            // replacement on its next pass.
            if (iar.IsCompleted && server.outstandingPipes.TryRemove(iar, out pipe))
            {
                var connected = false;
                try
                {
                    // A pipe already disposed by Stop throws ObjectDisposedException here and is
                    // dropped without a wrapper.
                    pipe.EndWaitForConnection(iar);
                    connected = true;
                }
                catch (ObjectDisposedException)
                { //ignored
                }

                if (connected)
                {
                    // The wrapper stays in unsyncedPipes until it sends a gateway number request.
                    var wrapper = new Pipe(server.Name, pipe);
                    wrapper.MessageReceived += server.OnMessageReceived;
                    wrapper.PipeClosed += server.OnPipeClosed;
                    wrapper.Start(null);

                    lock (server.subSync)
                    {
                        server.unsyncedPipes.Add(wrapper);
                    }

                    // Wakes Run so that it refills the pool at once instead of after its 100 ms
                    // timeout.
                    lock (server.sync)
                    {
                        Monitor.Pulse(server.sync);
                    }
                }
            }
        }

        /// <summary>
        /// The working method that establishes a new connection.
        /// </summary>
        /// <exception cref="System.IO.IOException">An I/O error occured.</exception>
        private void Run()
        {
            lock (this.sync) //act on internal state
            {
                this.IsRunning = true;

                // The logon id is prefixed to the server name, so servers with the same name under
                // different logons get distinct pipe names.
                var fullName = string.Format(@"{0}\{1}", GetUserInformation.GetLogonId(), Name);

                // Read and write access goes to the current user and full control to the owner; no
                // other access rules are added here.
                var ps = new PipeSecurity();
                var wi = WindowsIdentity.GetCurrent();

                if (wi != null)
                {
                    ps.AddAccessRule(new PipeAccessRule(wi.User, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    if (wi.Owner != null)
                    {
                        ps.AddAccessRule(new PipeAccessRule(wi.Owner, PipeAccessRights.FullControl, AccessControlType.Allow));
                    }
                }

                while (this.keepAlive)
                {
                    //keep a number of connected stream
                    while (this.outstandingPipes.Count < OutstandingPipesPoolSize)
                    {
                        // A value of -1 allows the maximum number of server instances for this
                        // name, and message mode keeps each write as one message.
                        var newPipe = new NamedPipeServerStream(fullName, PipeDirection.InOut, -1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, InBufferSize, OutBufferSize, ps);
                        var ar = newPipe.BeginWaitForConnection(OnPipeConnected, this);
                        this.outstandingPipes.TryAdd(ar, newPipe);
                    }

                    // The Pulse releases Start on the first pass. Wait then drops the lock for up
                    // to 100 ms so that callbacks and Stop can take it, after which keepAlive and
                    // the pool size are checked again.
                    Monitor.Pulse(this.sync);
                    Monitor.Wait(this.sync, 100);
                }

                // Set while sync is still held, so completions arriving afterwards are dropped by
                // OnPipeConnected.
                this.IsRunning = false;
            }
        }

        private void OnMessageReceived(object sender, Pipe.MessageReceivedEventArgs args)
        {
            switch (args.Call.Content)
            {
                case Content.CcData:

                    // Requests are published to the channel's subscribers and to backdoor pipes,
                    // while responses go point to point by gateway number.
                    if (args.Call.Type == Type.CtRequest)
                    {
                        //backdoor
                        if (this.backdoorPipes.Count > 0)
                        {
                            // The clone's message is replaced by a BackdoorMessage carrying the
                            // original channel name and payload, and its channel is set to "|*".
                            // Reassigning these on the clone leaves the original call as it was
                            // for normal routing.
                            var backdoorCall = (Call)args.Call.Clone();
                            backdoorCall.Message = new BackdoorMessage() { ChannelName = args.Call.ChannelName, Data = ((DataMessage)args.Call.Message).Data};
                            backdoorCall.ChannelName = "|*";
                            lock (this.subSync)
                            {
                                foreach (var backdoor in this.backdoorPipes)
                                {
                                    backdoor.WriteCall(backdoorCall);
                                }
                            }
                        }

                        List<Pipe> destinations;
                        // A channel with no routing entry drops the request; the sending pipe is
                        // not excluded, so it gets its own request back if it is subscribed.
                        if (this.routingTable.TryGetValue(args.Call.ChannelName, out destinations))
                        {
                            lock (this.subSync)
                            {
                                foreach (var destination in destinations)
                                {
                                    destination.WriteCall(args.Call);
                                }
                            }
                        }
                    }
                    else if (args.Call.Type == Type.CtResponse)
                    {
                        Pipe destination;
                        // A response for an unknown or closed gateway number is dropped.
                        if (this.pipesByGatewayId.TryGetValue(args.Call.DstGatewayId, out destination))
                        {
                            destination.WriteCall(args.Call);
                        }
                    }
                    
                    break;

                case Content.CcControl:
                    // Control calls are handled by the server itself and never forwarded.
                    this.ProcessControlMessage((Pipe)sender, (ControlMessage)args.Call.Message);
                    break;
            }
        }

        private void OnPipeClosed(object sender, EventArgs args)
        {
            // Channel names stay in routingTable even when their lists become empty, so later
            // channel-list replies still include them.
            lock (this.subSync)
            {
                var pipe = (Pipe)sender;
                this.unsyncedPipes.Remove(pipe);
                this.backdoorPipes.Remove(pipe);

                foreach (var route in this.routingTable)
                {
                    route.Value.Remove(pipe);
                }
                // Removing entries during this loop is allowed, because enumerating a
                // ConcurrentDictionary tolerates concurrent changes.
                foreach (var byGatewayId in this.pipesByGatewayId.Where(p => p.Value == pipe))
                {
                    Pipe closed;
                    this.pipesByGatewayId.TryRemove(byGatewayId.Key, out closed);
                }
            }
        }

        /// <summary>
        /// Posts a control message to the <paramref name="pipe"/>.
        /// </summary>
        /// <param name="pipe">The pipe.</param>
        /// <param name="message">The message.</param>
        private void PostControlMessage(Pipe pipe, ControlMessage message)
        {
            // Control replies go out as one-way requests with no channel name and every identifier
            // set to -1; the EventHandle inside the message is the only link back to the request.
            var responseCall = new Call()
            {
                ServerName   = this.Name,
                ChannelName  = string.Empty,
                Content      = Content.CcControl,
                Type         = Type.CtRequest,
                DstGatewayId = -1,
                DstEndPointId = -1,
                SrcGatewayId  = -1,
                SrcEndPointId = -1,
                CallId        = -1,
                Synchronicity = Synchronicity.CsOneWayAsynchronousCall,
                Message = message
            };
            pipe.WriteCall(responseCall);
        }

        /// <summary>
        /// Processes a control message.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="message">The message.</param>
        private void ProcessControlMessage(Pipe sender, ControlMessage message)
        {
            switch (message.MessageType)
            {
                case ControlMessageType.CmtGetGatewayIdRequest:
                    // Numbers start at 1; a pipe that asks twice is registered under both numbers.
                    var gatewayIdResponse = new GetGatewayIdResponse()
                    {
                        GatewayId = Interlocked.Increment(ref this.gatewayIdGenerator), //atomic
                        EventHandle = message.EventHandle //direct mapping
                    };

                    lock (this.subSync)
                    {
                        // Moving the pipe into pipesByGatewayId lets responses addressed to this
                        // number reach it.
                        this.unsyncedPipes.Remove(sender); //promote the pipe out of the collection of unsynced pipes
                    }
                    this.pipesByGatewayId.TryAdd(gatewayIdResponse.GatewayId, sender);
                    this.PostControlMessage(sender, gatewayIdResponse);
                    break;

                case ControlMessageType.CmtSubscribeGatewayRequest:
                    // The reserved name puts the pipe on the backdoor list instead of creating a
                    // routing entry.
                    if (((SubscribeGatewayRequest)message).ChannelName == "|*")
                    {
                        lock (this.subSync)
                        {
                            this.backdoorPipes.Add(sender);
                        }
                    }
                    else
                    {
                        // GetOrAdd creates the list on the first subscription to a name, and
                        // afterwards the list is changed only under subSync.
                        var channel = this.routingTable.GetOrAdd(((SubscribeGatewayRequest)message).ChannelName, s => new List<Pipe>());
                        lock (this.subSync)
                        {
                            // Subscribing again to the same channel changes nothing, but the
                            // request is still acknowledged.
                            if (!channel.Contains(sender))
                            {
                                channel.Add(sender);
                            }
                        }
                    }

                    // The acknowledgement is sent after registration and carries the requester's
                    // event handle.
                    var subscribeResponse = new SubscribeGatewayResponse()
                                                {
                                                    EventHandle = message.EventHandle //direct mapping
                                                };
                    this.PostControlMessage(sender, subscribeResponse);
                    
                    break;
                case ControlMessageType.CmtUnsubscribeGatewayRequest:
                    if (((UnsubscribeGatewayRequest)message).ChannelName == "|*")
                    {
                        lock (this.subSync)
                        {
                            this.backdoorPipes.Remove(sender);
                        }
                    }
                    else
                    {
                        List<Pipe> destination;
                        // An unknown name needs no change, and the acknowledgement below is sent
                        // anyway.
                        if (this.routingTable.TryGetValue(((UnsubscribeGatewayRequest) message).ChannelName, out destination))
                        {
                            lock (this.subSync)
                            {
                                destination.Remove(sender);
                            }
                        }
                    }

                    var unsubscribeResponse = new UnsubscribeGatewayResponse()
                                                  {
                                                      EventHandle = message.EventHandle //direct mapping
                                                  };
                    this.PostControlMessage(sender, unsubscribeResponse);

                    break;

                case ControlMessageType.CmtGetChannelsListRequest:
                    var channelsListResponse = new GetChannelsListResponse();
                    // Keys include every name subscribed since the last Stop, even ones with no
                    // subscribers left; this reply's EventHandle stays zero.
                    channelsListResponse.Channels.AddRange(this.routingTable.Keys);
                    this.PostControlMessage(sender, channelsListResponse);
                    break;
            }
        }
    }
}
