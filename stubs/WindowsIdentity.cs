/*
 * Stand-in, off Windows only, for System.Security.Principal.WindowsIdentity as Server.Run uses
 * it. There is no Windows security identifier here: User names the Unix user that runs the process
 * by the identifier S-1-22-1-<uid> that Unix users are given in Windows' terms, and Owner is null.
 */
namespace System.Security.Principal
{
    using System.Runtime.InteropServices;

    internal sealed class WindowsIdentity
    {
        public SecurityIdentifier User
        {
            get { return new SecurityIdentifier("S-1-22-1-" + getuid()); }
        }

        public SecurityIdentifier Owner
        {
            get { return null; }
        }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity();
        }

        [DllImport("libc")]
        private static extern uint getuid();
    }
}
