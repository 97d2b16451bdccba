/*
 * Control message with only the common header, asking the server for the channel names it knows.
 */
namespace CyvaVio.EikonBus.Messages
{
    internal class GetChannelsListRequest : ControlMessage
    {
        public GetChannelsListRequest()
            : base(ControlMessageType.CmtGetChannelsListRequest)
        {
        }

        public override string ToString()
        {
            return string.Format("{0}\tGetChannelsListRequest {{}}", base.ToString());
        }
    }
}
