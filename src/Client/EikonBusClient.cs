using System;
using System.Windows.Threading;

namespace CyvaVio.EikonBus.Client
{
    /// <summary>
    /// A client that connects to the local gateway
    /// </summary>
    public class EikonBusClient : IDisposable
    {
        readonly LocalGateway gateway;

        /// <summary>
        /// Create a connection to the local gateway.
        /// </summary>
        public EikonBusClient()
        {
            gateway = new LocalGateway();
        }
        /// <summary>
        /// Open a communication channel with the given name to the specified server.
        /// </summary>
        /// <param name="serverName">The name of the server to communicate with.</param>
        /// <param name="channelName">The name of the channel this object refers to.</param>
        public Channel OpenChannel(String serverName, String channelName)
        {
            return new Channel(gateway, serverName, channelName);
        }
        /// <summary>
        /// Open a communication channel with the given name to the specified server.
        /// </summary>
        /// <param name="serverName">The name of the server to communicate with.</param>
        /// <param name="channelName">The name of the channel this object refers to.</param>
        /// <param name="dispatcher">The dispatcher to be used to invoke the message handlers.
        /// This is generally useful for UI events. For non-visual applications, if the processing is thread safe,
        /// it is recommended the dispatcher to be null. In this case, the messages will be processed in the gateway thread.</param>
        public Channel OpenChannel(String serverName, String channelName, Dispatcher dispatcher)
        {
            return new Channel(gateway, serverName, channelName, dispatcher);
        }
        /// <summary>
        /// Open a communication channel to perform administrative tasks on the given server
        /// </summary>
        /// <param name="serverName">The name of the server to control.</param>
        public BackdoorChannel OpenBackdoorChannel(String serverName)
        {
            return new BackdoorChannel(gateway, serverName);
        }

        public void Dispose()
        {
            gateway.Dispose();
        }
    }
}
