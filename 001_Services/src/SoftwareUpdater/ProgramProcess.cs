/*
 * Carries a process id, name and path as plain settable values without validation.
 */
namespace Services.SoftwareUpdater
{
    /// <summary>
    /// A running program process: its id, name and path.
    /// </summary>
    public sealed class ProgramProcess
    {
        public int Pid { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
    }
}
