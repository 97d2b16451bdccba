/*
 * Holds one bus call: a channel name, addressing identifiers, content and call type, synchronicity
 * and a message body. It converts the call to and from the binary form sent on a pipe. Serialize
 * and Deserialize must keep the same field order. The call-id counter is static and shared by
 * every Call in the process.
 */
namespace CyvaVio.EikonBus.Transport
{
    using System;
    using System.IO;
    using Messages;
    using Tools;

    internal class Call : ICloneable
    {
        /// <summary>
        /// That's a shared call ID generator ensuring that call to local pipes and
        /// and from remote Services are always uniquely identified.
        /// </summary>
        private static int callIdGenerator = 0;

        public Call()
        {
            this.ChannelName = string.Empty;
            this.Synchronicity = Synchronicity.CsNone;
            this.Type = Type.CtNone;
            this.Content = Content.CcNone;
        }

        /// <summary>
        /// ServerName is never serialized; on receipt the pipe sets it to its own name.
        /// </summary>
        public string ServerName { get; set; }
        public string ChannelName { get; set; }
        public Content Content { get; set; }
        public Type Type { get; set; }
        public int DstGatewayId { get; set; }
        public int DstEndPointId { get; set; }
        public int SrcGatewayId { get; set; }
        public int SrcEndPointId { get; set; }
        public int CallId { get; set; }
        public Synchronicity Synchronicity { get; set; }
        public Message Message { get; set; }

        /// <summary>
        /// Interlocked keeps ids unique across threads; the first id handed out is 1, since the
        /// counter starts at 0.
        /// </summary>
        public static int GetNextCallId()
        {
            return System.Threading.Interlocked.Increment(ref callIdGenerator);
        }

        /// <summary>
        /// Turns the addressing around so the source gateway and endpoint become the destination,
        /// and the reverse; CallId is left untouched.
        /// </summary>
        public void SwapSrcDstIds()
        {
            var tmpId = this.DstGatewayId;
            this.DstGatewayId = this.SrcGatewayId;
            this.SrcGatewayId = tmpId;

            tmpId = this.DstEndPointId;
            this.DstEndPointId = this.SrcEndPointId;
            this.SrcEndPointId = tmpId;
        }

        public byte[] Serialize()
        {
            var outBuffer = new MemoryStream();
            this.Serialize(outBuffer);
            return outBuffer.ToArray();
        }

        /// <summary>
        /// Wire order: the channel name as UTF-16 with a two-byte zero terminator, then eight
        /// 32-bit little-endian integers (Content, Type, DstGatewayId, DstEndPointId, SrcGatewayId,
        /// SrcEndPointId, CallId, Synchronicity), then the body. For example, channel "ab" produces
        /// 6 + 32 = 38 bytes before the body.
        /// </summary>
        public void Serialize(Stream outputStream)
        {
            var strm = new BinaryWriter(outputStream);
            WStringIo.WriteWString(outputStream, ChannelName);
            strm.Write((int)Content);
            strm.Write((int)Type);
            strm.Write(DstGatewayId);
            strm.Write(DstEndPointId);
            strm.Write(SrcGatewayId);
            strm.Write(SrcEndPointId);
            strm.Write(CallId);
            strm.Write((int)Synchronicity);
            // The body is written according to Message.Content, not the call's own Content field,
            // so the two must agree for the reader to decode it.
            strm.Write(Message);
        }

        public bool Deserialize(byte[] fromBuffer)
        {
            return this.Deserialize(new MemoryStream(fromBuffer));
        }

        /// <summary>
        /// Any exception while reading turns into a false return. Fields read before the failure
        /// keep their new values, so a false result can leave the call partly overwritten.
        /// </summary>
        public bool Deserialize(Stream inputStream)
        {
            bool retVal = true;

            try
            {
                this.ChannelName = WStringIo.ReadWString(inputStream);

                var strm = new BinaryReader(inputStream);
                this.Content = (Content)strm.ReadInt32();
                this.Type = (Type)strm.ReadInt32();
                this.DstGatewayId = strm.ReadInt32();
                this.DstEndPointId = strm.ReadInt32();
                this.SrcGatewayId = strm.ReadInt32();
                this.SrcEndPointId = strm.ReadInt32();
                this.CallId = strm.ReadInt32();
                this.Synchronicity = (Synchronicity)strm.ReadInt32();
                // For data content this reads every byte left in the stream, so the stream must
                // hold exactly one call.
                this.Message = strm.ReadMessage(this.Content);
            }
            catch (System.Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        public override string ToString()
        {
            return $"Call {{\n\tServerName: {ServerName}\n\tChannelName: {ChannelName}\n\tContent: {Content}\n\tType: {Type}\n\tDstGatewayId: {DstGatewayId}\n\tDstEndPointId: {DstEndPointId}\n\tSrcGatewayId: {SrcGatewayId}\n\tSrcEndPointId: {SrcEndPointId}\n\tCallId: {CallId}\n\tSynchronicity: {Synchronicity}\n{Message}\n}}";
        }

        /// <summary>
        /// Makes a shallow copy that shares the same Message object. It draws a fresh CallId from
        /// the shared counter, so the clone never carries the original's id.
        /// </summary>
        public object Clone()
        {
            return new Call
                       {
                           CallId = System.Threading.Interlocked.Increment(ref callIdGenerator),
                           ChannelName = this.ChannelName,
                           Content = this.Content,
                           DstEndPointId = this.DstEndPointId,
                           DstGatewayId = this.DstGatewayId,
                           Message = this.Message,
                           ServerName = this.ServerName,
                           SrcEndPointId = this.SrcEndPointId,
                           SrcGatewayId = this.SrcGatewayId,
                           Synchronicity = this.Synchronicity,
                           Type = this.Type
                       };
        }
    }
}
