/*
 * Registry access extended with enumeration of subkey names under a root and key.
 */
using System.Collections.Generic;
using System.Security.Principal;
using Microsoft.Win32;
using Services.Rescue;

namespace Services.StartupManager
{
    public interface IRegistryTree : IRegistryAccess
    {
        System.Collections.Generic.IEnumerable<string> SubKeyNames(string root, string key);
    }
}
