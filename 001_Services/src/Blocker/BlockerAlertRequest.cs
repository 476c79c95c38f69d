/*
 * Plain data passed between the service and the alert window as JSON files. The service writes a
 * request describing a suspended process, and the window writes back an answer carrying the
 * person's ticks. Settings hold the two switches the policy reads. The request also carries the
 * parent process and, for a suspicious new detection, the detection name and hashes. The answer's
 * admin flag is filled in by the reader after checking who owns the file.
 */
using System;
using System.Collections.Generic;

namespace Services.Blocker
{
    /// <summary>
    /// Built by Handle when a process is held. Id names the pending file, the answer file and the
    /// result file, so each side finds the others from the Id alone.
    /// </summary>
    public class BlockerAlertRequest
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public int Pid { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Starts as an empty list. Handle and NoAnswer overwrite it with the decision's own flags.
        /// </summary>
        public List<string> Flags { get; set; } = new List<string>();
        public DateTime CreatedUtc { get; set; }

        // The process that started this one, if it can still be shown honestly.
        // "<X> wants to start" only makes sense when the name is the live parent.
        // See ParentProcess.cs.
        public int ParentPid { get; set; }
        public string ParentName { get; set; }          // null if unknown
        public string ParentPath { get; set; }          // null if unknown
        public bool ParentExited { get; set; }          // resolved, but not shown as if it still ran

        // Forensics: what the file is known as, and its hashes.
        // Detection is null when the detection has no name.
        public string Detection { get; set; }
        public string Md5 { get; set; }
        public string Sha256 { get; set; }
        public string TrustReason { get; set; }
    }

    public class BlockerAlertAnswer
    {
        public string Id { get; set; }
        public bool Allow { get; set; }                 // true = let it run
        public bool Remember { get; set; }              // also apply to future encounters
        public bool TurnOffLockMode { get; set; }       // the extra tick on a Lock Mode alert
        public bool SendSample { get; set; }

        // On a remote access alert: remove the program instead of only blocking it.
        public bool RemoveProgram { get; set; }

        // Whether the answer arrived from an administrator's write. The answer
        // is a file any process can write, so the process that pops the alert
        // authorises it from here instead of trusting the file alone (see
        // ProtectionChanges.cs). Set by whoever reads the file, never by the
        // writer, and not part of what goes into it.
        [Newtonsoft.Json.JsonIgnore]
        public bool ByAdmin { get; set; }
    }

    public class BlockerSettings
    {
        public bool Enabled { get; set; } = true;
        public bool AskAboutUnsigned { get; set; } = true;
    }
}
