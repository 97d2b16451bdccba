/*
 * Kinds of control messages exchanged between gateway and server, mostly request and response
 * pairs; LocalGateway acts on three of the responses.
 */
namespace CyvaVio.EikonBus.Messages
{
    internal enum ControlMessageType
    {
        CmtUnknown,
        CmtGetGatewayIdRequest,
        CmtGetGatewayIdResponse,
        CmtSubscribeGatewayRequest,
        CmtSubscribeGatewayResponse,
        CmtUnsubscribeGatewayRequest,
        CmtUnsubscribeGatewayResponse,
        CmtGetChannelsListRequest,
        CmtGetChannelsListResponse
    };
}
