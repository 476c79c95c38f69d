/*
 * Start-up decisions made from facts gathered elsewhere: each method takes plain values and
 * returns a verdict, a position or a message, without changing windows or processes. The probe
 * results about a running instance map to one of four outcomes, and the age limit comes from the
 * mutable StuckStartAfter. Window placement compares the saved rectangle against the given work
 * areas by overlapping area. The parsing and exception helpers turn bad input into a fallback or
 * null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Services.Startup
{
    /// <summary>Start-up decisions: what to do about another running instance, where the window goes when
    /// its saved position is off every screen, and how to read settings and start-up failures.</summary>
    public static class StartupRules
    {
        public enum OtherInstance
        {
            /// <summary>No instance — start normally.</summary>
            None,
            /// <summary>Its window is on screen, or it took the message. Safe to bring it to the front and end.</summary>
            BroughtToFront,
            /// <summary>No window and no answer, but started only recently: still inside its own start-up.</summary>
            StillStarting,
            /// <summary>Not answering while it has a window, or silent for longer than
            /// <see cref="StuckStartAfter"/>.</summary>
            Hung,
        }

        /// <param name="hasWindow">Whether the instance has shown its window.</param>
        /// <param name="responding">Whether it answered the ping.</param>
        /// <param name="age">How long it has existed.</param>
        public static OtherInstance ClassifyOtherInstance(bool exists, bool delivered, bool hasWindow, bool responding, TimeSpan age)
        {
            // The order of the checks decides ties. Example: delivered, with a window, but not
            // responding gives Hung, not BroughtToFront. responding only matters when there is a
            // window.
            if (!exists) return OtherInstance.None;
            // Checked before everything else: a hung instance can still have its window.
            if (hasWindow && !responding) return OtherInstance.Hung;
            if (delivered) return OtherInstance.BroughtToFront;
            if (hasWindow) return OtherInstance.BroughtToFront;
            // The limit is inclusive: a silent, windowless instance 45 seconds old counts as
            // StillStarting, and one 46 seconds old counts as Hung.
            if (age <= StuckStartAfter) return OtherInstance.StillStarting;
            return OtherInstance.Hung;
        }

        /// <summary>How long an instance may still legitimately be starting before a silent one is treated as
        /// hung.</summary>
        public static TimeSpan StuckStartAfter = TimeSpan.FromSeconds(45);

        /// <summary>A window rectangle in device independent pixels (WPF units).</summary>
        public struct Box
        {
            /// <summary>
            /// Box is a struct, so ClampToWorkArea works on a copy and the caller's value changes
            /// only through the return.
            /// </summary>
            public double X, Y, W, H;
            public Box(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
            public double Right { get { return X + W; } }
            public double Bottom { get { return Y + H; } }
            public override string ToString() { return X + "," + Y + " " + W + "x" + H; }
        }

        /// <summary>Where the window should go, given the work areas that are actually on screen.
        ///
        /// The rectangle is moved onto the area it overlaps most; it is only SHRUNK when that area is smaller
        /// than itself. A window completely off screen is centred on the first area.
        ///
        /// With no work areas at all the input comes back untouched.</summary>
        public static Box ClampToWorkArea(Box window, IList<Box> workAreas)
        {
            if (workAreas == null || workAreas.Count == 0) return window;
            // NaN or infinite coordinates are replaced with the first area's origin before any
            // overlap is measured, because they would otherwise make every overlap zero.
            if (double.IsNaN(window.X) || double.IsInfinity(window.X)) window.X = workAreas[0].X;
            if (double.IsNaN(window.Y) || double.IsInfinity(window.Y)) window.Y = workAreas[0].Y;

            // The monitor the window belongs to: the one with the most of it on it.
            Box area = workAreas.OrderByDescending(a => Overlap(window, a)).First();

            var result = window;
            // OrderByDescending keeps the input order for ties, so when nothing overlaps the
            // chosen area is the first one.
            if (Overlap(window, area) <= 0)
            {
                // Completely off screen: centre it where the user can see it and deal with it.
                area = workAreas[0];
                // Example: a 1000x700 window at -5000,0 with a first area of 0,0 1920x1040 ends up
                // at 460,170, centred and unchanged in size.
                result.W = Math.Min(result.W, area.W);
                result.H = Math.Min(result.H, area.H);
                result.X = area.X + (area.W - result.W) / 2;
                result.Y = area.Y + (area.H - result.H) / 2;
                return result;
            }

            // Example: a 400-wide window at X 1800 on an area from 0 to 1920 keeps its width and
            // moves to X 1520. A 2500-wide window is first cut to 1920.
            result.W = Math.Min(result.W, area.W);
            result.H = Math.Min(result.H, area.H);
            if (result.X < area.X) result.X = area.X;
            if (result.Y < area.Y) result.Y = area.Y;
            // Right and Bottom are checked after the left and top edges. Because the size was
            // already limited to the area, moving left or up here cannot push the window past the
            // other edge.
            if (result.Right > area.Right) result.X = area.Right - result.W;
            if (result.Bottom > area.Bottom) result.Y = area.Bottom - result.H;
            return result;
        }

        private static double Overlap(Box a, Box b)
        {
            double w = Math.Min(a.Right, b.Right) - Math.Max(a.X, b.X);
            double h = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Y, b.Y);
            // Written as !(w > 0) so that NaN widths or heights also count as no overlap.
            return !(w > 0) || !(h > 0) ? 0 : w * h;
        }

        /// <summary>The value as an int, or <paramref name="fallback"/> when it is missing or malformed.</summary>
        public static int ParseInt(object value, int fallback)
        {
            int v;
            // Surrounding spaces are allowed, so " 42 " gives 42. "4.2", "" and null give the
            // fallback.
            return value != null && int.TryParse(value.ToString().Trim(), out v) ? v : fallback;
        }

        /// <summary>The value as DateTime ticks, or <paramref name="fallback"/> when it is missing, malformed
        /// or out of range.</summary>
        public static DateTime ParseTicks(object value, DateTime fallback)
        {
            long ticks;
            // The range test keeps the DateTime constructor from throwing: -1 gives the fallback.
            // The result has an unspecified Kind.
            return value != null && long.TryParse(value.ToString().Trim(), out ticks) &&
                   ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks
                ? new DateTime(ticks) : fallback;
        }

        /// <summary>A message naming the missing program file, found by walking the inner exceptions. Null
        /// when no inner exception is about a file the program itself ships.</summary>
        public static string MissingFileMessage(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                string file = null;
                if (e is FileNotFoundException) file = ((FileNotFoundException)e).FileName;
                else if (e is FileLoadException) file = ((FileLoadException)e).FileName;
                else if (e is BadImageFormatException) file = ((BadImageFormatException)e).FileName;
                else if (e is DllNotFoundException) file = DllName(e.Message);
                else if (e is UnauthorizedAccessException || (e is System.ComponentModel.Win32Exception && ((System.ComponentModel.Win32Exception)e).NativeErrorCode == 225)) file = ""; // 225 ERROR_VIRUS_INFECTED
                else continue;

                // An empty name (access denied, or that native error) and names of program files
                // produce a message. Any other file, such as a .json path, lets the loop go on to
                // the inner exception.
                if (string.IsNullOrEmpty(file) || IsProgramFile(file))
                {
                    string name = string.IsNullOrEmpty(file) ? Services.Localization.Loc.T("Engine.Startup.OneOfItsFiles") : ShortName(file);
                    return Services.Localization.Loc.F("Engine.Startup.FileMissing", name, e.GetType().Name + ": " + e.Message);
                }
            }
            return null;
        }

        /// <summary>FileName is an assembly name ("MpgDLL, Version=...") or a path; only the final extension
        /// tells whether the app itself ships it.</summary>
        private static bool IsProgramFile(string file)
        {
            // Examples: "C:\data\settings.json" is not a program file, "Engine.dll" is, and
            // "Engine", with neither a backslash nor a dot, is treated as an assembly name and
            // counts.
            return file.IndexOf(", Version=", StringComparison.OrdinalIgnoreCase) >= 0
                || file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || (file.IndexOf('\\') < 0 && file.IndexOf('.') < 0);
        }

        private static string ShortName(string file)
        {
            int comma = file.IndexOf(',');
            string n = comma > 0 ? file.Substring(0, comma) : file;
            try { n = Path.GetFileName(n); } catch (Exception) { }
            return n.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n : n + ".dll";
        }

        private static string DllName(string message)
        {
            // Takes the first quoted name ending in .dll from the message. For "Unable to load DLL
            // 'native.dll': ..." it gives "native.dll", and with no match it gives an empty
            // string, which the caller treats as a file it does not know.
            Match m = Regex.Match(message ?? "", @"'([^']+\.dll)'", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "";
        }
    }
}
