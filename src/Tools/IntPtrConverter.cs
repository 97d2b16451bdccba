/*
 * Writes and reads IntPtr values at the current process width. The writer and reader must
 * therefore run with the same pointer size.
 */
namespace CyvaVio.EikonBus.Tools
{
    using System;
    using System.IO;

    internal static class IntPtrConverter
    {
        public static byte[] GetBytes(IntPtr ptr)
        {
            // A 32-bit process gives 4 bytes and a 64-bit process gives 8, in the machine's byte
            // order.
            if (IntPtr.Size == 4)
            {
                return BitConverter.GetBytes(ptr.ToInt32());
            }
            else
            {
                return BitConverter.GetBytes(ptr.ToInt64());
            }
        }
        public static IntPtr ReadIntPtr(this BinaryReader br)
        {
            if (IntPtr.Size == 4)
            {
                // This must match the width used by GetBytes, or the following fields are read
                // misaligned.
                return new IntPtr(br.ReadInt32());
            }
            else
            {
                return new IntPtr(br.ReadInt64());
            }
        }

        public static void Write(this BinaryWriter bw, IntPtr ptr)
        {
            bw.Write(GetBytes(ptr));
        }
    }
}
