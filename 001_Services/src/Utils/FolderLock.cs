/*
 * Sets the access rules of DraleRel's folders under ProgramData. Lock makes a folder the
 * administrators': owned by Administrators, its rules no longer inherited, full control for SYSTEM
 * and Administrators and read access for everyone else, and with propagate it also hands every item
 * inside back to those rules. TakeOverRoot and ResetToInherited drop the rules someone added to a
 * folder and let it inherit from its parent again. Changing an owner needs the take-ownership and
 * restore privileges, which are switched on in this process's token first.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Services.Utils
{
    public static class FolderLock
    {
        private static readonly SecurityIdentifier Admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        private static readonly SecurityIdentifier SystemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        private static readonly SecurityIdentifier Users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        private const InheritanceFlags Inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;

        /// <summary>
        /// Locks the folder, creating it when missing. Without propagate only the folder's own
        /// rules change (items that inherit follow them, items with rules of their own keep
        /// them); with propagate every item inside is also given to Administrators and made to
        /// inherit only. Links inside are left alone and not followed. A folder that is itself a
        /// link is refused.
        /// </summary>
        public static void Lock(string folder, bool propagate)
        {
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            RefuseLink(folder);
            EnableOwnerPrivileges();

            var security = new DirectorySecurity();
            security.SetOwner(Admins);
            // Protected, and nothing kept from the parent: grants made on ProgramData don't
            // reach in.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(SystemSid, FileSystemRights.FullControl, Inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl, Inherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute, Inherit, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(folder, security);

            if (propagate) InheritBelow(folder);
        }

        /// <summary>
        /// Gives the data root to Administrators and drops the rules set on it directly, so it has
        /// only what it inherits from ProgramData (which lets users add files but not delete or
        /// change others'). Throws when the folder can't be taken over.
        /// </summary>
        public static void TakeOverRoot(string root)
        {
            RefuseLink(root);
            EnableOwnerPrivileges();
            var security = Directory.GetAccessControl(root, AccessControlSections.Access);
            RemoveExplicitRules(security);
            security.SetOwner(Admins);
            security.SetAccessRuleProtection(false, false);
            Directory.SetAccessControl(root, security);
        }

        /// <summary>
        /// Drops the rules set on the folder directly and lets it inherit from its parent again;
        /// the owner is left as it is.
        /// </summary>
        public static void ResetToInherited(string folder)
        {
            RefuseLink(folder);
            var security = Directory.GetAccessControl(folder, AccessControlSections.Access);
            RemoveExplicitRules(security);
            security.SetAccessRuleProtection(false, false);
            Directory.SetAccessControl(folder, security);
        }

        /// <summary>
        /// Every file and folder below, depth first: owner Administrators, own rules dropped,
        /// inheritance on. Links are skipped and not entered.
        /// </summary>
        private static void InheritBelow(string folder)
        {
            foreach (var entry in Directory.GetFileSystemEntries(folder))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    var security = Directory.GetAccessControl(entry, AccessControlSections.Access);
                    RemoveExplicitRules(security);
                    security.SetOwner(Admins);
                    security.SetAccessRuleProtection(false, false);
                    Directory.SetAccessControl(entry, security);
                    InheritBelow(entry);
                }
                else
                {
                    var security = File.GetAccessControl(entry, AccessControlSections.Access);
                    RemoveExplicitRules(security);
                    security.SetOwner(Admins);
                    security.SetAccessRuleProtection(false, false);
                    File.SetAccessControl(entry, security);
                }
            }
        }

        private static void RemoveExplicitRules(FileSystemSecurity security)
        {
            // Only the rules set on the item itself; inherited ones come from the parent.
            foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                security.RemoveAccessRuleSpecific(rule);
        }

        private static void RefuseLink(string folder)
        {
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException(folder + " is a link");
        }

        // ------------------------------------------------------------------ privileges

        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public LUID Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState,
            uint bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Switches on SeTakeOwnershipPrivilege and SeRestorePrivilege, which an administrator's
        /// or SYSTEM's token holds but has off; setting Administrators as owner of a folder someone
        /// else owns needs them. A token without them is left as it is, and the owner change that
        /// follows then fails with its own error.
        /// </summary>
        private static void EnableOwnerPrivileges()
        {
            IntPtr token;
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                foreach (var name in new[] { "SeTakeOwnershipPrivilege", "SeRestorePrivilege" })
                {
                    var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                    if (!LookupPrivilegeValue(null, name, out tp.Luid)) continue;
                    AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                }
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
