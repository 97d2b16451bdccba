/*
 * Extension methods that write and read a call's message body for each Content kind.
 */
namespace CyvaVio.EikonBus.Tools
{
    using System.IO;
    using EikonBus.Messages;
    using EikonBus.Transport;

    internal static class BinaryExtension
    {
        public static void Write(this BinaryWriter bw, Message message)
        {
            // Only data and control content are written; any other Content value, or no message,
            // writes no body.
            switch (message?.Content)
            {
                case Content.CcData:
                    // An exact BackdoorMessage first gets its channel name written as a
                    // zero-terminated UTF-16 string, then its data bytes.
                    if (message.GetType() == typeof(BackdoorMessage))
                    {
                        WStringIo.WriteWString(bw.BaseStream, ((BackdoorMessage)message).ChannelName);
                    }
                    bw.Write(((DataMessage)message).Data);
                    break;
                case Content.CcControl:
                    ((ControlMessage)message).Serialize(bw.BaseStream);
                    break;
            }
        }

        public static Message ReadMessage(this BinaryReader br, Content content)
        {
            Message retVal = null;
            if (content == Content.CcData)
            {
                var strm = br.BaseStream;
                // A data body takes every byte from the current position to the end of the stream.
                // Other Content values return null.
                retVal = new DataMessage { Data = new byte[strm.Length - strm.Position] };
                strm.Read(((DataMessage)retVal).Data, 0, ((DataMessage)retVal).Data.Length);
            }
            else if (content == Content.CcControl)
            {
                retVal = ControlMessage.Factory(br.BaseStream);
            }
            return retVal;
        }
    }
}
