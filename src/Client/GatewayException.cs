namespace CyvaVio.EikonBus.Client
{
    /// <summary>
    /// This exception is thrown when a communications fault occurs, including cases where an Channel has been disconnected.
    /// </summary>
    public class GatewayException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected GatewayException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayException"/> class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public GatewayException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GatewayException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="inner">The exception that is the cause of the current exception. If the innerException parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public GatewayException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
