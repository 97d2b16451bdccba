using System;
using System.Collections.Generic;
using System.Threading;
using CyvaVio.EikonBus.Transport;
using CyvaVio.EikonBus.Messages;
using System.Windows.Threading;
using CyvaVio.EikonBus.Tools;
using UnhandledExceptionEventArgs = CyvaVio.EikonBus.Transport.UnhandledExceptionEventArgs;

namespace CyvaVio.EikonBus.Client
{
    /// <summary>
    /// A communication channel with an Eikon Bus server.
    /// This class exposes the APIs to connect/disconnect to the server, subscribe/unsubscribe,
    /// publish a message and to process the incoming messages from the server.
    /// </summary>
    public class Channel : IDisposable
    {
        /// <summary>
        /// The dispatcher on which the asyncronous and syncronous messages will be handled. It can be null for
        /// non-visual applications.
        /// </summary>
        readonly Dispatcher dispatcher;
        /// <summary>
        /// The gateway holding this subscription.
        /// </summary>
        readonly IGateway gateway;
        /// <summary>
        /// Id generator, must be atomic.
        /// </summary>
        static int idGenerator;

        #region Public events
        /// <summary>
        /// Fires upon receiving a new asyncronous message from the server.
        /// </summary>
        public event EventHandler<AsyncMessageEventArgs> AsyncMessage;
        /// <summary>
        /// Fires upon receiving a new syncronous message from the server.
        /// </summary>
        public event EventHandler<SyncMessageEventArgs> SyncMessage;
        /// <summary>
        /// Fires when the channel has been disconnected from the server with the specified reason.
        /// </summary>
        public event EventHandler<ChannelDisconnectedEventArgs> ChannelDisconnected;
        /// <summary>
        /// Fires when an unhandled exception occured during a channel operation.
        /// </summary>
        public event EventHandler<UnhandledExceptionEventArgs> UnhandledException;
        #endregion
        #region Properties
        /// <summary>
        /// The name of this channel.
        /// </summary>
        public string ChannelName { get; private set; }
        /// <summary>
        /// The name of the server to connect to.
        /// </summary>
        public string ServerName { get; private set; }
        /// <summary>
        /// Returns true if the channel is connected to the server.
        /// </summary>
        public Boolean IsConnected { get; private set; }
        /// <summary>
        /// Returns true if this subscription is opened for receiving asyncronous messages from the server.
        /// </summary>
        public Boolean IsSubscribed { get; private set; }
        /// <summary>
        /// Returns true if the client is connected and can publish messages to the server.
        /// </summary>
        public Boolean CanPublish { get { return IsConnected; } }
        /// <summary>
        /// Returns true if the requested server is available.
        /// </summary>
        public Boolean IsServerAvailable { get { return WaitForServerAvailability(WaitNamedPipeWrapper.NmpWaitUseDefaultWait); } }
        /// <summary>
        /// An Id unique to this process.
        /// </summary>
        internal int Id { get; private set; }
        #endregion
        #region Constructors
        /// <summary>
        /// Create a channel that will be used with the given gateway.
        /// </summary>
        /// <param name="gateway">The communication endpoint used to communicate with the server.</param>
        /// <param name="serverName">The name of the remote server to communicate with.</param>
        /// <param name="channelName">The name of the channel this object refers to.</param>
        internal Channel(IGateway gateway, String serverName, String channelName)
        {
            this.gateway = gateway;
            ServerName = serverName;
            ChannelName = channelName;
            IsSubscribed = false;
            IsConnected = false;
            Id = Interlocked.Increment(ref idGenerator);
        }
        
