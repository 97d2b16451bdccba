/*
 * Contract that LocalGateway implements: connecting channels to named servers, managing
 * subscriptions, and sending data either one-way or as a blocking request with a timeout. It also
 * covers connection-state and channel-list queries.
 */
using System.Collections.Generic;

using CyvaVio.EikonBus.Messages;

namespace CyvaVio.EikonBus.Client
{
    internal interface IGateway : System.IDisposable
    {
        bool Connect(Channel channel, int timeoutMs);

        void Disconnect(Channel channel);

        void Subscribe(Channel channel);

        void Unsubscribe(Channel channel);

        void PostDataMessage(Channel channel, DataMessage message);

        bool SendDataMessage(Channel channel, DataMessage message, out byte[] response, int timeoutMs);
        
        bool IsConnectedToServer(string serverName);

        List<string> GetChannelsList(string serverName);
    }
}
