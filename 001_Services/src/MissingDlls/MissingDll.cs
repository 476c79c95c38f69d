/*
 * One row of the missing-DLL scan: the program that imports a DLL which cannot be found, the DLL,
 * the program's bitness, where the finding came from and the suggested fix with its label.
 */
using System;

namespace Services.MissingDlls
{
    /// <summary>
    /// A program and one DLL it imports that is missing on this machine. Source is "logged" when
    /// an event-log entry matched, with Count and LastSeen taken from it, or "check" otherwise.
    /// </summary>
    public class MissingDll
    {
        /// <summary>Display name: the file description, or the file name without extension.</summary>
        public string Program { get; set; }
        public string ProgramPath { get; set; }
        public string Dll { get; set; }
        /// <summary>32 or 64; anything other than 32 is handled as 64-bit.</summary>
        public int Bitness { get; set; }
        public string Source { get; set; }
        public int Count { get; set; }
        public DateTime? LastSeen { get; set; }
        public DllFixKind Fix { get; set; }
        public string FixLabel { get; set; }

        /// <summary>
        /// True when the fix is a runtime install (Visual C++, DirectX, .NET) rather than a
        /// Windows or program repair. A fixable row may still have no official package.
        /// </summary>
        public bool Fixable
        {
            get { return Fix != DllFixKind.WindowsRepair && Fix != DllFixKind.ProgramRepair; }
        }
    }
}