        /// <summary>
        /// Create a channel that will be used with the given gateway.
        /// </summary>
        /// <param name="gateway">The communication endpoint used to communicate with the server.</param>
        /// <param name="serverName">The name of the remote server to communicate with.</param>
        /// <param name="channelName">The name of the channel this object refers to.</param>
        /// <param name="dispatcher">The dispatcher to be used to invoke the message handlers.
        /// This is generally useful for UI events. For non-visual applications, if the processing is thread safe,
        /// it is recommended the dispatcher to be null. In this case, the messages will be processed in the gateway thread.</param>
        internal Channel(IGateway gateway, String serverName, String channelName, Dispatcher dispatcher)
            : this(gateway, serverName, channelName)
        {
            this.dispatcher = dispatcher;
        }
        #endregion
        #region Public methods
        /// <summary>
        /// Wait for the requested server to become available.
        /// </summary>
        public Boolean WaitForServerAvailability()
        {
            return WaitForServerAvailability(WaitNamedPipeWrapper.NmpWaitWaitForever);
        }
        /// <summary>
        /// Wait up to the given timeout for the remote server to become available.
        /// Warning: Watch out for possible deadlocks if a connect call is made!
        /// </summary>
        /// <param name="timeout">The time in milliseconds to wait for the connection to the server.</param>
        /// <returns>True if the call succeeded, false otherwise.</returns>
        public Boolean WaitForServerAvailability(UInt32 timeout)
        {
            return WaitNamedPipeWrapper.WaitNamedPipe(
                String.Format("\\\\.\\pipe\\{0}\\{1}", GetUserInformation.GetLogonId(), ServerName), timeout);
        }
        /// <summary>
        /// Connect to the server specified in the constructor.
        /// This method must be called before doing any interaction with the server.
        /// Make sure the server is available before attempting to connect.
        /// The method will throw a ServerUnavailableException if this happens.
        /// </summary>
        /// <param name="timeoutMs">The connection timeout to wait for the server.</param>
        public Boolean Connect(int timeoutMs)
        {
            if (IsConnected)
            {
                return true;
            }
            if(!IsServerAvailable)
            {
                throw new ServerUnavailableException();
            }
            IsConnected = gateway.Connect(this, timeoutMs);

            return IsConnected;
        }
        /// <summary>
        /// Disconnect from the server specified in the constructor.
        /// The method will disconnect from a subscription and unsubscribe if necessary.
        /// </summary>
        public void Disconnect()
        {
            if (IsConnected)
            {
                gateway.Disconnect(this);
                IsConnected = false;
            }
        }
        /// <summary>
        /// Subscribe to receive asynchronous messages.
        /// The message handler must first be connected.
        /// </summary>
        public void Subscribe()
        {
            if (!IsSubscribed)
            {
                gateway.Subscribe(this);
                IsSubscribed = true;
            }
        }
        /// <summary>
        /// Cancel an existing subscription.
        /// The message handler must first be subscribed.
        /// </summary>
        public void Unsubscribe()
        {
            if (IsSubscribed)
            {
                gateway.Unsubscribe(this);
                IsSubscribed = false;
            }
        }
        /// <summary>
        /// Dispose a EikonBus client channel.
        /// <para>Unsubscribe and disconnect safely before destroying the object.</para>
        /// </summary>
        public void Dispose()
        {
            if (IsSubscribed)
            {
                Unsubscribe();
            }
            if (IsConnected)
            {
                Disconnect();
            }
        }
        /// <summary>
        /// Send a asynchronous data message to the server. The server will receive the
        /// message within the AsyncMessage event (DataMessageEventArgs).
        /// </summary>
        /// <param name="data">Message data</param>
        public void PostMessage(Byte[] data)
        {
            if (!IsConnected)
            {
                throw new DisconnectedChannelException();
            }
            gateway.PostDataMessage(this, new DataMessage() { Data = data });
        }
        /// <summary>
        /// Send a syncronous data message to the server. The server syncronous processors
        /// will be asked to process this request. The first syncronous processor with
        /// Handled = true will return the Response to the caller.
        /// If no server subscriber has Handled = true, the response will be null.
        /// </summary>
        /// <param name="data">Message data</param>
        /// <param name="response">Response to the client (may be null)</param>
        /// <param name="timeoutMs">Timeout to wait for the response</param>
        /// <returns>True if the call succeeded, false otherwise</returns>
        public Boolean SendMessage(Byte[] data, out Byte[] response, int timeoutMs)
        {
            if (!IsConnected)
            {
                throw new DisconnectedChannelException();
            }
            return gateway.SendDataMessage(this, new DataMessage() { Data = data }, out response, timeoutMs);
        }
        #endregion
        #region Internal methods
        internal void DoProcessAsyncMessage(EventHandler<AsyncMessageEventArgs> handler, Byte[] data)
        {
            // AsyncMessage
            if (handler != null)
            {
                handler(this, new AsyncMessageEventArgs() { Data = data });
            }
        }

