/*
 * Exposes the Win32 WaitNamedPipe call, which waits until a named pipe instance can be connected
 * or the timeout runs out.
 */
namespace CyvaVio.EikonBus.Tools
{
    using System.Runtime.InteropServices;

    internal class WaitNamedPipeWrapper
    {
        public const uint NmpWaitUseDefaultWait = 0x00000000;
        public const uint NmpWaitWaitForever = 0xFFFFFFFF;

        [DllImport("kernel32.dll", EntryPoint = "WaitNamedPipe")]
        public static extern bool WaitNamedPipe(string namedPipeName, uint timeOut);
    }
}
