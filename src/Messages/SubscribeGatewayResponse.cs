/*
 * Control message with only the common header, acknowledging a subscription and echoing the
 * request's event handle.
 */
namespace CyvaVio.EikonBus.Messages
{
    internal class SubscribeGatewayResponse : ControlMessage
    {
        public SubscribeGatewayResponse() : base(ControlMessageType.CmtSubscribeGatewayResponse)
        {
        }

        public override string ToString()
        {
            return string.Format("{0}\tSubscribeGatewayResponse {{}}", base.ToString());
        }
    }
}
