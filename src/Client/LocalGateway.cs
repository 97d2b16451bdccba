/*
 * Routes messages between local Channel objects and named servers over one Pipe per server.
 * Connect starts a server's pipe, waits for the server to answer with a gateway id, then sends
 * subscriptions again for that server's recorded channels. Subscribe and Unsubscribe keep a list
 * of channels per server and channel name, and tell the server only when the first channel joins
 * or the last one leaves. Incoming calls reach OnMessageReceived, which hands data to subscribed
 * channels, answers synchronous requests, or wakes a thread blocked in SendDataMessage, Connect,
 * SendSubscription or GetChannelsList by pulsing the matching lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using CyvaVio.EikonBus.Messages;
using CyvaVio.EikonBus.Transport;

using Type = CyvaVio.EikonBus.Transport.Type;
using UnhandledExceptionEventArgs = CyvaVio.EikonBus.Transport.UnhandledExceptionEventArgs;

namespace CyvaVio.EikonBus.Client
{
    internal class LocalGateway : IGateway
    {
        /// <summary>
        /// How long a subscription or a channels list waits for the server's answer.
        /// </summary>
        private const int ReplyTimeoutMs = 5000;

        /// <summary>
        /// Serializes Connect, Disconnect and OnPipeClosed, so the per-server reference lists and
        /// the pipe table change as one step.
        /// </summary>
        private readonly object connectLock;
        /// <summary>
        /// Connect waits on this after starting a pipe; ProcessControlMessage pulses it once the
        /// gateway id answer is stored.
        /// </summary>
        private readonly object idWaitLock;
        /// <summary>
        /// Guards the channels table and the lists inside it; readers copy a list under this lock
        /// before calling into channel code.
        /// </summary>
        private readonly object subscribeLock;
        /// <summary>
        /// SendSubscription waits on this, and any subscribe answer pulses it, so a wake-up is not
        /// tied to a particular channel name.
        /// </summary>
        private readonly object subscriptionWaitLock;
        /// <summary>
        /// GetChannelsList holds this while posting and waiting; the response handler stores
        /// getChannelsResult under it and pulses.
        /// </summary>
        private readonly object getChannelsLock;
        /// <summary>
        /// Latest channels list received from any server, read by GetChannelsList after it is
        /// woken.
        /// </summary>
        private List<string> getChannelsResult;

        /// <summary>
        /// Subscribed channels keyed by (server name, channel name); one key can hold several
        /// Channel objects.
        /// </summary>
        private readonly ConcurrentDictionary<Tuple<string, string>, List<Channel>> channels;
        /// <summary>
        /// Gateway id each server gave this client; GetOrAdd stores -1 when no id has been received
        /// yet.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> gatewayIdFromServerName;
        /// <summary>
        /// One pipe per server name, added by Connect and removed by Disconnect or OnPipeClosed.
        /// </summary>
        private readonly ConcurrentDictionary<string, Pipe> pipesFromServerName;
        /// <summary>
        /// Channels connected to each server; the list's count is the reference count that decides
        /// when Disconnect stops the pipe.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<Channel>> cnxRefCountPerServer;
        /// <summary>
        /// Call id to the lock a SendDataMessage caller waits on; the entry is removed either by
        /// the response handler or by the caller's timeout path.
        /// </summary>
        private readonly ConcurrentDictionary<int, object> syncLocks = new ConcurrentDictionary<int, object>();
        /// <summary>
        /// Response bytes parked by call id between the response handler and the waiting
        /// SendDataMessage caller.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte[]> syncResponses = new ConcurrentDictionary<int, byte[]>();

        public LocalGateway()
        {
            getChannelsResult = null;
            this.channels = new ConcurrentDictionary<Tuple<string, string>, List<Channel>>();
            this.gatewayIdFromServerName = new ConcurrentDictionary<string, int>();
            this.pipesFromServerName = new ConcurrentDictionary<string, Pipe>();
            this.cnxRefCountPerServer = new ConcurrentDictionary<string, List<Channel>>();
        
            this.connectLock = new object();
            this.idWaitLock = new object();
            this.subscribeLock = new object();
            this.subscriptionWaitLock = new object();
            this.getChannelsLock = new object();
        }

        public const string BackdoorChannel = "|*";

        /// <summary>
        /// Adds the channel under its server and channel name, and asks the server to subscribe
        /// only when no list existed yet for that pair. The request is sent after subscribeLock is
        /// released because SendSubscription blocks for the answer, and handlers that need
        /// subscribeLock must not be held up meanwhile.
        /// </summary>
        public void Subscribe(Channel channel)
        {
            bool needSendSubscription = false;
            lock (subscribeLock)
            {
                bool alreadySubscribed = false;
                // Scans the table for the key instead of indexing it; null means no channel has
                // subscribed to this pair yet.
                List<Channel> channelsList = (from s in channels where s.Key.Item1 == channel.ServerName && s.Key.Item2 == channel.ChannelName select s.Value).FirstOrDefault();
                if (channelsList != null)
                {
                    // A channel already in the list is not added again.
                    alreadySubscribed = channelsList.Contains(channel);
                }
                else
                {
                    needSendSubscription = true;
                }
                if (!alreadySubscribed)
                {
                    if (channelsList == null)
                    {
                        channelsList = new List<Channel>();
                        // TryAdd fails only if the key is already present, which is reported as a
                        // GatewayException.
                        if (!channels.TryAdd(new Tuple<string, string>(channel.ServerName, channel.ChannelName), channelsList))
                        {
                            throw new GatewayException("Add failed in Channels");
                        }
                    }
                    channelsList.Add(channel);
                }
            }
            if (needSendSubscription)
            {
                SendSubscription(channel);
            }
        }

        /// <summary>
        /// Removes the channel from its list. When the list becomes empty, the pair is dropped and,
        /// if the pipe is connected, the server gets a one-way unsubscribe request that no one
        /// waits for.
        /// </summary>
        public void Unsubscribe(Channel channel)
        {
            lock (subscribeLock)
            {
                bool needUnsubscription = false;
                List<Channel> channelsList = (from s in channels where s.Key.Item1 == channel.ServerName && s.Key.Item2 == channel.ChannelName select s.Value).FirstOrDefault();
                if (channelsList != null)
                {
                    channelsList.Remove(channel);
                    if (channelsList.Count == 0)
                    {
                        needUnsubscription = true;
                        channels.TryRemove(new Tuple<string, string>(channel.ServerName, channel.ChannelName), out channelsList);
                    }
                }
                // The server hears about it only once no local channel on the pair remains,
                // matching Subscribe, which sends only for the first.
                if (needUnsubscription && IsConnectedToServer(channel.ServerName))
                {
                    PostControlMessage(
                        channel.ServerName,
                        new UnsubscribeGatewayRequest { ChannelName = channel.ChannelName });
                }
            }
        }

        /// <summary>
        /// Posts the request and blocks up to ReplyTimeoutMs. Monitor.Wait releases getChannelsLock
        /// so the response handler can take it, store the list and pulse. Holding the lock from
        /// post to wait allows one outstanding request at a time. With no pipe for the server
        /// nothing is sent, so the call ends in the timeout exception.
        /// </summary>
        public List<string> GetChannelsList(string serverName)
        {
            lock (getChannelsLock)
            {
                PostControlMessage(
                    serverName,
                    new GetChannelsListRequest());
                if (!Monitor.Wait(getChannelsLock, ReplyTimeoutMs))
                {
                    throw new GatewayException("The server did not answer the channels list request.");
                }
                return getChannelsResult;
            }
        }

        /// <summary>
        /// Sends a one-way data call whose source is this client's gateway id for the server plus
        /// the channel's id, with destination ids -1. With no pipe for the server the message is
        /// dropped without error.
        /// </summary>
        public void PostDataMessage(Channel channel, DataMessage message)
        {
            Call call = new Call
            {
                ServerName = channel.ServerName,
                ChannelName = channel.ChannelName,
                Content = Content.CcData,
                Type = Type.CtRequest,
                DstGatewayId = -1,
                DstEndPointId = -1,
                SrcGatewayId = this.gatewayIdFromServerName.GetOrAdd(channel.ServerName, key => -1),
                SrcEndPointId = channel.Id,
                CallId = -1,
                Synchronicity = Synchronicity.CsOneWayAsynchronousCall,
                Message = message
            };
            Pipe pipe;
            if (pipesFromServerName.TryGetValue(channel.ServerName, out pipe))
            {
                pipe.WriteCall(call);
            }
        }

        /// <summary>
        /// Sends a request-response call and blocks for its answer. The lock is registered under a
        /// fresh call id before the write, and the write happens while that lock is held, so a
        /// response cannot pulse before Monitor.Wait starts. Returns false on a duplicate call id,
        /// a missing pipe, or a timeout. On timeout the lock entry is removed, so a late response
        /// finds no lock and is dropped.
        /// </summary>
        public bool SendDataMessage(Channel channel, DataMessage message, out byte[] response, int timeoutMs)
        {
            int callId = Call.GetNextCallId();
            object syncLock = new object();
            response = null;
            if (!syncLocks.TryAdd(callId, syncLock))
            {
                return false;
            }

            Call call = new Call
            {
                ServerName = channel.ServerName,
                ChannelName = channel.ChannelName,
                Content = Content.CcData,
                Type = Type.CtRequest,
                DstGatewayId = -1,
                DstEndPointId = -1,
                SrcGatewayId = this.gatewayIdFromServerName.GetOrAdd(channel.ServerName, key => -1),
                SrcEndPointId = channel.Id,
                CallId = callId,
                Synchronicity = Synchronicity.CsRequestResponseSynchronousCall,
                Message = message
            };

            Pipe pipe;
            if (pipesFromServerName.TryGetValue(channel.ServerName, out pipe))
            {
                lock (syncLock)
                {
                    pipe.WriteCall(call);
                    if (Monitor.Wait(syncLock, timeoutMs))
                    {
                        // The handler already removed the lock entry before pulsing, so only the
                        // response entry is taken here.
                        return syncResponses.TryRemove(callId, out response);
                    }
                }
            }
            object o;
            syncLocks.TryRemove(callId, out o);
            return false;
        }

        /// <summary>
        /// Records the channel against its server. If that server's pipe is not both running and
        /// connected, it starts the pipe and waits up to timeoutMs for the gateway id answer. On
        /// success every channel subscribed on that server is subscribed again; on timeout,
        /// Disconnect drops the reference just added. Returns true at once when the pipe is already
        /// up.
        /// </summary>
        public bool Connect(Channel channel, int timeoutMs)
        {
            bool connected;
            lock (connectLock)
            {
                string serverName = channel.ServerName;
                // The list acts as a reference count of connected channels; GetOrAdd with a value
                // argument evaluates a new list even when one is already stored.
                List<Channel> serverRefCounter = cnxRefCountPerServer.GetOrAdd(serverName, new List<Channel>());
                // A channel already in the list counts once, however often it calls Connect.
                if (serverRefCounter.Count == 0 || !serverRefCounter.Contains(channel))
                {
                    serverRefCounter.Add(channel);
                }
                // Only the stored Pipe instance is used, whether it already existed or was just
                // added.
                Pipe clientPipe = pipesFromServerName.GetOrAdd(serverName, new Pipe(serverName));
                if (!clientPipe.IsRunning || !clientPipe.Connected)
                {
                    lock (idWaitLock)
                    {
                        // Detaching before attaching leaves exactly one handler of each kind when
                        // an existing pipe is started again.
                        clientPipe.MessageReceived -= OnMessageReceived;
                        clientPipe.MessageReceived += OnMessageReceived;
                        clientPipe.PipeClosed -= OnPipeClosed;
                        clientPipe.PipeClosed += OnPipeClosed;
                        clientPipe.UnhandledException -= OnUnhandledException;
                        clientPipe.UnhandledException += OnUnhandledException;
                        // The start callback posts the gateway id request. idWaitLock is already
                        // held here, so the answer's Pulse cannot happen before Monitor.Wait
                        // releases the lock.
                        clientPipe.Start(
                            () =>
                            {
                                PostControlMessage(
                                    serverName,
                                    new GetGatewayIdRequest());
                            });
                        connected = Monitor.Wait(idWaitLock, timeoutMs);
                    }
                    if (connected)
                    {
                        List<Channel> subscribed;
                        lock (subscribeLock)
                        {
                            // Channels are copied under subscribeLock and resubscribed outside it,
                            // because each SendSubscription can wait up to ReplyTimeoutMs.
                            subscribed = channels.Where(kvp => kvp.Key.Item1 == serverName).Select(kvp => kvp.Value).SelectMany(c => c).ToList();
                        }
                        foreach (Channel c in subscribed)
                        {
                            SendSubscription(c);
                        }
                    }
                    else
                    {
                        Disconnect(channel);
                    }
                }
                else
                {
                    connected = true;
                }
            }
            return connected;
        }

        /// <summary>
        /// Drops the channel's reference. When none remain for the server, the pipe is removed and
        /// stopped, and the server's gateway id and reference list are discarded. Entries in the
        /// channels table stay, so a later Connect subscribes them again.
        /// </summary>
        public void Disconnect(Channel channel)
        {
            lock (connectLock)
            {
                string serverName = channel.ServerName;
                List<Channel> serverRefCounter;
                if (cnxRefCountPerServer.TryGetValue(serverName, out serverRefCounter))
                {
                    serverRefCounter.Remove(channel);
                    Pipe serverPipe;
                    if (serverRefCounter.Count == 0 &&
                        pipesFromServerName.TryRemove(serverName, out serverPipe))
                    {
                        serverPipe.Stop();
                        int id;
                        gatewayIdFromServerName.TryRemove(serverName, out id);
                        cnxRefCountPerServer.TryRemove(serverName, out serverRefCounter);
                    }
                }
            }
        }

        /// <summary>
        /// A server counts as connected only when its pipe is both running and connected; a server
        /// with no pipe gives false.
        /// </summary>
        public bool IsConnectedToServer(string serverName)
        {
            Pipe clientPipe;
            bool result = false;
            if (pipesFromServerName.TryGetValue(serverName, out clientPipe))
            {
                result = clientPipe.IsRunning && clientPipe.Connected;
            }
            return result;
        }

        /// <summary>
        /// Stops every pipe and clears every table, including subscriptions and pending synchronous
        /// call entries.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<string, Pipe> kvp in pipesFromServerName)
            {
                kvp.Value.Stop();
            }
            pipesFromServerName.Clear();
            cnxRefCountPerServer.Clear();
            if (getChannelsResult != null)
            {
                getChannelsResult.Clear();
            }
            gatewayIdFromServerName.Clear();
            channels.Clear();
            syncLocks.Clear();
            syncResponses.Clear();
        }

        /// <summary>
        /// When the server is connected, posts a subscribe request and waits up to ReplyTimeoutMs
        /// for any subscribe answer, returning after the pulse or the timeout alike. When the
        /// server is not connected it sends nothing, and Connect subscribes the channel later.
        /// </summary>
        private void SendSubscription(Channel channel)
        {
            if (IsConnectedToServer(channel.ServerName))
            {
                lock (subscriptionWaitLock)
                {
                    PostControlMessage(
                        channel.ServerName,
                        new SubscribeGatewayRequest { ChannelName = channel.ChannelName });
                    Monitor.Wait(subscriptionWaitLock, ReplyTimeoutMs);
                }
            }
        }

        /// <summary>
        /// Wraps a control message in a one-way call with every id set to -1 and an empty channel
        /// name; nothing is sent when the server has no pipe.
        /// </summary>
        private void PostControlMessage(string serverName, ControlMessage message)
        {
            Call call = new Call
            {
                ServerName = serverName,
                ChannelName = string.Empty,
                Content = Content.CcControl,
                Type = Type.CtRequest,
                DstGatewayId = -1,
                DstEndPointId = -1,
                SrcGatewayId = -1,
                SrcEndPointId = -1,
                CallId = -1,
                Synchronicity = Synchronicity.CsOneWayAsynchronousCall,
                Message = message
            };

            Pipe pipe;
            if (pipesFromServerName.TryGetValue(serverName, out pipe))
            {
                pipe.WriteCall(call);
            }
        }

        /// <summary>
        /// Passes a pipe's unhandled exception to every channel subscribed on the server that pipe
        /// serves, matched by the pipe's name.
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            Pipe pipeClient = (Pipe)sender;
            lock (subscribeLock)
            {
                foreach (List<Channel> serverChannels in (from kvp in channels where kvp.Key.Item1 == pipeClient.Name select kvp.Value))
                {
                    foreach (Channel ch in serverChannels)
                    {
                        ch.ProcessUnhandledExceptionEvent(args);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the pipe only if the table still maps its name to this same instance, so an old
        /// pipe closing cannot remove a newer one. Channels connected to that server are then told
        /// why it closed. Reference lists and the gateway id are kept, so the next Connect starts a
        /// new pipe for them.
        /// </summary>
        private void OnPipeClosed(object sender, PipeClosedEventArgs pipeClosedEventArgs)
        {
            lock (connectLock)
            {
                Pipe pipeClient = (Pipe)sender;
                // Casting to ICollection gives a Remove that matches both key and value.
                if (((ICollection<KeyValuePair<string, Pipe>>)pipesFromServerName).Remove(new KeyValuePair<string, Pipe>(pipeClient.Name, pipeClient)))
                {
                    lock (subscribeLock)
                    {
                        foreach (List<Channel> serverChannels in (from kvp in cnxRefCountPerServer where kvp.Key == pipeClient.Name select kvp.Value))
                        {
                            foreach (Channel ch in serverChannels)
                            {
                                ch.ProcessCloseEvent(pipeClosedEventArgs.Reason);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on content: data requests go to subscribed channels, data responses wake the
        /// SendDataMessage caller waiting on that call id, and control messages go to
        /// ProcessControlMessage.
        /// </summary>
        private void OnMessageReceived(object sender, Pipe.MessageReceivedEventArgs args)
        {
            switch (args.Call.Content)
            {
                case Content.CcData:
                    if (args.Call.Type == Type.CtRequest)
                    {
                        switch (args.Call.Synchronicity)
                        {
                            case Synchronicity.CsOneWayAsynchronousCall:
                                ProcessPostedDataMessage(args.Call.ServerName, args.Call.ChannelName, ((DataMessage)args.Call.Message).Data);
                                break;
                            case Synchronicity.CsRequestResponseSynchronousCall:
                                byte[] response;
                                if (ProcessSentDataMessage(args.Call.ServerName, args.Call.ChannelName, ((DataMessage)args.Call.Message).Data, out response))
                                {
                                    DataMessage message = new DataMessage { Data = response };
                                    // The reply is built from the incoming call. Source ids become
                                    // destination ids, this client's gateway id becomes the
                                    // source, and the call id is kept so the sender can match the
                                    // reply.
                                    Call call = args.Call;
                                    call.ChannelName = string.Empty;
                                    call.DstGatewayId = call.SrcGatewayId;
                                    call.DstEndPointId = call.SrcEndPointId;
                                    call.SrcGatewayId = this.gatewayIdFromServerName.GetOrAdd(call.ServerName, key => -1);
                                    call.Type = Type.CtResponse;
                                    call.Message = message;
                                    ((Pipe)sender).WriteCall(call);
                                }
                                break;
                        }
                    }
                    else if (args.Call.Type == Type.CtResponse)
                    {
                        // A call id with no registered lock means the caller has already timed
                        // out, so the response is dropped.
                        int callId = args.Call.CallId;
                        object syncLock;
                        if (syncLocks.TryRemove(callId, out syncLock))
                        {
                            lock (syncLock)
                            {
                                // The response is stored before the pulse, under the lock the
                                // caller waits on, so it is present when the caller wakes.
                                if (syncResponses.TryAdd(callId, ((DataMessage)args.Call.Message).Data))
                                {
                                    Monitor.Pulse(syncLock);
                                }
                            }
                        }
                    }
                    break;
                case Content.CcControl:
                    ProcessControlMessage((Pipe)sender, (ControlMessage)args.Call.Message);
                    break;
            }
        }

        /// <summary>
        /// Stores each answer where the waiting method reads it, then pulses that method's lock;
        /// message types not listed are ignored.
        /// </summary>
        private void ProcessControlMessage(Pipe pipe, ControlMessage message)
        {
            switch (message.MessageType)
            {
                case ControlMessageType.CmtGetGatewayIdResponse:
                    lock (idWaitLock)
                    {
                        // The indexer overwrites any -1 placed earlier by GetOrAdd.
                        gatewayIdFromServerName[pipe.Name] = ((GetGatewayIdResponse)message).GatewayId;
                        Monitor.Pulse(idWaitLock);
                    }
                    break;
                case ControlMessageType.CmtSubscribeGatewayResponse:
                    lock (subscriptionWaitLock)
                    {
                        Monitor.Pulse(subscriptionWaitLock);
                    }
                    break;
                case ControlMessageType.CmtGetChannelsListResponse:
                    lock (getChannelsLock)
                    {
                        getChannelsResult = ((GetChannelsListResponse)message).Channels;
                        Monitor.Pulse(getChannelsLock);
                    }
                    break;
            }
        }

        /// <summary>
        /// Offers a synchronous request to the subscribed channels in list order and stops at the
        /// first that reports handling it, returning that channel's response. The list is copied
        /// under subscribeLock so channel code runs without the lock.
        /// </summary>
        private bool ProcessSentDataMessage(string serverName, string channelName, byte[] data, out byte[] response)
        {
            List<Channel> list = null;
            bool processed = false;
            response = null;
            lock (subscribeLock)
            {
                List<Channel> localList;
                if (channels.TryGetValue(new Tuple<string, string>(serverName, channelName), out localList))
                {
                    list = new List<Channel>(localList);
                }
            }
            if (list != null)
            {
                foreach (Channel channel in list)
                {
                    if (channel.ProcessSyncMessage(data, out response))
                    {
                        processed = true;
                        break;
                    }
                }
            }
            return processed;
        }

        /// <summary>
        /// Delivers a posted message to every channel subscribed on the pair, using a copy of the
        /// list made under subscribeLock.
        /// </summary>
        private void ProcessPostedDataMessage(string serverName, string channelName, byte[] data)
        {
            List<Channel> list = null;
            lock (subscribeLock)
            {
                List<Channel> localList;
                if (channels.TryGetValue(new Tuple<string, string>(serverName, channelName), out localList))
                {
                    list = new List<Channel>(localList);
                }
            }
            if (list != null)
            {
                foreach (Channel channel in list)
                {
                    channel.ProcessAsyncMessage(data);
                }
            }
        }
    }
}
