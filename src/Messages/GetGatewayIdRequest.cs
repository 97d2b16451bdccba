/*
 * Control message with only the common header, asking the server to assign the sending pipe a new
 * gateway number.
 */
namespace CyvaVio.EikonBus.Messages
{
    internal class GetGatewayIdRequest : ControlMessage
    {
        public GetGatewayIdRequest()
            : base(ControlMessageType.CmtGetGatewayIdRequest)
        {
        }

        public override string ToString()
        {
            return string.Format("{0}\tGetGatewayIdRequest {{}}", base.ToString());
        }
    }
}
