/*
 * Plain data types for closing browsers. BrowserInfo names a browser and its process names, and
 * BrowserProcess and RunningBrowser describe what is running now. BrowserPlan splits running
 * browsers into those to ask about and those to close silently, and CloseOutcome sorts browsers by
 * how closing ended. These types hold no logic and only carry state between callers.
 */
using System.Collections.Generic;
using System.IO;
using System.Management;
using Serilog;

namespace Services.Cleaning
{
    /// <summary>Which browsers we know how to close, and which processes make them up.</summary>
    public sealed class BrowserInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string[] ProcessNames { get; set; }
        public string ErrorTypePrefix { get; set; }
    }

    /// <summary>One running process belonging to a browser.</summary>
    public sealed class BrowserProcess
    {
        public int Pid { get; set; }
        public string Name { get; set; }
        public bool HasVisibleWindow { get; set; }
        public string Path { get; set; }
    }

    /// <summary>One running browser and the processes that belong to it.</summary>
    public sealed class RunningBrowser
    {
        public BrowserInfo Browser { get; set; }
        public bool HasWindow { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add process IDs without a null check.
        /// </summary>
        public List< int > Pids { get; set; } = new List< int >();
    }

    public sealed class BrowserPlan
    {
        /// <summary>Browsers the user is asked about before closing.</summary>
        public List< RunningBrowser > Ask { get; } = new List< RunningBrowser >();
        /// <summary>Browsers closed without asking.</summary>
        public List< RunningBrowser > CloseSilently { get; } = new List< RunningBrowser >();
        public BrowserPlan() { }
    }

    public sealed class CloseOutcome
    {
        /// <summary>
        /// Callers decide which list each browser goes into, and nothing here stops one browser
        /// from appearing in several.
        /// </summary>
        public List< BrowserInfo > Closed { get; } = new List< BrowserInfo >();
        public List< BrowserInfo > Forced { get; } = new List< BrowserInfo >();
        public List< BrowserInfo > StillOpen { get; } = new List< BrowserInfo >();
        public List< BrowserInfo > RestartedInBackground { get; } = new List< BrowserInfo >();
    }
}
