/*
 * Describes a Windows startup item by status, program name, command line and type, all as get-only
 * strings.
 */
namespace Services.Models
{
    public class StartupWindowsItemDetails
    {
        public string Status { get; }
        public string ProgramName { get; }
        public string CommandLine { get; }
        public string Type { get; }
    }
}
