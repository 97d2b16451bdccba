/*
 * Reads and writes zero-terminated UTF-16 strings, the framing used for channel names on the wire.
 */
namespace CyvaVio.EikonBus.Tools
{
    using System.IO;
    using System.Text;

    internal static class WStringIo
    {
        public static string ReadWString(Stream inputStream)
        {
            var retVal = new StringBuilder();
            var strm = new BinaryReader(inputStream, Encoding.Unicode);

            // Reading stops at the first '\0' or at the end of the stream. A missing terminator
            // returns the characters read so far.
            while (inputStream.Position != inputStream.Length)
            {
                var ch = strm.ReadChar();

                if (ch == '\0')
                {
                    break;
                }

                retVal.Append(ch);
            }

            return retVal.ToString();
        }

        /// <summary>
        /// An empty string writes just the two-byte terminator; "ab" writes 6 bytes.
        /// </summary>
        public static void WriteWString(Stream outputStream, string inputString)
        {
            var strm = new BinaryWriter(outputStream);

            // Write the string
            strm.Write(Encoding.Unicode.GetBytes(inputString));

            // Write the string terminator '\0'
            strm.Write(Encoding.Unicode.GetBytes("\0"));
        }
    }
}
