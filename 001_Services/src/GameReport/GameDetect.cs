/*
 * Decides from an exe path alone whether a process is a game, and derives a display name for it.
 * IsGamePath requires an .exe inside a known launcher or games folder. It rejects helper programs
 * by name fragments and store apps without a game hint, and last defers to ModeRules.Classify,
 * which must return AppKind.Other. GameName uses the folder right below the first matching
 * launcher folder.
 */
using System;
using System.IO;
using System.Linq;
using Services.Modes;

namespace Services.GameReport {
    public static class GameDetect {
        // Install folders of the common game launchers.
        private static readonly string[] LibraryParts = {
            @"\steamapps\common\", @"\Epic Games\", @"\GOG Galaxy\Games\", @"\GOG Games\",
            @"\XboxGames\", @"\WindowsApps\", @"\Riot Games\", @"\EA Games\", @"\Origin Games\",
            @"\Ubisoft Game Launcher\games\", @"\Battle.net\Games\", @"\Games\", @"\Rockstar Games\",
            @"\Program Files\Blizzard\", @"\Program Files (x86)\Blizzard\"
        };

        // Anti-cheat, updaters, installers and helper exes live inside game folders too.
        private static readonly string[] NotGames = {
            "launcher", "crashhandler", "crashreport", "crashpad", "unitycrashhandler",
            "easyanticheat", "beservice", "battleye", "vanguard", "vgc", "ubisoftconnect", "upc",
            "steamwebhelper", "epicwebhelper", "socialclubhelper", "cefsharp", "updater",
            "setup", "unins", "redist", "vcredist", "dxsetup", "dotnet", "overlay", "gamebar",
            "helper", "service", "installer", "riotclient", "eadesktop", "eabackgroundservice"
        };

        public static bool IsGamePath(string exePath) {
            if (string.IsNullOrEmpty(exePath) || !exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return false;

            // Matching is by case-insensitive substring anywhere in the path, so any folder named
            // Games qualifies.
            if (!LibraryParts.Any(p => exePath.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0)) return false;

            // Spaces are removed and case folded before the substring test, so "Crash Handler.exe"
            // becomes crashhandler and is rejected. Any name merely containing a fragment such as
            // vgc or upc is rejected too.
            var exeName = Path.GetFileNameWithoutExtension(exePath).ToLowerInvariant().Replace(" ", "");
            if (NotGames.Any(x => exeName.Contains(x))) return false;

            // A WindowsApps exe outside XboxGames counts only if its path mentions "Game".
            bool xboxApp = exePath.IndexOf(@"\XboxGames\", StringComparison.OrdinalIgnoreCase) < 0;
            // xboxApp is true when the path lacks \XboxGames\. The Game test ignores case and also
            // matches Games anywhere in the path.
            if (exePath.IndexOf(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) >= 0 &&
                xboxApp && exePath.IndexOf("Game", StringComparison.OrdinalIgnoreCase) < 0) return false;

            // A known app or session helper in a games folder is not a game.
            return ModeRules.Classify(Path.GetFileNameWithoutExtension(exePath), exePath, null, null, false) == AppKind.Other;
        }

        /// <summary>Name of the game for a given exe: folder right under the launcher part, else the file name.</summary>
        public static string GameName(string exePath) {
            foreach (var part in new[] { @"\steamapps\common\", @"\Epic Games\", @"\GOG Galaxy\Games\",
                                         @"\GOG Games\", @"\XboxGames\", @"\Riot Games\", @"\EA Games\",
                                         @"\Ubisoft Game Launcher\games\", @"\Games\" }) {
                var i = exePath.IndexOf(part, StringComparison.OrdinalIgnoreCase);
                if (i < 0) continue;
                var rest = exePath.Substring(i + part.Length);
                var slash = rest.IndexOf('\\');
                // D:\Lib\steamapps\common\MyGame\bin\game.exe gives MyGame. An exe directly in a
                // launcher folder has no further slash, so the next part is tried and the file
                // name is the fallback.
                if (slash > 0) return rest.Substring(0, slash);
            }
            return Path.GetFileNameWithoutExtension(exePath);
        }
    }
}
