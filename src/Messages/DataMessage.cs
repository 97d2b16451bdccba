/*
 * Message whose content kind is data, carrying an opaque byte payload.
 */
namespace CyvaVio.EikonBus.Messages
{
    using CyvaVio.EikonBus.Transport;

    internal class DataMessage : Message
    {
        public DataMessage()
        {
            this.Content = Content.CcData;
        }

        public byte[] Data { get;set; }
    }
}
