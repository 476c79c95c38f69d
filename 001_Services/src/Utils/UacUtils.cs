/*
 * Whether this process runs with an administrator's full token. Under UAC an administrator's
 * normal token has the Administrators group only for deny checks, so the group test below is true
 * only once the process was started elevated (or runs as SYSTEM or with UAC off).
 */
using System;
using System.Security.Principal;

namespace Services.Utils
{
    public static class UacUtils
    {
        /// <summary>
        /// Read afresh on every access; the token of a running process does not change, but the
        /// check is cheap.
        /// </summary>
        public static bool IsProcessElevated
        {
            get
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }
    }
}
