using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyvaVio.EikonBus.Client;
using CyvaVio.EikonBus.Transport;
using Xunit;

namespace CyvaVio.EikonBus.Tests
{
    using Server = CyvaVio.EikonBus.Server.Server;

    /// <summary>
    /// The jobs of ../shared/JOBS.md, each through a Server and EikonBusClients as a user joins them.
    /// Every test hosts its own server under its own name.
    /// </summary>
    public class JobTests : IDisposable
    {
        private const int Timeout = 10000;
        private readonly string name = "bus-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly Server server;
        private readonly List<EikonBusClient> clients = new List<EikonBusClient>();

        public JobTests()
        {
            server = new Server(name);
        }

        public void Dispose()
        {
            clients.ForEach(client => client.Dispose());
            server.Dispose();
        }

        private EikonBusClient NewClient()
        {
            var client = new EikonBusClient();
            clients.Add(client);
            return client;
        }

        private Channel Connected(EikonBusClient client, string channelName, bool subscribe = true)
        {
            var channel = client.OpenChannel(name, channelName);
            Assert.True(channel.Connect(Timeout));
            if (subscribe)
            {
                channel.Subscribe();
            }
            return channel;
        }

        private static BlockingCollection<byte[]> Received(Channel channel)
        {
            var received = new BlockingCollection<byte[]>();
            channel.AsyncMessage += (sender, args) => received.Add(args.Data);
            return received;
        }

        private static T Next<T>(BlockingCollection<T> arrived)
        {
            T item;
            Assert.True(arrived.TryTake(out item, Timeout), "nothing arrived");
            return item;
        }

        [Fact]
        public void HostABus()
        {
            var channel = NewClient().OpenChannel(name, "any");
            server.Start();

            Assert.True(server.IsRunning);
            Assert.True(channel.IsServerAvailable);
            Assert.True(channel.Connect(Timeout));

            server.Stop();
            Assert.True(SpinWait.SpinUntil(() => !channel.IsServerAvailable, Timeout));
        }

        [Fact]
        public async Task FindAServer()
        {
            var channel = NewClient().OpenChannel(name, "any");
            Assert.False(channel.IsServerAvailable);
            var watch = Stopwatch.StartNew();
            Assert.False(channel.WaitForServerAvailability(300));
            Assert.True(watch.ElapsedMilliseconds >= 250);

            var waiting = Task.Run(() => channel.WaitForServerAvailability());
            Assert.NotSame(waiting, await Task.WhenAny(waiting, Task.Delay(100)));
            server.Start();
            Assert.Same(waiting, await Task.WhenAny(waiting, Task.Delay(Timeout)));
            Assert.True(await waiting);
            Assert.True(channel.WaitForServerAvailability(0));
        }

        [Fact]
        public void ConnectAndDisconnect()
        {
            server.Start();
            var client = NewClient();
            var first = Connected(client, "first", subscribe: false);
            var second = Connected(client, "second");
            var received = Received(second);
            Assert.True(first.IsConnected && first.CanPublish);

            first.Disconnect();
            Assert.False(first.IsConnected || first.CanPublish);
            second.PostMessage(new byte[] { 1 });
            Assert.Equal(new byte[] { 1 }, Next(received));

            second.Dispose();
            Assert.False(second.IsConnected || second.IsSubscribed);

            // The pipe that a disconnection closes never takes away the one that the next Connect opens.
            var closed = 0;
            first.ChannelDisconnected += (sender, args) => closed++;
            var again = Received(first);
            first.Subscribe();
            for (var i = 0; i < 10; i++)
            {
                Assert.True(first.Connect(Timeout));
                first.Disconnect();
            }
            Assert.True(first.Connect(Timeout));
            first.PostMessage(new byte[] { 2 });
            Assert.Equal(new byte[] { 2 }, Next(again));
            Assert.Equal(0, closed);
        }

        [Fact]
        public void PipeStartedAgainAfterItStoppedConnectsAgain()
        {
            server.Start();
            var pipe = new Pipe(name);
            var closed = new BlockingCollection<DisconnectionReason>();
            pipe.PipeClosed += (sender, args) => closed.Add(args.Reason);
            pipe.Start();
            pipe.Stop();
            Assert.Equal(DisconnectionReason.UserDisconnected, Next(closed));

            pipe.Start();
            Assert.True(pipe.IsRunning && pipe.Connected);
            pipe.Stop();
        }

        [Fact]
        public void SubscribeRoutesOnlyToSubscribedGatewaysAndIsSentOnConnect()
        {
            server.Start();
            var listener = NewClient();
            var early = listener.OpenChannel(name, "news");
            early.Subscribe();
            var news = Received(early);
            Assert.True(early.Connect(Timeout));
            var done = Received(Connected(listener, "done"));
            var other = Received(Connected(NewClient(), "other"));

            var poster = NewClient();
            var newsPoster = Connected(poster, "news", subscribe: false);
            var donePoster = Connected(poster, "done", subscribe: false);
            newsPoster.PostMessage(new byte[] { 1 });
            Assert.Equal(new byte[] { 1 }, Next(news));

            early.Unsubscribe();
            Assert.False(early.IsSubscribed);
            // A subscription waits for the server's answer, so the unsubscription before it is done.
            Connected(listener, "sync");
            newsPoster.PostMessage(new byte[] { 2 });
            donePoster.PostMessage(new byte[] { 3 });
            Assert.Equal(new byte[] { 3 }, Next(done));
            Assert.Empty(news);
            Assert.Empty(other);
        }

