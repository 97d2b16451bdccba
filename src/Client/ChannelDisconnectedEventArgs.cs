namespace CyvaVio.EikonBus.Client
{
    using System;

    using CyvaVio.EikonBus.Transport;

    /// <summary>
    /// OnDisconnect event arguments.
    /// </summary>
    public class ChannelDisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the reason of disconnection.
        /// </summary>
        public DisconnectionReason Reason { get; set; }
    }
}
