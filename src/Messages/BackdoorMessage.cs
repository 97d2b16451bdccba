/*
 * Data message that also records the channel an intercepted payload was first posted on.
 */
namespace CyvaVio.EikonBus.Messages
{
    using CyvaVio.EikonBus.Transport;

    internal class BackdoorMessage : DataMessage
    {
        public BackdoorMessage()
        {
            this.Content = Content.CcData;
        }

        public string ChannelName { get; set; }
    }
}
