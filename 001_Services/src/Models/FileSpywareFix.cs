/*
 * Wraps a detected spyware file as a spyware-type fix and reads its size from disk at
 * construction, so the file must still exist then, or FileInfo.Length throws.
 */
using System.IO;
using Services.Definitions;
using Services.Interfaces;
using Services.Models.Antispyware;

namespace Services.Models
{
    public class FileSpywareFix : IFix
    {
        public FixTypes FixType => FixTypes.Spyware;
        public FileSpyware Spyware { get; }
        public ulong FileSize { get; }

        public FileSpywareFix(FileSpyware spyware)
        {
            Spyware = spyware;
            FileSize = (ulong) new FileInfo(spyware.Path).Length;
        }
    }
}
