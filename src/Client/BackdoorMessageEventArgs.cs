namespace CyvaVio.EikonBus.Client
{
    using System;

    /// <summary>
    /// BackdoorMessage event arguments.
    /// </summary>
    public class BackdoorMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the name of the channel the message was published on.
        /// </summary>
        public string ChannelName { get; set; }

        /// <summary>
        /// Gets or sets the data raw buffer of the message.
        /// </summary>
        public byte[] Data { get; set; }
    }
}
