/*
 * Control request naming a channel that the sender wants data requests routed to. The name follows
 * the common header as a wide string, and "|*" subscribes to the copy of all data requests
 * instead.
 */
namespace CyvaVio.EikonBus.Messages
{
    using System;
    using System.IO;
    using CyvaVio.EikonBus.Tools;

    internal class SubscribeGatewayRequest : ControlMessage
    {
        public SubscribeGatewayRequest() : base(ControlMessageType.CmtSubscribeGatewayRequest)
        {
        }

        /// <summary>
        /// The server compares it by exact string value, so names that differ only in case count as
        /// separate channels.
        /// </summary>
        public string ChannelName { get; set; }

        public override string ToString()
        {
            return string.Format("{0}\nSubscribeGatewayRequest {{\n\tChannelName: {1}\n}}", base.ToString(), this.ChannelName);
        }

        public override bool Serialize(Stream outputStream)
        {
            var ok = base.Serialize(outputStream);
            try
            {
                // Written after the header that base.Serialize produced, matching the read order
                // in Deserialize.
                WStringIo.WriteWString(outputStream, this.ChannelName);
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        public override bool Deserialize(Stream inputStream)
        {
            var ok = base.Deserialize(inputStream);
            try
            {
                this.ChannelName = WStringIo.ReadWString(inputStream);
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
    }
}
