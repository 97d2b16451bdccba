/*
 * Turns each asynchronous message on the reserved "|*" channel into a BackdoorMessage event. The
 * payload is read as a wide-string channel name followed by raw bytes. Together these report which
 * channel a copied message was originally posted on.
 */
namespace CyvaVio.EikonBus.Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using CyvaVio.EikonBus.Tools;

    /// <summary>
    /// A backdoor channel.
    /// </summary>
    /// <remarks>All messages posted on any other gateway channel are copied on this channel.</remarks>
    public class BackdoorChannel : Channel
    {
        /// <summary>
        /// Same literal that Server.ProcessControlMessage checks to put a pipe on its backdoor list
        /// instead of the routing table.
        /// </summary>
        private const string BackdoorChannelName = "|*";

        internal BackdoorChannel(IGateway gateway, string serverName) : base(gateway, serverName, BackdoorChannelName)
        {
            // The handler is attached once, in the constructor, so every asynchronous message on
            // this channel is decoded here before subscribers see it.
            this.AsyncMessage += (sender, args) =>
                                     {
                                         var stream          = new MemoryStream(args.Data);
                                         var channelName     = WStringIo.ReadWString(stream);
                                         // Whatever follows the name, up to the end of the buffer,
                                         // is the payload; for a 40-byte buffer whose name takes
                                         // 12 bytes, 28 bytes are read.
                                         var data            = new BinaryReader(stream).ReadBytes((int)(stream.Length - stream.Position));

                                         // Copying the delegate first keeps an unsubscribe between
                                         // the check and the call from invoking null.
                                         var handler = this.BackdoorMessage;
                                         if (handler != null)
                                         {
                                             handler.Invoke(sender,
                                                            new BackdoorMessageEventArgs()
                                                                {
                                                                    ChannelName = channelName,
                                                                    Data        = data
                                                                });
                                         }
                                     };
        }

        /// <summary>
        /// Occurs when a message is posted on any gateway channel.
        /// </summary>
        public event EventHandler<BackdoorMessageEventArgs> BackdoorMessage;

        /// <summary>
        /// Gets the channels list.
        /// </summary>
        public List<string> GetChannelsList()
        {
            // Calling through base is needed, because this.GetChannelsList() would recurse into
            // this method.
            return base.GetChannelsList();
        }
    }
}