        [Fact]
        public void PostReachesEverySubscribedChannelOfThatName()
        {
            server.Start();
            var poster = Connected(NewClient(), "ticks");
            var own = Received(poster);
            var otherClient = NewClient();
            var first = Received(Connected(otherClient, "ticks"));
            var second = Received(Connected(otherClient, "ticks"));

            poster.PostMessage(new byte[] { 4, 0, 2 });

            Assert.Equal(new byte[] { 4, 0, 2 }, Next(own));
            Assert.Equal(new byte[] { 4, 0, 2 }, Next(first));
            Assert.Equal(new byte[] { 4, 0, 2 }, Next(second));
        }

        [Fact]
        public void RequestIsAnsweredByTheFirstHandlerThatHandlesIt()
        {
            server.Start();
            var responder = Connected(NewClient(), "quote");
            var calls = new List<string>();
            responder.SyncMessage += (sender, args) => calls.Add("declines");
            responder.SyncMessage += (sender, args) =>
            {
                calls.Add("answers");
                args.Response = args.Data.Reverse().ToArray();
                args.Handled = true;
            };
            responder.SyncMessage += (sender, args) => calls.Add("never");
            var requester = Connected(NewClient(), "quote", subscribe: false);

            byte[] response;
            Assert.True(requester.SendMessage(new byte[] { 1, 2, 3 }, out response, Timeout));

            Assert.Equal(new byte[] { 3, 2, 1 }, response);
            Assert.Equal(new[] { "declines", "answers" }, calls);
        }

        [Fact]
        public void BackdoorSeesEveryPostedMessage()
        {
            server.Start();
            var backdoor = NewClient().OpenBackdoorChannel(name);
            var seen = new BlockingCollection<BackdoorMessageEventArgs>();
            backdoor.BackdoorMessage += (sender, args) => seen.Add(args);
            Assert.True(backdoor.Connect(Timeout));
            backdoor.Subscribe();

            Connected(NewClient(), "unheard", subscribe: false).PostMessage(new byte[] { 5, 6 });

            var message = Next(seen);
            Assert.Equal("unheard", message.ChannelName);
            Assert.Equal(new byte[] { 5, 6 }, message.Data);
        }

        [Fact]
        public async Task BackdoorListsTheRoutedChannels()
        {
            server.Start();
            var client = NewClient();
            Connected(client, "alpha");
            Connected(NewClient(), "beta");
            var backdoor = client.OpenBackdoorChannel(name);
            Assert.True(backdoor.Connect(Timeout));

            Assert.Equal(new[] { "alpha", "beta" }, backdoor.GetChannelsList().OrderBy(c => c));

            // With no pipe to the server, no answer comes, and the request gives up.
            var unanswered = Task.Run(() => new LocalGateway().GetChannelsList(name));
            Assert.Same(unanswered, await Task.WhenAny(unanswered, Task.Delay(Timeout)));
            await Assert.ThrowsAsync<Client.GatewayException>(() => unanswered);
        }

        [Fact]
        public void ServerGoingAwayDisconnectsWithRemoteClosed()
        {
            server.Start();
            var channel = Connected(NewClient(), "any");
            var reasons = new BlockingCollection<DisconnectionReason>();
            channel.ChannelDisconnected += (sender, args) => reasons.Add(args.Reason);

            server.Dispose();

            Assert.Equal(DisconnectionReason.RemoteClosed, Next(reasons));
            Assert.False(channel.IsConnected);

            // Connecting again reaches the server that started again, and a reply finds the new gateway id.
            channel.SyncMessage += (sender, args) =>
            {
                args.Response = args.Data;
                args.Handled = true;
            };
            server.Start();
            Assert.True(channel.Connect(Timeout));
            byte[] response;
            Assert.True(channel.SendMessage(new byte[] { 9 }, out response, Timeout));
            Assert.Equal(new byte[] { 9 }, response);
        }

        [Fact]
        public void HandlerFaultIsReportedAndThePipeCarriesOn()
        {
            server.Start();
            var client = NewClient();
            var faulty = Connected(client, "faulty");
            var fault = new InvalidOperationException("handler fault");
            faulty.AsyncMessage += (sender, args) =>
            {
                if (args.Data[0] == 1)
                {
                    throw fault;
                }
            };
            var reported = new BlockingCollection<System.Exception>();
            Connected(client, "witness").UnhandledException += (sender, args) => reported.Add(args.Exception);
            var received = Received(faulty);
            var poster = Connected(NewClient(), "faulty", subscribe: false);

            poster.PostMessage(new byte[] { 1 });
            Assert.Same(fault, Next(reported));

            poster.PostMessage(new byte[] { 2 });
            Assert.Equal(new byte[] { 2 }, Next(received));
        }

        [Fact]
        public void HarmlessMistakesAreRefused()
        {
            var channel = NewClient().OpenChannel(name, "any");
            byte[] response;

            Assert.Throws<ServerUnavailableException>(() => channel.Connect(Timeout));
            Assert.Throws<DisconnectedChannelException>(() => channel.PostMessage(new byte[] { 1 }));
            Assert.Throws<DisconnectedChannelException>(() => channel.SendMessage(new byte[] { 1 }, out response, Timeout));

            server.Start();
            Connected(NewClient(), "any").SyncMessage += (sender, args) => { };
            Assert.True(channel.Connect(Timeout));
            Assert.False(channel.SendMessage(new byte[] { 1 }, out response, 300));
            Assert.Null(response);
        }

        [Fact]
        public void CallLongerThanOneReadArrivesWhole()
        {
            server.Start();
            var received = Received(Connected(NewClient(), "bulk"));
            var data = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7)).ToArray();

            Connected(NewClient(), "bulk", subscribe: false).PostMessage(data);

            Assert.Equal(data, Next(received));
        }
    }
}
