using CyvaVio.EikonBus.Transport;

namespace CyvaVio.EikonBus.Transport
{
    internal enum Synchronicity
    {
        CsNone,

        CsOneWayAsynchronousCall,

        CsRequestResponseSynchronousCall
    }
}
