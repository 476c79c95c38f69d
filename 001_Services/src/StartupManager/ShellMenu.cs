/*
 * Reads what Explorer's right-click menus load: the context-menu handlers registered under
 * shellex\ContextMenuHandlers for the common file and folder types, and, when asked, the plain
 * shell\<verb> commands. Each handler is followed through its CLSID to the DLL behind it, and counts
 * as off when its CLSID is in a Shell Extensions\Blocked list (or, for a verb, when it carries
 * LegacyDisable). A handler registered for several types is one item with every type in Types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Services.Rescue;

namespace Services.StartupManager
{
    /// <summary>One entry of Explorer's right-click menus.</summary>
    public sealed class ShellMenuItem
    {
        /// <summary>HKCU or HKLM.</summary>
        public string Root { get; set; }
        /// <summary>Registered in the 32-bit view (HKLM\SOFTWARE\WOW6432Node\Classes).</summary>
        public bool Is32 { get; set; }
        /// <summary>The file types it is registered for, e.g. "*" and "Directory".</summary>
        public List<string> Types { get; set; } = new List<string>();
        /// <summary>The name of its key under ContextMenuHandlers (or under shell for a verb).</summary>
        public string KeyName { get; set; }
        /// <summary>The handler's class id, braces included; null for a verb.</summary>
        public string Clsid { get; set; }
        /// <summary>The DLL (or, for a verb, the program) it runs; null when none is registered.</summary>
        public string File { get; set; }
        /// <summary>A file is registered but isn't on disk.</summary>
        public bool FileMissing { get; set; }
        /// <summary>Turned off: blocked by CLSID, or a verb with LegacyDisable.</summary>
        public bool Off { get; set; }
        /// <summary>A shell\verb command rather than a shellex handler.</summary>
        public bool Verb { get; set; }
    }

    public static class ShellMenu
    {
        /// <summary>
        /// The types whose menus Explorer shows for files, folders, drives and folder
        /// backgrounds.
        /// </summary>
        public static readonly string[] DefaultTypes = { "*", "AllFilesystemObjects", "Directory", @"Directory\Background", "Folder", "Drive" };

        private const string Blocked = @"Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked";

        /// <summary>
        /// The class roots, per-user first. The per-user one is what Explorer merges over the
        /// machine's.
        /// </summary>
        private static readonly Place[] Places =
        {
            new Place { Root = "HKCU", Classes = @"Software\Classes" },
            new Place { Root = "HKLM", Classes = @"SOFTWARE\Classes" },
            new Place { Root = "HKLM", Classes = @"SOFTWARE\WOW6432Node\Classes", Is32 = true },
        };

        private static readonly Regex Guid = new Regex(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$");

        /// <summary>
        /// Every handler (and with verbs, every verb) of the given types under the given roots.
        /// Null arguments take the defaults: File.Exists for fileExists, DefaultTypes, and both
        /// HKCU and HKLM. A key that can't be read is skipped.
        /// </summary>
        public static List<ShellMenuItem> Read(IRegistryTree reg, Func<string, bool> fileExists, IEnumerable<string> types, IEnumerable<string> roots, bool verbs)
        {
            var exists = fileExists ?? System.IO.File.Exists;
            var typeList = (types ?? DefaultTypes).ToList();
            var rootSet = new HashSet<string>(roots ?? new[] { "HKCU", "HKLM" }, StringComparer.OrdinalIgnoreCase);
            var blocked = BlockedClsids(reg);
            var items = new List<ShellMenuItem>();

            foreach (var p in Places.Where(p => rootSet.Contains(p.Root)))
            {
                foreach (var type in typeList)
                {
                    var handlers = p.Classes + "\\" + type + @"\shellex\ContextMenuHandlers";
                    foreach (var name in Safe(() => reg.SubKeyNames(p.Root, handlers)))
                    {
                        // The key's default value names the class; a key named by a GUID and
                        // without one is the class itself.
                        var clsid = (reg.GetString(p.Root, handlers + "\\" + name, "") ?? "").Trim();
                        if (!Guid.IsMatch(clsid) && Guid.IsMatch(name)) clsid = name;
                        if (!Guid.IsMatch(clsid)) continue;
                        var item = items.FirstOrDefault(i => !i.Verb && i.Root == p.Root && i.Is32 == p.Is32
                                                             && string.Equals(i.Clsid, clsid, StringComparison.OrdinalIgnoreCase));
                        if (item == null)
                        {
                            item = new ShellMenuItem { Root = p.Root, Is32 = p.Is32, KeyName = name, Clsid = clsid };
                            item.File = ServerOf(reg, p, clsid);
                            item.FileMissing = !string.IsNullOrEmpty(item.File) && !exists(item.File);
                            item.Off = blocked.Contains(clsid);
                            items.Add(item);
                        }
                        if (!item.Types.Contains(type, StringComparer.OrdinalIgnoreCase)) item.Types.Add(type);
                    }

                    if (!verbs) continue;
                    var shell = p.Classes + "\\" + type + @"\shell";
                    foreach (var verb in Safe(() => reg.SubKeyNames(p.Root, shell)))
                    {
                        var key = shell + "\\" + verb;
                        var command = reg.GetString(p.Root, key + @"\command", "");
                        var file = string.IsNullOrWhiteSpace(command) ? null : ProgramOf(Environment.ExpandEnvironmentVariables(command));
                        items.Add(new ShellMenuItem
                        {
                            Root = p.Root, Is32 = p.Is32, KeyName = verb, Verb = true, Types = new List<string> { type },
                            File = file,
                            FileMissing = !string.IsNullOrEmpty(file) && !exists(file),
                            Off = reg.Has(p.Root, key, "LegacyDisable"),
                        });
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// The class ids in the Blocked lists of the user, the machine and the machine's 32-bit
        /// view; Explorer loads none of them.
        /// </summary>
        private static HashSet<string> BlockedClsids(IRegistryTree reg)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var place in new[] { Tuple.Create("HKCU", @"Software\" + Blocked), Tuple.Create("HKLM", @"SOFTWARE\" + Blocked), Tuple.Create("HKLM", @"SOFTWARE\WOW6432Node\" + Blocked) })
                foreach (var name in Safe(() => reg.ValueNames(place.Item1, place.Item2)))
                    set.Add(name.Trim());
            return set;
        }

        /// <summary>
        /// The InprocServer32 DLL of the class: its own place first, then the per-user and machine
        /// class roots; environment variables are expanded. Null when none is registered.
        /// </summary>
        private static string ServerOf(IRegistryTree reg, Place p, string clsid)
        {
            foreach (var place in new[] { p }.Concat(Places.Where(x => x != p && x.Is32 == p.Is32)))
            {
                var dll = reg.GetString(place.Root, place.Classes + @"\CLSID\" + clsid + @"\InprocServer32", "");
                if (!string.IsNullOrWhiteSpace(dll)) return Environment.ExpandEnvironmentVariables(dll.Trim().Trim('"'));
            }
            return null;
        }

        /// <summary>
        /// The program of a command line: the quoted part when it starts with a quote, otherwise
        /// everything up to and including the first ".exe", otherwise the first word.
        /// </summary>
        private static string ProgramOf(string command)
        {
            var c = command.Trim();
            if (c.StartsWith("\""))
            {
                var end = c.IndexOf('"', 1);
                return end > 1 ? c.Substring(1, end - 1) : c.Trim('"');
            }
            var exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0) return c.Substring(0, exe + 4);
            var space = c.IndexOf(' ');
            return space > 0 ? c.Substring(0, space) : c;
        }

        private static IEnumerable<string> Safe(Func<IEnumerable<string>> list)
        {
            try { return (list() ?? Enumerable.Empty<string>()).ToList(); }
            catch (Exception) { return Enumerable.Empty<string>(); }
        }

        /// <summary>One class root: the hive, the Classes key and whether it is the 32-bit view.</summary>
        private sealed class Place
        {
            public string Root;
            public string Classes;
            public bool Is32;
        }
    }
}
