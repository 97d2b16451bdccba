/*
 * Stand-in, off Windows only, for System.Security.Principal.WindowsIdentity as Server.Run uses
 * it. There is no Windows security identifier here, so Owner is null.
 */
namespace System.Security.Principal
{
    internal sealed class WindowsIdentity
    {
        public SecurityIdentifier Owner
        {
            get { return null; }
        }

        public static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity();
        }
    }
}
