/*
 * Whether a call is one-way or waits for a matching response.
 */
namespace CyvaVio.EikonBus.Transport
{
    internal enum Synchronicity
    {
        CsNone,

        CsOneWayAsynchronousCall,

        CsRequestResponseSynchronousCall
    }
}
