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

        public Exception(string message, System.Exception inner)
            : base(message, inner)
        {
        }

        protected Exception(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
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
