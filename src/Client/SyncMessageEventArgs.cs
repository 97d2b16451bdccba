using System;

namespace CyvaVio.EikonBus.Client
{
    /// <summary>
    /// Contains the required information for all the SyncMessage subscribers.
    /// These objects may be used to receive a syncronous request from the client
    /// and to send a reply if Handle is true.
    /// </summary>
    public class SyncMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Contains the client request.
        /// </summary>
        public Byte[] Data { get; set; }
        /// <summary>
        /// Contains the response to be sent by the server. This will be sent only if Handled is true.
        /// </summary>
        public Byte[] Response { get; set; }
        /// <summary>
        /// True if the message was handled by the subscriber. The message will not be passed to other subscribers.
        /// </summary>
        public Boolean Handled { get; set; }
    }
}
