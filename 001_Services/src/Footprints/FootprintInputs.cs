/*
 * Defines the data a footprint scan works with: root-certificate, DNS and proxy entries, the hits
 * a match produces and the detection that groups them. FootprintInputs holds one source delegate
 * per kind of system data, Defaults wires those to the production scanners and readers, and the
 * internal Get methods call each source at most once per instance and cache the result. Sources
 * must be set before the first Get call, since later changes are not seen. A throwing or missing
 * source yields an empty list, or a null proxy, and that outcome is cached too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Services.Footprints
{
    /// <summary>Root-certificate entry used by the Root_Certificate footprint.</summary>
    public sealed class RootCertEntry
    {
        public string Subject { get; set; } = "";
        public string Thumbprint { get; set; } = "";
        /// <summary>"LocalMachine" or "CurrentUser".</summary>
        public string Store { get; set; } = "LocalMachine";
        public bool MicrosoftProgram { get; set; }
    }

    /// <summary>DNS servers configured on one network interface.</summary>
    public sealed class DnsEntry
    {
        public string Adapter { get; set; } = "";
        public List<string> Servers { get; set; } = new List<string>();
    }

    /// <summary>User proxy configuration (HKCU Internet Settings).</summary>
    public sealed class ProxyEntry
    {
        /// <summary>
        /// Server and AutoConfigUrl stay null when the value is absent or not a string.
        /// </summary>
        public string Server { get; set; }
        public bool Enabled { get; set; }
        public string AutoConfigUrl { get; set; }
    }

    public sealed class FootprintHit
    {
        public string Path { get; set; }          // absolute file path
        public string RegRoot { get; set; }
        public string RegKey { get; set; }
        public string RegValue { get; set; }
        /// <summary>The matched persistence autorun entry (when the hit is a persistence entry).</summary>
        public Services.Persistence.PersistenceItem Item { get; set; }
        /// <summary>The matched browser extension (when the hit is an installed extension).</summary>
        public Services.BrowserExtensions.BrowserExtension Extension { get; set; }
        /// <summary>Display name of the affected browser profile.</summary>
        public string Browser { get; set; }
        /// <summary>The hijacked setting the footprint targeted.</summary>
        public string Setting { get; set; }
        /// <summary>The offending URL behind a browser-hijack match.</summary>
        public string Url { get; set; }
        /// <summary>The network finding behind a network-related match.</summary>
        public Services.NetworkSettings.NetFinding Net { get; set; }

        public FootprintElement Element { get; set; } = new FootprintElement();
        /// <summary>
        /// What starts empty so Summary can join it without a null check.
        /// </summary>
        public string What { get; set; } = "";
    }

    public sealed class FootprintDetection
    {
        public Footprint Footprint { get; set; } = new Footprint();
        public List<FootprintHit> Hits { get; set; } = new List<FootprintHit>();

        public string ThreatName { get { return Footprint.Name; } }
        public string Category { get { return Footprint.Category; } }

        public string Summary
        {
            get
            {
                // Joins the What of the first three hits and adds "; ..." when there are more; for
                // five hits A to E the text passed with a count of 5 is "A; B; C; ...", and with
                // no hits it is empty with a count of 0.
                string what = string.Join("; ", Hits.Take(3).Select(h => h.What));
                return Services.Localization.Loc.P("Engine.Footprint.Summary", Hits.Count, what + (Hits.Count > 3 ? "; ..." : ""));
            }
        }

    }

    public sealed class FootprintInputs
    {
        public const string InternetSettingsKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";

        // Memoised per sweep: persistence scan / settings snapshot rebuilt once, not per footprint.
        private List<Services.Persistence.PersistenceItem> _persistence;
        private List<Services.BrowserExtensions.BrowserExtension> _extensions;
        private List<Services.Restore.BrowserSettings> _browsers;
        private List<RootCertEntry> _roots;
        private List<DnsEntry> _dns;
        private ProxyEntry _proxy;
        private bool _proxyRead;

        /// <summary>
        /// Any of these can be replaced before the first Get call to feed the scan other data.
        /// </summary>
        public Func<List<Services.Persistence.PersistenceItem>> Persistence { get; set; }
        public Func<List<Services.BrowserExtensions.BrowserExtension>> Extensions { get; set; }
        public Func<List<Services.Restore.BrowserSettings>> Browsers { get; set; }
        public Func<List<RootCertEntry>> RootCerts { get; set; }
        public Func<List<DnsEntry>> Dns { get; set; }
        public Func<ProxyEntry> Proxy { get; set; }

        /// <summary>
        /// Each delegate builds a new service only when invoked, so nothing is read here; null
        /// tuple fields become empty strings, a null store becomes "LocalMachine" and a null server
        /// array an empty list.
        /// </summary>
        public static FootprintInputs Defaults()
        {
            return new FootprintInputs
            {
                Persistence = () => new Services.Persistence.PersistenceScanner().Scan(),
                Extensions = () => Services.BrowserExtensions.BrowserExtensionsService.GetAll(),
                Browsers = () => new Services.Restore.SettingsSnapshotService().Capture("footprints", false).Browsers,
                RootCerts = () => new Services.NetworkSettings.NetworkSettingsCheck().RootReader()
                    .Select(t => new RootCertEntry { Subject = t.Item1 ?? "", Thumbprint = t.Item2 ?? "", Store = t.Item3 ?? "LocalMachine", MicrosoftProgram = t.Item4 }).ToList(),
                Dns = () => new Services.NetworkSettings.NetworkSettingsCheck().DnsReader()
                    .Select(t => new DnsEntry { Adapter = t.Item1 ?? "", Servers = (t.Item2 ?? new string[0]).ToList() }).ToList(),
                Proxy = ReadProxy
            };
        }

        private static ProxyEntry ReadProxy()
        {
            Services.Rescue.RealRegistry reg = new Services.Rescue.RealRegistry();
            object en, server, cfg;
            RegistryValueKind k;
            var p = new ProxyEntry();
            // ProxyEnable counts as on only when present and equal to 1; a value Convert.ToInt32
            // cannot handle throws out of here, and GetProxy then caches a null proxy.
            p.Enabled = reg.TryGet("HKCU", InternetSettingsKey, "ProxyEnable", out en, out k) && Convert.ToInt32(en) == 1;
            if (reg.TryGet("HKCU", InternetSettingsKey, "ProxyServer", out server, out k)) p.Server = server as string;
            if (reg.TryGet("HKCU", InternetSettingsKey, "AutoConfigURL", out cfg, out k)) p.AutoConfigUrl = cfg as string;
            return p;
        }

        internal List<Services.Persistence.PersistenceItem> GetPersistence()
        { return _persistence ?? (_persistence = Safe(Persistence)); }
        internal List<Services.BrowserExtensions.BrowserExtension> GetExtensions()
        { return _extensions ?? (_extensions = Safe(Extensions)); }
        internal List<Services.Restore.BrowserSettings> GetBrowsers()
        { return _browsers ?? (_browsers = Safe(Browsers)); }
        internal List<RootCertEntry> GetRootCerts()
        { return _roots ?? (_roots = Safe(RootCerts)); }
        internal List<DnsEntry> GetDns()
        { return _dns ?? (_dns = Safe(Dns)); }
        internal ProxyEntry GetProxy()
        {
            // A separate flag is needed because null is a valid cached answer; without it an
            // absent proxy would be read again on every call.
            if (!_proxyRead) { _proxyRead = true; try { _proxy = Proxy?.Invoke(); } catch (Exception) { _proxy = null; } }
            return _proxy;
        }
        private static List<T> Safe<T>(Func<List<T>> f)
        { try { return f?.Invoke() ?? new List<T>(); } catch (Exception) { return new List<T>(); } }
    }
}
