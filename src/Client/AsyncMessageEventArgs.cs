namespace CyvaVio.EikonBus.Client
{
    using System;

    /// <summary>
    /// AsyncMessage event arguments.
    /// </summary>
    public class AsyncMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the event arguments data.
        /// </summary>
        public byte[] Data { get; set; }
    }
}
