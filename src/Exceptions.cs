/*
 * Library-specific exception types; GatewayException derives from the library's own Exception, so
 * a handler for that base type also catches gateway errors.
 */
namespace CyvaVio.EikonBus
{
    using System;

    [Serializable]
    public class Exception : System.Exception
    {
        public Exception(string message)
            : base(message)
        {
        }
    }

    [Serializable]
    public class GatewayException : CyvaVio.EikonBus.Exception
    {
        public GatewayException(string message)
            : base(message)
        {
        }
    }
}
