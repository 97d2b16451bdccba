namespace CyvaVio.EikonBus.Transport
{
    /// <summary>
    /// Reason while a pipe is closed.
    /// </summary>
    public enum DisconnectionReason
    {
        /// <summary>
        /// User disconnected
        /// </summary>
        UserDisconnected,
        /// <summary>
        /// Other end was terminated
        /// </summary>
        RemoteClosed,
        /// <summary>
        /// User unhandled exception
        /// </summary>
        UnhandledUserException
    }
}
