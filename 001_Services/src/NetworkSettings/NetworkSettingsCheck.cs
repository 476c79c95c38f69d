/*
 * Scans five places where a machine's traffic can be redirected: the root certificate stores, the
 * per-user proxy settings, each adapter's DNS servers, the hosts file, and browser policy keys and
 * files. Each suspect item becomes a NetFinding rated Suspicious, or mostly Unknown on a domain-
 * or MDM-joined machine. Scan fills each finding with exactly the fields Fix needs later: FixKind
 * plus Key, Root, Value, Thumbprint, StoreLocation, Adapter or HostsLine. FixChecked calls Fix,
 * which backs each value, file or certificate up in a rescue transaction before changing it, then
 * calls StillThere to confirm by re-reading the same place. The machine readers, the process
 * runner and the managed-machine test are settable delegates whose defaults touch the live system.
 * The DNS fix and its check share the _dnsExit field, so they must run in that order on one
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using Services.Utils;

namespace Services.NetworkSettings
{
    /// <summary>
    /// Looks for network settings that quietly redirect the user's traffic: trusted
    /// root certificates, the proxy and whether it points at this machine, the DNS
    /// resolvers and whether what answers is anywhere it should be, hosts file
    /// entries and browser policy keys.
    /// </summary>
    public class NetworkSettingsCheck
    {
        /// <summary>
        /// Lists holds the name, thumbprint, resolver and domain lists that RateRoot, DnsOk and
        /// HostsProblem match against.
        /// </summary>
        public NetLists Lists { get; set; } = new NetLists();
        /// <summary>
        /// Every registry read and write in Scan, StillThere and Fix goes through Registry;
        /// DefaultManaged is the exception and opens the real registry directly.
        /// </summary>
        public Rescue.IRegistryAccess Registry { get; set; } = new Rescue.RealRegistry();
        /// <summary>
        /// Scan, Fix and StillThere all use HostsPath, so changing it moves all three to the same
        /// file.
        /// </summary>
        public string HostsPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");
        /// <summary>
        /// This is called anew at each use: once per certificate, once per DNS finding and up to
        /// twice per PAC rating. Only the policy section of Scan reads it once into a local.
        /// </summary>
        public Func<bool> DomainOrMdmJoined { get; set; } = DefaultManaged;
        /// <summary>
        /// Maps a local proxy port to the path of the program listening there, or null; RateProxy
        /// only calls it for a port above zero.
        /// </summary>
        public Func<int, string> ProgramListeningOn { get; set; } = DefaultListener;
        /// <summary>
        /// Rates a program path; RateProxy accepts a local proxy only when this returns Safe or
        /// System.
        /// </summary>
        public Func<string, Services.TrustRating.TrustResult> Trust { get; set; } = Services.TrustRating.TrustRatingService.GetTrustRating;
        /// <summary>
        /// FirefoxPolicyKey is relative to either HKLM or HKCU, and FirefoxRegistryPolicies and
        /// IsFirefoxAddedEngine build on it as a prefix.
        /// </summary>
        public const string FirefoxPolicyKey = @"Software\Policies\Mozilla\Firefox";

        /// <summary>
        /// Checks run in a fixed order and the first hit wins. A match in the adware thumbprint or
        /// name lists makes a root Suspicious even when it is flagged as a Windows root. Otherwise
        /// a Windows root is Safe. An antivirus name, or a subject whose O= field matches the
        /// regex, is only Unknown. Anything else is Unknown on a managed machine and Suspicious on
        /// an unmanaged one. Name matches are case-insensitive substring tests, and a null subject
        /// or thumbprint is treated as empty.
        /// </summary>
        public TrustRating.TrustLevel RateRoot(string subject, string thumbprint, bool microsoftProgram)
        {
            if (Lists.AdwareRootThumbprints.Contains(thumbprint ?? "") ||
                Lists.AdwareRootNames.Any(n => (subject ?? "").IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                return TrustRating.TrustLevel.Suspicious;
            if (microsoftProgram) return TrustRating.TrustLevel.Safe;
            if (Lists.AntivirusRootNames.Any(n => (subject ?? "").IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                return TrustRating.TrustLevel.Unknown;
            if (System.Text.RegularExpressions.Regex.IsMatch(subject ?? "", @"O=(Microsoft Corporation|MSFT|Microsoft Trust Network)\b"))
                return TrustRating.TrustLevel.Unknown;
            return DomainOrMdmJoined() ? TrustRating.TrustLevel.Unknown : TrustRating.TrustLevel.Suspicious;
        }

        /// <summary>True for 127/8, ::1 and rfc1918/link-local - i.e. this machine or its LAN.</summary>
        public static bool IsLocal(string host)
        {
            host = (host ?? "").Trim().ToLowerInvariant();
            if (host == "localhost" || host == "::1" || host.StartsWith("127.") || host == "0.0.0.0") return true;
            if (!System.Net.IPAddress.TryParse(host, out var ip)) return false;
            var b = ip.GetAddressBytes();
            if (b.Length == 4)
                return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
            // For IPv6, link-local, site-local and unique-local addresses count; the mask keeps
            // the top seven bits, so fd12::1 gives 0xfd & 0xfe = 0xfc and passes.
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (b.Length == 16 && (b[0] & 0xfe) == 0xfc);
        }

        /// <summary>
        /// A server is acceptable when any one test holds, tried in order: the adapter looks like a
        /// VPN (then every server passes), the address is local, it is on the public resolver list,
        /// it is one of the adapter's gateways, or it equals the DHCP server. A null gateway list
        /// is treated as empty, and a null DHCP server matches only a null server.
        /// </summary>
        public bool DnsOk(string server, IEnumerable<string> gateways, string dhcpServer, bool vpnAdapter)
        {
            // A default gateway counts, not only what DHCP handed out.
            return vpnAdapter || IsLocal(server) || Lists.PublicResolvers.Contains(server) ||
                   (gateways ?? Array.Empty<string>()).Contains(server) || server == dhcpServer;
        }

        // The domain itself or any subdomain of it.
        private static bool Matches(string host, string domain)
        {
            // Suffix matching needs the dot: with domain "example.com", "mail.example.com" matches
            // but "badexample.com" does not. The comparison is case-sensitive, so the caller
            // lower-cases the host first.
            return host == domain || host.EndsWith("." + domain);
        }

        public string HostsProblem(string line)
        {
            var t = System.Text.RegularExpressions.Regex.Replace(line ?? "", "#.*$", "").Trim();
            var f = System.Text.RegularExpressions.Regex.Split(t, @"\s+");
            if (f.Length < 2) return null;
            var ip = f[0];
            foreach (var h in f.Skip(1).Select(h => h.ToLowerInvariant()))
            {
                if (Lists.ProtectedHosts.Any(d => Matches(h, d))) return Localization.Loc.F("Engine.Net.HostsProtected", h, ip);
                if (!IsLocal(ip) && Lists.PopularHosts.Any(d => Matches(h, d))) return Localization.Loc.F("Engine.Net.HostsRedirected", h, ip);
            }
            return null;
        }

        /// <summary>
        /// A PAC URL takes precedence: when one is set the manual proxy is not looked at, so at
        /// most one proxy finding comes back. The PAC finding is Unknown on a managed machine and
        /// Suspicious otherwise; whether the script is local or a file does not change that
        /// outcome.
        /// </summary>
        public NetFinding RateProxy(string server, bool enabled, string pacUrl)
        {
            if (!string.IsNullOrWhiteSpace(pacUrl))
            {
                Uri.TryCreate(pacUrl, UriKind.Absolute, out var u);
                bool local = u != null && (u.IsFile || IsLocal(u.Host));
                return new NetFinding { Area = "Proxy", Name = Localization.Loc.T("Engine.Net.ProxyScript"), Detail = pacUrl, FixKind = "pac",
                    Trust = local && !DomainOrMdmJoined() ? TrustRating.TrustLevel.Suspicious
                          : DomainOrMdmJoined()           ? TrustRating.TrustLevel.Unknown
                          :                                  TrustRating.TrustLevel.Suspicious };
            }
            if (!enabled || string.IsNullOrWhiteSpace(server)) return null;
            var first = server.Split(';')[0];
            var hp = first.Contains("=") ? first.Substring(first.IndexOf('=') + 1) : first;
            var host = hp.Split(':')[0];
            int.TryParse(hp.Contains(":") ? hp.Split(':').Last() : "0", out var port);
            // A local proxy is reported unless the program listening on its port rates Safe or
            // System. With port 0, no listener or no rating it is Suspicious, and the detail names
            // the program when one was found.
            if (IsLocal(host))
            {
                var prog = port > 0 ? ProgramListeningOn(port) : null;
                var tr = prog == null ? null : Trust(prog);
                if (tr != null && (tr.Level == TrustRating.TrustLevel.Safe || tr.Level == TrustRating.TrustLevel.System)) return null;
                return new NetFinding { Area = "Proxy", Name = Localization.Loc.T("Engine.Net.ProxyLocal"),
                    Detail = prog == null ? server : Localization.Loc.F("Engine.Net.ProxyLocalDetail", server, Path.GetFileName(prog)),
                    Trust = TrustRating.TrustLevel.Suspicious, FixKind = "proxy" };
            }
            // A proxy on another machine is always reported, Unknown when managed and Suspicious
            // otherwise.
            return new NetFinding { Area = "Proxy", Name = Localization.Loc.T("Engine.Net.ProxyRemote"), Detail = server, FixKind = "proxy",
                Trust = DomainOrMdmJoined() ? TrustRating.TrustLevel.Unknown : TrustRating.TrustLevel.Suspicious };
        }

        /// <summary>
        /// Each of the five sections has its own catch, so a failure drops only the rest of that
        /// section; findings already added from it stay. An off feature flag returns an empty list
        /// without reading anything.
        /// </summary>
        public List<NetFinding> Scan()
        {
            var findings = new List<NetFinding>();
            if (!FeatureFlags.IsOn("netsettings")) return findings;

            try
            {
                foreach (var c in RootReader())
                {
                    var r = RateRoot(c.Item1, c.Item2, c.Item4);
                    // Safe roots are dropped. Thumbprint and StoreLocation tell Fix and StillThere
                    // which store entry to act on.
                    if (r != TrustRating.TrustLevel.Safe)
                        findings.Add(new NetFinding { Area = "Root certificates", Name = SimpleName(c.Item1), Detail = c.Item1,
                            Trust = r, FixKind = "cert", Thumbprint = c.Item2, StoreLocation = c.Item3 });
                }
            }
            catch (Exception) { }

            try
            {
                // The proxy counts as enabled only when ProxyEnable exists and equals 1; a missing
                // value or any other number means disabled. A PAC URL is rated either way.
                var enabled = Registry.TryGet("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyEnable", out var en, out _) && Convert.ToInt32(en) == 1;
                Registry.TryGet("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "ProxyServer", out var sv, out _);
                Registry.TryGet("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Internet Settings", "AutoConfigURL", out var pac, out _);
                var pf = RateProxy(sv as string, enabled, pac as string);
                // Root and Key are recorded on the finding, but Fix and StillThere use the hive
                // literal "HKCU" and only read Key.
                if (pf != null) { pf.Root = "HKCU"; pf.Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"; findings.Add(pf); }
            }
            catch (Exception) { }

            try
            {
                // One finding is made per rejected server per adapter; Adapter carries the
                // interface name that Fix passes to netsh.
                foreach (var d in DnsReader())
                foreach (var server in d.Item2.Where(s => !DnsOk(s, d.Item3, d.Item4, d.Item5)))
                    findings.Add(new NetFinding { Area = "DNS", Name = Localization.Loc.F("Engine.Net.DnsName", d.Item1), Detail = Localization.Loc.F("Engine.Net.DnsDetail", server),
                        Trust = DomainOrMdmJoined() ? TrustRating.TrustLevel.Unknown : TrustRating.TrustLevel.Suspicious,
                        FixKind = "dns", Adapter = d.Item1 });
            }
            catch (Exception) { }

            try
            {
                if (File.Exists(HostsPath))
                    foreach (var line in File.ReadAllLines(HostsPath))
                    {
                        // HostsLine keeps the line untrimmed because Fix and StillThere compare
                        // whole lines for exact equality. Two identical lines give two findings,
                        // and fixing either removes both.
                        var why = HostsProblem(line);
                        if (why != null)
                            findings.Add(new NetFinding { Area = "Hosts file", Name = why, Detail = line.Trim(),
                                Trust = TrustRating.TrustLevel.Suspicious, FixKind = "hosts", HostsLine = line });
                    }
            }
            catch (Exception) { }

            try
            {
                // Read once here so every policy finding in this section shares one managed
                // answer.
                bool managed = DomainOrMdmJoined();
                foreach (var root in new[] { "HKLM", "HKCU" })
                    foreach (var browser in new[] { @"Google\Chrome", @"Microsoft\Edge", @"BraveSoftware\Brave" })
                    {
                        // Each hive/browser pair gives a key under the hive's Policies path plus
                        // the vendor\browser path; Name shows only the part after the backslash.
                        var key = (root == "HKLM" ? @"SOFTWARE\Policies\" : @"Software\Policies\") + browser;
                        // Plain values are matched against FlaggedPolicies case-insensitively;
                        // ToList reads the names before the per-value TryGet calls.
                        foreach (var v in Registry.ValueNames(root, key).Where(n => FlaggedPolicies.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList())
                        {
                            Registry.TryGet(root, key, v, out var data, out _);
                            findings.Add(new NetFinding { Area = "Browser policies", Name = browser.Split('\\')[1] + ": " + v,
                                Detail = Convert.ToString(data), Trust = managed ? TrustRating.TrustLevel.Unknown : TrustRating.TrustLevel.Suspicious,
                                FixKind = "policy", Root = root, Key = key, Value = v });
                        }

                        // These two list policies can also be subkeys in which every value is one
                        // list entry. Each entry becomes its own finding with the subkey as Key,
                        // and Fix deletes only that entry.
                        foreach (var sub in new[] { "ExtensionInstallForcelist", "RestoreOnStartupURLs" })
                            foreach (var v in Registry.ValueNames(root, key + "\\" + sub))
                            {
                                Registry.TryGet(root, key + "\\" + sub, v, out var data, out _);
                                findings.Add(new NetFinding { Area = "Browser policies", Name = browser.Split('\\')[1] + ": " + sub,
                                    Detail = Convert.ToString(data), Trust = managed ? TrustRating.TrustLevel.Unknown : TrustRating.TrustLevel.Suspicious,
                                    FixKind = "policy", Root = root, Key = key + "\\" + sub, Value = v });
                            }
                    }

                // FirefoxRegistryPolicies yields key, value name and label; ToList finishes its
                // registry walk before the values are read.
                foreach (var root in new[] { "HKLM", "HKCU" })
                    foreach (var policy in FirefoxRegistryPolicies(root).ToList())
                    {
                        Registry.TryGet(root, policy.Item1, policy.Item2, out var data, out _);
                        findings.Add(new NetFinding { Area = "Browser policies", Name = "Firefox: " + policy.Item3,
                            Detail = Convert.ToString(data), Trust = managed ? TrustRating.TrustLevel.Unknown : TrustRating.TrustLevel.Suspicious,
                            FixKind = "policy", Root = root, Key = policy.Item1, Value = policy.Item2 });
                    }

                // Both program folders are checked for a policies.json; a file that fails to parse
                // throws and ends this section.
                foreach (var dir in new[] {
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                    .Select(p => Path.Combine(p, @"Mozilla Firefox\distribution\policies.json"))
                    .Where(File.Exists))
                {
                    // Root stays null on these findings, which is how Fix and StillThere tell a
                    // JSON file policy from a registry one. Key is the file path and Value the
                    // top-level name under "policies", and Detail is the policy as compact JSON.
                    var policies = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(dir))["policies"] as Newtonsoft.Json.Linq.JObject;
                    foreach (var k in new[] { "Homepage", "SearchEngines", "ExtensionSettings", "Extensions" })
                        if (policies?[k] != null)
                            findings.Add(new NetFinding { Area = "Browser policies", Name = "Firefox: " + k,
                                Detail = policies[k].ToString(Newtonsoft.Json.Formatting.None),
                                Trust = managed ? TrustRating.TrustLevel.Unknown : TrustRating.TrustLevel.Suspicious,
                                FixKind = "policy", Key = dir, Value = k });
                }
            }
            catch (Exception) { }

            return findings;
        }

        static string SimpleName(string subject)
        {
            // Takes the first CN= value up to a comma: "CN=Example Root, O=Example" gives "Example
            // Root". Without a CN the whole subject, possibly null, is returned.
            var m = System.Text.RegularExpressions.Regex.Match(subject ?? "", @"CN=([^,]+)");
            return m.Success ? m.Groups[1].Value : subject;
        }

        // Roots counted as Windows' own even when they are missing from the AuthRoot store.
        public static readonly HashSet<string> WindowsRequiredRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CDD4EEAE6000AC7F40C3802C171E30148030C072", "A43489159A520F0D93D032CCAF37E7FE20A8B419",
            "3B1EFD3A66EA28B16697394703A72CA340A05BD5", "8F43288AD272F3103B6FB1428485EA3014C0BCFE",
            "7F88CD7223F3C813818C994614A89C99FA3B5247", "245C97DF7514E7CF2DF8BE72AE957B9E04741E85",
            "18F7C1FCC3090203FD5BAA2F861A754976C8DD25", "BE36A4562FB2EE05DBB3D32323ADF445084ED656",
            "92B46C76E13054E104F230517E6E504D43AB10B5" };

        /// <summary>
        /// RootReader yields (subject, thumbprint, store location name, counts-as-Windows-root).
        /// DnsReader yields (adapter name, DNS servers, gateways, DHCP server or null,
        /// looks-like-VPN). Scan reads the tuple items by position, so their order matters.
        /// </summary>
        public Func<List<Tuple<string, string, string, bool>>> RootReader { get; set; } = ReadRoots;
        public Func<List<Tuple<string, string[], string[], string, bool>>> DnsReader { get; set; } = ReadDns;

        /// <summary>
        /// Starts the program hidden with no shell and returns its exit code after waiting up to 30
        /// seconds. If it has not exited by then, reading ExitCode throws, which reaches FixChecked
        /// as a Failed result.
        /// </summary>
        public Func<string, string, int> Run { get; set; } = (exe, args) =>
        {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false }))
            {
                p.WaitForExit(30000);
                return p.ExitCode;
            }
        };

        /// <summary>
        /// Works in two passes. First it collects every thumbprint in both AuthRoot stores. Then it
        /// lists both Root stores, marking a certificate as Windows' own when its thumbprint is in
        /// that set or in WindowsRequiredRoots. A store that fails to open is skipped.
        /// </summary>
        private static List<Tuple<string, string, string, bool>> ReadRoots()
        {
            var all = new List<Tuple<string, string, string, bool>>();
            var system = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A root whose thumbprint is in the AuthRoot store of either location counts
            // as Microsoft's own.
            foreach (var loc in new[] { System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
                                        System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser })
            {
                try
                {
                    using (var os = new System.Security.Cryptography.X509Certificates.X509Store(
                        System.Security.Cryptography.X509Certificates.StoreName.AuthRoot, loc))
                    {
                        os.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                        foreach (var c in os.Certificates) system.Add(c.Thumbprint);
                    }
                }
                catch (Exception) { }
            }
            foreach (var loc in new[] { System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
                                        System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser })
            {
                try
                {
                    using (var store = new System.Security.Cryptography.X509Certificates.X509Store(
                        System.Security.Cryptography.X509Certificates.StoreName.Root, loc))
                    {
                        store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                        foreach (var c in store.Certificates)
                        {
                            bool microsoft = system.Contains(c.Thumbprint) || WindowsRequiredRoots.Contains(c.Thumbprint);
                            all.Add(Tuple.Create(c.Subject, c.Thumbprint, loc.ToString(), microsoft));
                        }
                    }
                }
                catch (Exception) { }
            }
            // Duplicates by thumbprint keep the first, and LocalMachine is read first. So a root
            // present in both stores is reported with LocalMachine, and Fix removes it from there.
            return all.GroupBy(t => t.Item2).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Only interfaces that are up and not loopback are read, and those with no DNS servers are
        /// skipped.
        /// </summary>
        private static List<Tuple<string, string[], string[], string, bool>> ReadDns()
        {
            var all = new List<Tuple<string, string[], string[], string, bool>>();
            foreach (var n in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                            n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback))
            {
                var ip = n.GetIPProperties();
                // The zone suffix is cut from IPv6 addresses, so "fe80::1%12" becomes "fe80::1"
                // before IsLocal and the list lookups.
                var dns = ip.DnsAddresses.Select(a => a.ToString().Split('%')[0]).ToArray();
                if (dns.Length == 0) continue;
                var gateways = ip.GatewayAddresses.Select(a => a.Address.ToString()).ToArray();
                // The DHCP lookup has its own catch, so an adapter that cannot report a DHCP
                // server still yields a row with a null in that slot.
                string dhcp = null; try { dhcp = ip.DhcpServerAddresses.FirstOrDefault()?.ToString(); } catch (Exception) { }
                // An adapter counts as VPN when it is PPP or when its description or name matches
                // the pattern case-insensitively; DnsOk then accepts all its servers.
                bool vpn = n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ppp ||
                           System.Text.RegularExpressions.Regex.IsMatch(n.Description + " " + n.Name,
                               @"vpn|tap-|tun|wireguard|wintun|openvpn|nordlynx|proton|mullvad|tailscale|zerotier|fortinet|anyconnect|globalprotect",
                               System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                all.Add(Tuple.Create(n.Name, dns, gateways, dhcp, vpn));
            }
            return all;
        }

        /// <summary>
        /// Names of single-value policies under each browser key, compared case-insensitively; two
        /// of them also appear as subkeys, which Scan handles separately.
        /// </summary>
        private static readonly string[] FlaggedPolicies =
            "ExtensionInstallForcelist,HomepageLocation,HomepageIsNewTabPage,RestoreOnStartupURLs,RestoreOnStartup,NewTabPageLocation,DefaultSearchProviderEnabled,DefaultSearchProviderName,DefaultSearchProviderSearchURL,DefaultSearchProviderKeyword"
                .Split(',');

        // Firefox keeps these policies in sub-keys of its own policy key and in two
        // nested lists.
        internal IEnumerable<Tuple<string, string, string>> FirefoxRegistryPolicies(string root)
        {
            // The sequence is lazy, so each registry read happens as Scan enumerates it. Each
            // tuple is (key, value name, label), covering Homepage\URL, every value under
            // Homepage\Additional, SearchEngines\Default, and URLTemplate in numbered subkeys
            // Add\1 to Add\20.
            var hp = FirefoxPolicyKey + @"\Homepage";
            // Only a subkey that actually holds the value counts; an empty one is no policy.
            if (Registry.ValueNames(root, hp).Contains("URL", StringComparer.OrdinalIgnoreCase)) yield return Tuple.Create(hp, "URL", "Homepage");
            // Every value under Additional is its own finding, with no name filter.
            foreach (var v in Registry.ValueNames(root, hp + @"\Additional").ToList()) yield return Tuple.Create(hp + @"\Additional", v, "Homepage");
            var se = FirefoxPolicyKey + @"\SearchEngines";
            if (Registry.ValueNames(root, se).Contains("Default", StringComparer.OrdinalIgnoreCase)) yield return Tuple.Create(se, "Default", "SearchEngines");
            // Numbered engine subkeys are probed 1 through 20; one without URLTemplate is skipped
            // and the loop carries on to the next number.
            for (int i = 1; i <= 20; i++)
            {
                var k = se + @"\Add\" + i;
                if (Registry.ValueNames(root, k).Contains("URLTemplate", StringComparer.OrdinalIgnoreCase)) yield return Tuple.Create(k, "URLTemplate", "SearchEngines");
            }
        }

        // Engines the policy injects rather than setting to a preset.
        private static bool IsFirefoxAddedEngine(string key) =>
            key != null && key.StartsWith(FirefoxPolicyKey + @"\SearchEngines\Add\", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Re-reads the place the finding came from: true means still present, false means gone,
        /// and null means it could not tell (an unknown FixKind or any exception). For "proxy" only
        /// ProxyEnable is read, so a zero or missing value counts as gone. For "pac" any
        /// AutoConfigURL value counts as present.
        /// </summary>
        internal bool? StillThere(NetFinding f)
        {
            try
            {
                switch (f.FixKind)
                {
                    case "proxy": return Registry.TryGet("HKCU", f.Key, "ProxyEnable", out var p, out _) && Convert.ToInt32(p) != 0;
                    case "pac": return Registry.TryGet("HKCU", f.Key, "AutoConfigURL", out _, out _);
                    case "policy":
                        // A null Root marks a policies.json finding, which counts as present while
                        // its top-level name is still under "policies".
                        if (f.Root == null) return ((Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(f.Key))["policies"] as Newtonsoft.Json.Linq.JObject)?[f.Value]) != null;
                        return Registry.TryGet(f.Root, f.Key, f.Value, out _, out _);
                    // Uses exact whole-line comparison, matching how Fix removes the line.
                    case "hosts": return File.ReadAllLines(HostsPath).Contains(f.HostsLine);
                    // DNS is not re-read: this reports the exit code of the last netsh run by Fix
                    // on this instance, so it only means something right after that Fix.
                    case "dns": return _dnsExit != 0;
                    case "cert":
                        // Any StoreLocation other than "CurrentUser" means LocalMachine, the same
                        // mapping Fix uses.
                        var loc = f.StoreLocation == "CurrentUser" ? System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser
                                                                   : System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;
                        using (var s = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root, loc))
                        {
                            s.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                            return s.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, f.Thumbprint, false).Count > 0;
                        }
                    default: return null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Turns a fix attempt into a FixResult. A null finding or Fix returning false gives
        /// Failed, and access and security exceptions give NeedsAdmin. After a clean run StillThere
        /// decides: false gives Ok, true gives StillInProgress with the still-there text, and null
        /// gives NotVerified.
        /// </summary>
        public FixResult FixChecked(NetFinding f, Rescue.RescueCenter rescue)
        {
            if (f == null) return FixResult.Not(CleanSkipReason.Failed, null);
            try { if (!Fix(f, rescue)) return FixResult.Not(CleanSkipReason.Failed, null); }
            catch (UnauthorizedAccessException) { return FixResult.Not(CleanSkipReason.NeedsAdmin, null); }
            catch (System.Security.SecurityException) { return FixResult.Not(CleanSkipReason.NeedsAdmin, null); }
            // The exception's text is passed on so the UI can say where it stopped.
            catch (Exception ex) { return FixResult.Not(CleanSkipReason.Failed, ex.Message); }
            var still = StillThere(f);
            return still == false ? FixResult.Ok() : FixResult.Not(still == true ? CleanSkipReason.StillInProgress : CleanSkipReason.NotVerified,
                still == true ? Localization.Loc.T("Engine.Clean.StillThere") : null);
        }

        /// <summary>
        /// Returns true when the change was made and false when it was refused or found nothing;
        /// exceptions pass to the caller. With no RescueCenter there is no transaction and nothing
        /// is backed up. Every branch backs up before it writes, and the finally commits whatever
        /// happens, so backups and undo steps taken before a throw or a false return are kept.
        /// </summary>
        public bool Fix(NetFinding f, Rescue.RescueCenter rescue)
        {
            var tx = rescue?.Begin("Network settings",
                Rescue.RescueTitle.Of("Engine.Rescue.NetFixed", Rescue.RescueTitle.Token(f.Area), f.Name));
            try
            {
                switch (f.FixKind)
                {
                    case "proxy":
                        tx?.BackupRegistryValue("HKCU", f.Key, "ProxyEnable");
                        tx?.BackupRegistryValue("HKCU", f.Key, "ProxyServer");
                        // ProxyEnable is set to 0 rather than deleted, which StillThere reads as
                        // gone; AutoConfigURL is not touched by this case.
                        Registry.Set("HKCU", f.Key, "ProxyEnable", 0, Microsoft.Win32.RegistryValueKind.DWord);
                        Registry.Delete("HKCU", f.Key, "ProxyServer");
                        return true;
                    case "pac":
                        tx?.BackupRegistryValue("HKCU", f.Key, "AutoConfigURL");
                        Registry.Delete("HKCU", f.Key, "AutoConfigURL");
                        return true;
                    case "policy":
                        // For a policies.json finding, the whole file is backed up, the top-level
                        // name is removed from "policies", and the file is written back indented,
                        // so its earlier layout is not kept.
                        if (f.Root == null)
                        {
                            tx?.BackupFile(f.Key);
                            var p = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(f.Key));
                            (p["policies"] as Newtonsoft.Json.Linq.JObject)?.Remove(f.Value);
                            File.WriteAllText(f.Key, p.ToString());
                            return true;
                        }
                        else if (IsFirefoxAddedEngine(f.Key))
                        {
                            // For an engine added under SearchEngines\Add\N, every value in that
                            // numbered subkey is backed up and deleted, not just URLTemplate.
                            // ToList fixes the names before any deletion.
                            foreach (var v in Registry.ValueNames(f.Root, f.Key).ToList())
                            {
                                tx?.BackupRegistryValue(f.Root, f.Key, v);
                                Registry.Delete(f.Root, f.Key, v);
                            }
                            return true;
                        }
                        // Any other registry policy loses just its one value; for the list subkeys
                        // that is one list entry.
                        tx?.BackupRegistryValue(f.Root, f.Key, f.Value);
                        Registry.Delete(f.Root, f.Key, f.Value);
                        return true;

                    case "hosts":
                        // Every line equal to HostsLine is removed, and the file is rewritten only
                        // after it has been backed up.
                        tx?.BackupFile(HostsPath);
                        var lines = File.ReadAllLines(HostsPath).Where(l => l != f.HostsLine).ToArray();
                        File.WriteAllLines(HostsPath, lines);
                        return true;

                    case "dns":
                        // The adapter name goes inside double quotes in the netsh arguments, so a
                        // name containing a quote is refused.
                        if ((f.Adapter ?? "").Contains("\"")) return false;
                        // The addresses are read before the switch so the undo can restore them.
                        var previous = CurrentDns(f.Adapter);
                        // The exit code is kept in _dnsExit for StillThere; a non-zero code
                        // returns false without recording an undo.
                        _dnsExit = Run("netsh.exe", $"interface ip set dns name=\"{f.Adapter}\" source=dhcp");
                        if (_dnsExit != 0) return false;
                        if (previous.Length > 0)
                            tx?.UndoCommand("cmd.exe",
                                "/s /c \"" + string.Join(" && ", previous.Select((a, i) => i == 0
                                    ? $"netsh interface ip set dns name=\"{f.Adapter}\" source=static addr={a} register=primary"
                                    : $"netsh interface ip add dns name=\"{f.Adapter}\" addr={a} index={i + 1}")) + "\"",
                                "DNS on " + f.Adapter + " back to " + string.Join(", ", previous));
                        return true;

                    case "cert":
                        var loc = f.StoreLocation == "CurrentUser" ? System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser
                                                                   : System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;
                        using (var store = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.Root, loc))
                        {
                            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                            var c = store.Certificates.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, f.Thumbprint, false).Cast<System.Security.Cryptography.X509Certificates.X509Certificate2>().FirstOrDefault();
                            // A thumbprint no longer in the store returns false with nothing
                            // changed.
                            if (c == null) return false;
                            // The certificate file and its undo step are written before Remove, so
                            // the backup exists even if removing throws; the -user switch targets
                            // the current user's store.
                            if (tx != null)
                            {
                                // Saved as DER so certutil can add it back on undo.
                                var path = Path.Combine(tx.Folder, f.Thumbprint + ".cer");
                                File.WriteAllBytes(path, c.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));
                                tx.UndoCommand("certutil.exe", (loc == System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser ? "-user " : "") +
                                    $"-addstore Root \"{path}\"", "Root certificate " + f.Name);
                            }
                            store.Remove(c);
                        }
                        return true;
                }
                // An unknown FixKind changes nothing and returns false; the transaction is still
                // committed.
                return false;
            }
            finally { tx?.Commit(); }
        }

        /// <summary>
        /// Shared by Fix and StillThere. It starts at 0, so a "dns" check before any fix reports
        /// the setting gone.
        /// </summary>
        private int _dnsExit;

        /// <summary>
        /// The adapter's DNS addresses as read before the change, from the same reader
        /// the scan uses. Empty means "no answer" and the undo records nothing rather
        /// than a guess.
        /// </summary>
        public Func<string, string[]> CurrentDns { get; set; } = adapter =>
            ReadDns().Where(a => a.Item1 == adapter).Select(a => a.Item2).FirstOrDefault() ?? new string[0];

        /// <summary>
        /// Runs two independent checks, each with its own catch, so a WMI failure still lets the
        /// enrollment check run; an error in either counts as not managed. Both run on every call.
        /// </summary>
        private static bool DefaultManaged()
        {
            // The machine counts as managed when it is joined to a domain, or when an
            // MDM enrollment carries a ProviderID other than "MS DM Server" or a UPN.
            try
            {
                // A null query result is treated as no rows, and a PartOfDomain that is not a
                // boolean true is ignored.
                foreach (var os in Services.Utils.Wmi.Query("root\\cimv2", "SELECT PartOfDomain FROM Win32_ComputerSystem", default, default) ?? new List<Dictionary<string, object>>())
                    if (Services.Utils.Wmi.Val(os, "PartOfDomain") is bool partOfDomain && partOfDomain) return true;
            }
            catch (Exception) { }
            try
            {
                // A missing Enrollments key yields no subkeys and falls through to false.
                using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments"))
                    foreach (var name in root?.GetSubKeyNames() ?? new string[0])
                        using (var key = root.OpenSubKey(name))
                        {
                            if (!string.IsNullOrEmpty(key?.GetValue("ProviderID") as string) && (key.GetValue("ProviderID") as string) != "MS DM Server") return true;
                            if (!string.IsNullOrEmpty(key?.GetValue("UPN") as string)) return true;
                        }
            }
            catch (Exception) { }
            return false;
        }

        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern uint GetExtendedTcpTable(IntPtr t, ref int n, bool order, int af, int cls, uint r);

        /// <summary>
        /// Returns the process path for the first table row whose state field is 2 and whose local
        /// port equals port. It returns null when the call fails or nothing matches.
        /// </summary>
        private static string DefaultListener(int port)
        {
            int size = 0;
            // The first call passes no buffer so the function writes the size it needs into size;
            // the second call fills a buffer of that size.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 5, 0);
            var buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            try
            {
                if (GetExtendedTcpTable(buf, ref size, false, 2, 5, 0) != 0) return null;
                // The buffer starts with a 4-byte row count followed by 24-byte rows. Each row
                // holds the state at offset 0, the local port in bytes 8 and 9, and the process id
                // at offset 20.
                int count = System.Runtime.InteropServices.Marshal.ReadInt32(buf);
                for (int i = 0; i < count; i++)
                {
                    var row = buf + 4 + i * 24;
                    int state = System.Runtime.InteropServices.Marshal.ReadInt32(row);
                    // The port is stored high byte first: bytes 0x22 and 0xB8 give 0x22B8 = 8888.
                    int lport = (System.Runtime.InteropServices.Marshal.ReadByte(row + 8) << 8) | System.Runtime.InteropServices.Marshal.ReadByte(row + 9);
                    int pid = System.Runtime.InteropServices.Marshal.ReadInt32(row + 20);
                    if (state == 2 && lport == port) return TrustRating.ProcessMonitorService.GetProcessPath(pid);
                }
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(buf); }
            // Reached only when no row matched; the finally frees the buffer on every path,
            // including the early returns.
            return null;
        }
    }
}
