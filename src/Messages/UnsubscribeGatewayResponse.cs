/*
 * Control message with only the common header, acknowledging an unsubscribe with the request's
 * event handle.
 */
namespace CyvaVio.EikonBus.Messages
{
    internal class UnsubscribeGatewayResponse : ControlMessage
    {
        public UnsubscribeGatewayResponse()
            : base(ControlMessageType.CmtUnsubscribeGatewayResponse)
        {
        }
    }
}
