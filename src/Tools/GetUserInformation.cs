/*
 * Names the logon session of the current process. Every pipe name is scoped by it, so a server and
 * its clients meet only within one logon session.
 */
namespace CyvaVio.EikonBus.Tools
{
    using System.Diagnostics;

    internal static class GetUserInformation
    {
        /// <summary>
        /// The same value in every process of one logon session.
        /// </summary>
        public static int GetLogonId()
        {
            using (var process = Process.GetCurrentProcess())
            {
                return process.SessionId;
            }
        }
    }
}
