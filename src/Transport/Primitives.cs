/*
 * A call's direction, request or response, and its payload kind, data or control.
 */
namespace CyvaVio.EikonBus.Transport
{
    internal enum Type
    {
        CtNone,

        CtRequest,

        CtResponse,
    }

    internal enum Content
    {
        CcNone,

        CcData,

        CcControl
    }
}
