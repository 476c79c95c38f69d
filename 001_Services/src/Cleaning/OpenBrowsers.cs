/*
 * Which of the known browsers are running now. OpenBrowsers.Get turns a catalog entry into the
 * BrowserInfo that closing works with, and Running asks a process seam which of the given
 * browsers have processes (a process counts for a browser only when the catalog says it belongs
 * to it). WindowsBrowserProcesses is that seam over the machine's processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Services.Browsers;

namespace Services.Cleaning
{
    public static class OpenBrowsers
    {
        /// <summary>The browser with this catalog id; null when the catalog has none.</summary>
        public static BrowserInfo Get(string id)
        {
            var def = BrowserCatalog.Get(id);
            if (def == null) return null;
            return new BrowserInfo { Id = def.Id, DisplayName = def.Name, ProcessNames = def.Processes, ErrorTypePrefix = def.ErrorTypePrefix };
        }

        /// <summary>The given browsers that have at least one process, with their process ids.</summary>
        public static List<RunningBrowser> Running(IBrowserProcesses processes, IEnumerable<BrowserInfo> browsers)
        {
            var running = new List<RunningBrowser>();
            foreach (var browser in browsers.Where(b => b != null))
            {
                var own = processes.Find(browser.ProcessNames ?? new string[0])
                    .Where(p => BrowserCatalog.ProcessBelongsTo(browser.Id, p.Name, p.Path))
                    .ToList();
                if (own.Count == 0) continue;
                var item = new RunningBrowser { Browser = browser, HasWindow = own.Any(p => p.HasVisibleWindow) };
                item.Pids.AddRange(own.Select(p => p.Pid));
                running.Add(item);
            }
            return running;
        }
    }

    public sealed class WindowsBrowserProcesses : IBrowserProcesses
    {
        public List<BrowserProcess> Find(IEnumerable<string> names)
        {
            var found = new List<BrowserProcess>();
            foreach (var name in names)
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        string path = null;
                        bool window = false;
                        try { path = process.MainModule?.FileName; } catch (Exception) { }
                        try { window = process.MainWindowHandle != IntPtr.Zero; } catch (Exception) { }
                        found.Add(new BrowserProcess { Pid = process.Id, Name = name, Path = path, HasVisibleWindow = window });
                    }
                }
            }
            return found;
        }

        public void AskToClose(int pid)
        {
            try { using (var p = Process.GetProcessById(pid)) p.CloseMainWindow(); } catch (Exception) { }
        }

        public bool IsRunning(int pid)
        {
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; } catch (Exception) { return false; }
        }

        public void Kill(int pid)
        {
            try { using (var p = Process.GetProcessById(pid)) p.Kill(); } catch (Exception) { }
        }

        public void Sleep(TimeSpan t)
        {
            Thread.Sleep(t);
        }
    }
}
