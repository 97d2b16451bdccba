using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using CyvaVio.EikonBus.Client;

namespace CyvaVio.EikonBus.Example
{
    using Server = CyvaVio.EikonBus.Server.Server;

    /// <summary>
    /// Hosts a bus, opens channels in two clients and shows each job of the bus once.
    /// </summary>
    internal static class Program
    {
        private const int Timeout = 10000;

        private static T Next<T>(BlockingCollection<T> arrived)
        {
            T item;
            if (!arrived.TryTake(out item, Timeout))
            {
                throw new TimeoutException("Nothing arrived within " + Timeout + " ms.");
            }
            return item;
        }

        private static int Main()
        {
            var server = new Server("example-bus");
            server.Start();
            Console.WriteLine("server running: {0}", server.IsRunning);

            var quotes = new EikonBusClient();
            var desk = new EikonBusClient();

            var prices = quotes.OpenChannel(server.Name, "prices");
            Console.WriteLine("server available: {0}", prices.IsServerAvailable);
            var received = new BlockingCollection<string>();
            prices.AsyncMessage += (sender, args) => received.Add(Encoding.UTF8.GetString(args.Data));
            prices.SyncMessage += (sender, args) =>
            {
                args.Response = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(args.Data) + " = 101.25");
                args.Handled = true;
            };
            var faults = new BlockingCollection<System.Exception>();
            prices.UnhandledException += (sender, args) => faults.Add(args.Exception);
            var reasons = new BlockingCollection<Transport.DisconnectionReason>();
            prices.ChannelDisconnected += (sender, args) => reasons.Add(args.Reason);
            Console.WriteLine("connected: {0}", prices.Connect(Timeout));
            prices.Subscribe();
            Console.WriteLine("subscribed: {0}", prices.IsSubscribed);

            var backdoor = desk.OpenBackdoorChannel(server.Name);
            var seen = new BlockingCollection<BackdoorMessageEventArgs>();
            backdoor.BackdoorMessage += (sender, args) => seen.Add(args);
            backdoor.Connect(Timeout);
            backdoor.Subscribe();

            var publisher = desk.OpenChannel(server.Name, "prices");
            publisher.Connect(Timeout);
            publisher.PostMessage(Encoding.UTF8.GetBytes("EUR/USD 1.0842"));
            Console.WriteLine("received: {0}", Next(received));
            var copy = Next(seen);
            Console.WriteLine("backdoor saw on '{0}': {1}", copy.ChannelName, Encoding.UTF8.GetString(copy.Data));
            Console.WriteLine("channels: {0}", string.Join(", ", backdoor.GetChannelsList()));

            byte[] response;
            var answered = publisher.SendMessage(Encoding.UTF8.GetBytes("quote XYZ"), out response, Timeout);
            Console.WriteLine("request answered: {0}, reply: {1}", answered, Encoding.UTF8.GetString(response));

            prices.AsyncMessage += (sender, args) =>
            {
                if (args.Data.Contains((byte)'!'))
                {
                    throw new InvalidOperationException("the handler refused '" + Encoding.UTF8.GetString(args.Data) + "'");
                }
            };
            publisher.PostMessage(Encoding.UTF8.GetBytes("bad tick!"));
            Console.WriteLine("unhandled exception: {0}", Next(faults).Message);
            publisher.PostMessage(Encoding.UTF8.GetBytes("EUR/USD 1.0843"));
            // The first handler had already taken the faulty tick.
            Next(received);
            Console.WriteLine("received after the fault: {0}", Next(received));

            server.Stop();
            Console.WriteLine("disconnected: {0}", Next(reasons));

            quotes.Dispose();
            desk.Dispose();
            return 0;
        }
    }
}
