/*
 * Server reply carrying the gateway number assigned to the requester, written as one 32-bit
 * integer after the common control header.
 */
namespace CyvaVio.EikonBus.Messages
{
    using System;
    using System.IO;

    internal class GetGatewayIdResponse : ControlMessage
    {
        public GetGatewayIdResponse() : base(ControlMessageType.CmtGetGatewayIdResponse)
        {
        }

        /// <summary>
        /// The server takes this from an atomically incremented counter, so the first gateway gets
        /// 1.
        /// </summary>
        public int GatewayId { get; set; }

        public override string ToString()
        {
            return string.Format("{0}\nGetGatewayIdResponse {{\n\tGatewayId: {1}\n}}", base.ToString(), this.GatewayId);
        }

        public override bool Serialize(Stream outputStream)
        {
            // The header is written first and then the number, the same order in which Deserialize
            // reads them back.
            var ok = base.Serialize(outputStream);
            try
            {
                new BinaryWriter(outputStream).Write(this.GatewayId);
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }

        public override bool Deserialize(Stream inputStream)
        {
            // A header failure stays false even if the integer is read.
            var ok = base.Deserialize(inputStream);
            try
            {
                var reader = new BinaryReader(inputStream);
                this.GatewayId = reader.ReadInt32();
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
        }
    }
}
