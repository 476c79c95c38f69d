/*
 * The usage log that the background service keeps under %ProgramData%\DraleRel\usage-log.json:
 * each pass records today as a watched day and the newest run time (UTC) of every program that is
 * running, by its normalized exe path. LastUsedSources reads it back with Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Services.Admin;

namespace Services.Usage
{
    public static class UsageLog
    {
        /// <summary>The background service's feature switch for the log.</summary>
        public const string Feature = "usagelog";

        public static string DefaultPath { get { return Path.Combine(DataFiles.Root(), "usage-log.json"); } }

        /// <summary>The log at the path (null: the default one); an empty log when there is none.</summary>
        public static UsageLogData Load(string path)
        {
            path = path ?? DefaultPath;
            if (!File.Exists(path)) return new UsageLogData();
            // Filled into the sets that the constructor made, so their comparers stay.
            return JsonConvert.DeserializeObject<UsageLogData>(File.ReadAllText(path)) ?? new UsageLogData();
        }

        /// <summary>Adds today and the running programs to the log at the path (null: the default one).</summary>
        public static void Record(IEnumerable<string> runningExePaths, DateTime nowUtc, string path)
        {
            path = path ?? DefaultPath;
            var log = Load(path);
            log.Days.Add(nowUtc.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            foreach (var raw in runningExePaths)
            {
                var p = LastUsedRules.NormalizePath(raw);
                DateTime seen;
                if (p != null && (!log.Apps.TryGetValue(p, out seen) || seen < nowUtc)) log.Apps[p] = nowUtc;
            }
            DataFiles.WriteAllText(path, JsonConvert.SerializeObject(log));
        }
    }
}
