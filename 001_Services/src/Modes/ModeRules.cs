/*
 * Sorts a running program into an AppKind by its exe name, its folder and what its maker and
 * window say, so that a mode and the game report can tell known work, chat, sync and helper
 * programs from the rest. Anything unknown is AppKind.Other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.Modes
{
    public static class ModeRules
    {
        // Exe names (without .exe, lower case) or name starts of each kind, most specific kinds first.
        private static readonly KeyValuePair<AppKind, string[]>[] Names =
        {
            new KeyValuePair<AppKind, string[]>(AppKind.Browser, new[] { "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "iexplore", "waterfox", "librewolf", "yandex" }),
            new KeyValuePair<AppKind, string[]>(AppKind.Editor, new[] { "notepad", "notepad++", "winword", "excel", "powerpnt", "sublime_text", "gimp", "photoshop", "illustrator", "obsidian" }),
            new KeyValuePair<AppKind, string[]>(AppKind.Terminal, new[] { "cmd", "powershell", "pwsh", "windowsterminal", "wt", "conhost", "mintty", "putty", "wsl" }),
            new KeyValuePair<AppKind, string[]>(AppKind.DevTool, new[] { "code", "devenv", "rider64", "idea64", "pycharm64", "webstorm64", "clion64", "eclipse", "androidstudio", "git", "node", "python", "dotnet", "msbuild", "docker" }),
            new KeyValuePair<AppKind, string[]>(AppKind.VirtualMachine, new[] { "vmware", "vmware-vmx", "virtualbox", "virtualboxvm", "vmconnect", "qemu-system-x86_64" }),
            new KeyValuePair<AppKind, string[]>(AppKind.Database, new[] { "sqlservr", "mysqld", "postgres", "mongod", "redis-server", "ssms", "dbeaver" }),
            new KeyValuePair<AppKind, string[]>(AppKind.AiApp, new[] { "chatgpt", "claude", "ollama", "lm studio", "copilot" }),
            new KeyValuePair<AppKind, string[]>(AppKind.Chat, new[] { "discord", "slack", "teams", "ms-teams", "zoom", "skype", "telegram", "whatsapp", "signal" }),
            new KeyValuePair<AppKind, string[]>(AppKind.CloudSync, new[] { "onedrive", "dropbox", "googledrivesync", "googledrivefs", "box", "megasync", "icloud" }),
            new KeyValuePair<AppKind, string[]>(AppKind.Updater, new[] { "update", "updater", "googleupdate", "msedgeupdate", "onedrivesetup", "maintenanceservice" }),
            new KeyValuePair<AppKind, string[]>(AppKind.Launcher, new[] { "steam", "epicgameslauncher", "galaxyclient", "battle.net", "origin", "eadesktop", "upc", "riotclientservices" }),
            new KeyValuePair<AppKind, string[]>(AppKind.OfficeAdobeHelper, new[] { "officeclicktorun", "msoia", "adobearm", "adobeipcbroker", "acrotray", "ccxprocess", "adobe desktop service", "coresync" })
        };

        // Folders whose helpers belong to Office or Adobe.
        private static readonly string[] OfficeAdobeFolders = { @"\Microsoft Office\", @"\Common Files\Adobe\", @"\Adobe\" };

        /// <summary>
        /// The kind of the program: by its exe name first, then (for a program without a window)
        /// an updater by name, then an Office or Adobe helper by folder, then its maker or window
        /// title naming a kind's program; otherwise Other.
        /// </summary>
        public static AppKind Classify(string name, string path, string company, string windowTitle, bool hasWindow)
        {
            var n = (name ?? "").Trim().ToLowerInvariant();
            if (n.EndsWith(".exe")) n = n.Substring(0, n.Length - 4);
            foreach (var kind in Names)
                if (kind.Value.Contains(n)) return kind.Key;
            if (!hasWindow && n.Contains("update")) return AppKind.Updater;
            if (!string.IsNullOrEmpty(path) && OfficeAdobeFolders.Any(f => path.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0))
                return AppKind.OfficeAdobeHelper;
            var said = ((company ?? "") + " " + (windowTitle ?? "")).ToLowerInvariant();
            foreach (var kind in Names)
                if (kind.Value.Any(v => v.Length > 4 && said.Contains(v))) return kind.Key;
            return AppKind.Other;
        }
    }
}
