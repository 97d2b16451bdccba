/*
 * Base for the control messages exchanged between the server and gateways. Each one carries a type
 * tag and an event handle, written in that order, and subclasses append their own fields after
 * them. Factory peeks at the tag, rewinds, builds the matching subclass and lets it read the whole
 * record, tag included. Serialize and Deserialize report failure by returning false instead of
 * throwing.
 */
namespace CyvaVio.EikonBus.Messages
{
    using System;
    using System.IO;
    using CyvaVio.EikonBus.Tools;
    using CyvaVio.EikonBus.Transport;

    internal abstract class ControlMessage : Message
    {
        protected ControlMessage(ControlMessageType type)
        {
            this.Content = Content.CcControl;
            this.EventHandle = IntPtr.Zero;
            this.MessageType = type;
        }

        public ControlMessageType MessageType { get; private set; }
        /// <summary>
        /// Starts at zero; the server copies it from each request into the response it sends back.
        /// </summary>
        public IntPtr EventHandle { get; set; }

        /// <summary>
        /// Returns null for an unknown type tag or for a record that fails to deserialize, so
        /// callers get either a fully read message or nothing.
        /// </summary>
        public static ControlMessage Factory(Stream inputStream)
        {
            ControlMessage ret = null;

            // The tag is read only to choose a subclass, and the position is restored so that
            // Deserialize reads the tag itself.
            var at = inputStream.Position;
            var messageType = (ControlMessageType)(new BinaryReader(inputStream).ReadInt32());
            inputStream.Seek(at, SeekOrigin.Begin);
            // A tag matching none of these cases leaves ret null, and no bytes past the starting
            // position are consumed.
            switch (messageType)
            {
                case ControlMessageType.CmtGetGatewayIdRequest:
                    ret = new GetGatewayIdRequest();
                    break;
                case ControlMessageType.CmtGetGatewayIdResponse:
                    ret = new GetGatewayIdResponse();
                    break;
                case ControlMessageType.CmtSubscribeGatewayRequest:
                    ret = new SubscribeGatewayRequest();
                    break;
                case ControlMessageType.CmtSubscribeGatewayResponse:
                    ret = new SubscribeGatewayResponse();
                    break;
                case ControlMessageType.CmtUnsubscribeGatewayRequest:
                    ret = new UnsubscribeGatewayRequest();
                    break;
                case ControlMessageType.CmtUnsubscribeGatewayResponse:
                    ret = new UnsubscribeGatewayResponse();
                    break;
                case ControlMessageType.CmtGetChannelsListRequest:
                    ret = new GetChannelsListRequest();
                    break;
                case ControlMessageType.CmtGetChannelsListResponse:
                    ret = new GetChannelsListResponse();
                    break;
            }

            if (ret != null && !ret.Deserialize(inputStream))
            {
                ret = null;
            }

            return ret;
        }

        public override string ToString()
        {
            return string.Format("ControlMessage {{\n\tMessageType: {0}\n}}", this.MessageType);
        }

        /// <summary>
        /// Writes the shared header; subclasses call this first and then append their fields, so
        /// the field order has to match Deserialize.
        /// </summary>
        public virtual bool Serialize(Stream outputStream)
        {
            var ok = true;
            try
            {
                var writer = new BinaryWriter(outputStream);
                writer.Write((int)this.MessageType);
                // The handle is written through IntPtrConverter right after the 4-byte type tag.
                IntPtrConverter.Write(writer, this.EventHandle);
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Any exception here, such as reading past the end of the stream, turns into a false
        /// result.
        /// </summary>
        public virtual bool Deserialize(Stream inputStream)
        {
            var ok = true;
            try
            {
                var reader = new BinaryReader(inputStream);
                this.MessageType = (ControlMessageType)reader.ReadInt32();
                this.EventHandle = IntPtrConverter.ReadIntPtr(reader);
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
    }
}