        /// <summary>
        /// Process the events received by the server.
        /// If the dispatcher is not null, the <paramref name="data"/> will be handled by the dispatcher in the main thread.
        /// Otherwise, the message is processed in the gateway IO thread.
        /// </summary>
        /// <param name="data">Message received by the server</param>
        internal void ProcessAsyncMessage(Byte[] data)
        {
            // AsyncMessage
            EventHandler<AsyncMessageEventArgs> handler = AsyncMessage;
            if (handler != null)
            {
                // use the dispatcher to execute the handler
                if (dispatcher != null)
                {
                    dispatcher.BeginInvoke((Action)(() =>
                    {
                        DoProcessAsyncMessage(handler, data);
                    }));
                }
                else
                {
                    DoProcessAsyncMessage(handler, data);
                }
            }
        }

        internal void DoProcessSyncMessage(EventHandler<SyncMessageEventArgs> handler, SyncMessageEventArgs args)
        {
            foreach (Delegate d in handler.GetInvocationList())
            {
                d.DynamicInvoke(new object[] { this, args });
                if (args.Handled)
                    break;
            }
        }

        internal Boolean ProcessSyncMessage(byte[] data, out byte[] response)
        {
            response = null;
            EventHandler<SyncMessageEventArgs> handler = SyncMessage;
            if (handler != null)
            {
                SyncMessageEventArgs args = new SyncMessageEventArgs() { Data = data, Handled = false };
                // use the dispatcher to execute the handler
                if (dispatcher != null)
                {
                    dispatcher.Invoke((Action)(() =>
                    {
                        DoProcessSyncMessage(handler, args);
                    }));
                }
                else
                {
                    DoProcessSyncMessage(handler, args);
                }
                response = args.Response;
                return args.Handled;
            }
            return false;
        }

        internal void DoProcessCloseEvent(DisconnectionReason reason)
        {
            // ConnectionClosed
            EventHandler<ChannelDisconnectedEventArgs> handler = ChannelDisconnected;
            if (handler != null)
            {
                handler(this, new ChannelDisconnectedEventArgs() { Reason = reason });
            }
        }

        internal void ProcessCloseEvent(DisconnectionReason reason)
        {
            // ConnectionClosed
            IsConnected = false;
            if (dispatcher != null)
            {
                dispatcher.BeginInvoke((Action)(() =>
                {
                    DoProcessCloseEvent(reason);
                }));
            }
            else
            {
                DoProcessCloseEvent(reason);
            }
        }
        
        internal void DoProcessUnhandledExceptionEvent(UnhandledExceptionEventArgs args)
        {
            // UnhandledException
            EventHandler<UnhandledExceptionEventArgs> handler = UnhandledException;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        internal void ProcessUnhandledExceptionEvent(UnhandledExceptionEventArgs args)
        {
            if (dispatcher != null)
            {
                dispatcher.BeginInvoke((Action)(() =>
               {
                   DoProcessUnhandledExceptionEvent(args);
               }));
            }
            else
            {
                DoProcessUnhandledExceptionEvent(args);
            }
        }

        internal List<String> GetChannelsList()
        {
            if (!IsConnected)
            {
                throw new DisconnectedChannelException();
            }
            return gateway.GetChannelsList(ServerName);
        }
        #endregion
    }

    /// <summary>
    /// The exception that is thrown when there is an attempt to communicate into an invalid server.
    /// </summary>
    [Serializable]
    public class ServerUnavailableException : Exception
    {
        public ServerUnavailableException()
            : base("The server for this channel is unavailable. " +
            "Wait for this server to become available before trying to connect as this might lead to a deadlock.")
        {
        }
    }
    /// <summary>
    /// The exception that is thrown when there is an attempt to perform an operation
    /// that requires an open connection, when the channel is already closed.
    /// </summary>
    [Serializable]
    public class DisconnectedChannelException : Exception
    {
        public DisconnectedChannelException()
            : base("This channel is not connected. " +
            "This usually happens when publishing a message or opening the subscription without connecting to the server first.")
        {
        }
    }
}
