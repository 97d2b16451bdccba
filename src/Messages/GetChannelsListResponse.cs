/*
 * Lists channel names after the common control header as a 32-bit count followed by that many wide
 * strings. The server fills the list from its routing table keys.
 */
namespace CyvaVio.EikonBus.Messages
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using CyvaVio.EikonBus.Tools;

    internal class GetChannelsListResponse : ControlMessage
    {
        public GetChannelsListResponse()
            : base(ControlMessageType.CmtGetChannelsListResponse)
        {
            // Starts empty so that the server and Deserialize can append to it directly.
            this.Channels = new List<string>();
        }

        public List<string> Channels { get; private set; }

        public override string ToString()
        {
            // Each name goes on its own tab-indented line.
            var str = this.Channels.Aggregate(string.Empty, (current, channel) => current + string.Format("\t\t{0}\n", channel));

            return string.Format("{0}\tGetChannelsListResponse {{\n\tChannels: {1}\n}}", base.ToString(), str);
        }

        public override bool Serialize(Stream outputStream)
        {
            // The header result is kept, so a header failure still returns false even if the list
            // is written.
            var ok = base.Serialize(outputStream);
            try
            {
                var writer = new BinaryWriter(outputStream);
                writer.Write(this.Channels.Count);
                foreach (var channel in this.Channels)
                {
                    WStringIo.WriteWString(outputStream, channel);
                }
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
                var reader  = new BinaryReader(inputStream);
                // A count of zero or less skips the loop and leaves the list unchanged.
                var channelsCount = reader.ReadInt32();
                for (var i = 0; i < channelsCount; i++)
                {
                    // Names are appended to any already held, so deserializing into a used
                    // instance accumulates entries.
                    this.Channels.Add(WStringIo.ReadWString(inputStream));
                }
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
    }
}
