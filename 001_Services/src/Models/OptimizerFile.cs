/*
 * Records a file by name and hash, together with an id and its StartupItemStatus.
 */
using Services.Definitions;

namespace Services.Models
{
    public class OptimizerFile
    {
        public int Id { get; set; }
        public string FileName { get; set; }
        public string FileHash { get; set; }
        public StartupItemStatus Status { get; set; }
    }
}
