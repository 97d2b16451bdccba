namespace CyvaVio.EikonBus.Messages
{
    using CyvaVio.EikonBus.Transport;

    internal abstract class Message
    {
        /// <summary>
        /// Gets the content.
        /// </summary>
        public Content Content { get; protected set; }
    }
}
