namespace CyvaVio.EikonBus.Messages
{
    using CyvaVio.EikonBus.Tools;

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
