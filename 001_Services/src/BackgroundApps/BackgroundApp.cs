/*
 * Plain data holders for the background-apps list: BackgroundApp describes one running program and
 * its copies, and SleptProcess keeps the details of a process the tool has put to sleep.
 */
using System;
using System.Collections.Generic;
using Services.Localization;

namespace Services.BackgroundApps
{
    /// <summary>
    /// A running program as the background-apps list shows it: its copies, resource use,
    /// publisher and state.
    /// </summary>
    public class BackgroundApp
    {
        public string Name { get; set; }
        public string ExePath { get; set; }
        /// <summary>
        /// Set separately rather than derived from Pids or LeftoverPids, so it can differ from
        /// their counts.
        /// </summary>
        public int Instances { get; set; }
        /// <summary>The number of leftover copies -- those left running after a program has
        /// closed, which is what the health check reports and closes.</summary>
        public int Leftovers { get { return LeftoverPids.Count; } }

        /// <summary>Process ids of the leftover copies -- empty when there are none.</summary>
        public List<int> LeftoverPids { get; set; } = new List<int>();
        /// <summary>
        /// Used as the tie-breaker after the leftover count when ExtraCopiesRules.Find orders its
        /// results.
        /// </summary>
        public long MemoryMB { get; set; }
        public float CpuPercent { get; set; }
        public DateTime? RunningSince { get; set; }
        /// <summary>True when at least one copy has a visible window.</summary>
        public bool HasWindow { get; set; }

        /// <summary>Process ids of the copies that have a visible window.</summary>
        public HashSet<int> WindowPids { get; set; } = new HashSet<int>();
        /// <summary>Status as the list shows it: Sleeping if the program was put to sleep,
        /// Open if a window is shown, Background otherwise.</summary>
        public string Status
        {
            // Sleeping wins over a visible window, so a sleeping program that shows a window still
            // reads as Sleeping.
            get
            {
                if (Sleeping) return Loc.T("Engine.BgApps.Sleeping");
                return HasWindow ? Loc.T("Engine.BgApps.Open") : Loc.T("Engine.BgApps.Background");
            }
        }

        public bool Sleeping { get; set; }
        /// <summary>The publisher has not been checked yet.</summary>
        public bool TrustPending { get; set; }
        public string Publisher { get; set; }
        /// <summary>The product description the executable gives.</summary>
        public string Description { get; set; }
        /// <summary>
        /// The rules shown don't read this flag; they ask BackgroundAppsService.IsBrowser about the
        /// file name instead.
        /// </summary>
        public bool IsBrowser { get; set; }

        public string NeverTouch { get; set; }
        /// <summary>Process ids of the running copies.</summary>
        public List<int> Pids { get; set; } = new List<int>();
    }

    /// <summary>A process the tool has put to sleep: enough state to put it back where it was.</summary>
    public class SleptProcess
    {
        public int Pid { get; set; }
        public string ExePath { get; set; }
        public DateTime? StartedUtc { get; set; }
        public uint Priority { get; set; }
    }
}
