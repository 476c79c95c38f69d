/*
 * One way to start a self-updating program's own update: launch its executable with arguments,
 * run its scheduled task, or open a Settings/Store URI or an https page. SelfUpdatingList.Trigger
 * builds and validates these; SelfUpdateRunner checks and fires them.
 */
namespace Services.SoftwareUpdater
{
    /// <summary>
    /// A validated trigger. Exe and Args are used by Open, Task by Task, and Url by Uri and Page.
    /// </summary>
    public class SelfUpdateTriggerSpec
    {
        public SelfUpdateKind Kind { get; set; }
        /// <summary>An exe name, optionally below one relative folder.</summary>
        public string Exe { get; set; }
        public string Args { get; set; }
        /// <summary>Scheduled task name; may end in a '*' wildcard.</summary>
        public string Task { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// True when an Open trigger's arguments name a page for the program to show, such as
        /// "chrome://settings/help" or "about:preferences#general", rather than plain switches.
        /// </summary>
        public bool OpensUpdatePage
        {
            get
            {
                if (Kind != SelfUpdateKind.Open || string.IsNullOrEmpty(Args)) return false;
                return Args.Contains("://") || Args.StartsWith("about:", System.StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Short form for the log, e.g. "Open chrome.exe chrome://settings/help".</summary>
        public override string ToString()
        {
            switch (Kind)
            {
                case SelfUpdateKind.Open: return "Open " + Exe + (string.IsNullOrEmpty(Args) ? "" : " " + Args);
                case SelfUpdateKind.Task: return "Task " + Task;
                default: return Kind + " " + Url;
            }
        }
    }
}
