/*
 * Describes a remote tool by name, executable names and uninstall name.
 */
using Services.Utils;

namespace Services.SecurityExtras
{
    public class RemoteTool
    {
        public string Name; public string[] Exes; public string UninstallName;
    }
}
