/*
 * Describes one startup entry and, at construction, parses its details text into label and value
 * pairs in FileDetails. Most fields are fixed once set, while IsEnabled, IconPath, Status and the
 * icon fields stay settable, and Status starts as Unknown. Details is excluded from
 * JavaScriptSerializer output, and the icon image and bytes are excluded from Json.NET output.
 */
using System.Collections.Generic;
using System.Windows.Media;
using Newtonsoft.Json;
using Services.Definitions;

namespace Services.Models
{
    public class StartupItem
    {
        public bool IsEnabled { get; set; }
        public string ItemType { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
        public string Publisher { get; private set; }
        public string File { get; private set; }
        public string Path { get; private set; }
        public string IconPath { get; set; }

        [System.Web.Script.Serialization.ScriptIgnore]
        public string Details { get; private set; }

        public StartupItemTypes Type { get; private set; }
        public StartupItemStatus Status { get; set; }
        public string MD5Hash { get; private set; }

        [JsonIgnore]
        public ImageSource Icon { get; set; }

        [JsonIgnore]
        public byte[] IconBytes { get; set; }

        public Dictionary<string, string> FileDetails { get; private set; }

        public StartupItem(bool isEnabled, string itemType, string name, string version, string publisher, string file,
            string path, string details, StartupItemTypes type, string md5hash)
        {
            IsEnabled = isEnabled;
            ItemType = itemType;
            Name = name;
            Version = version;
            Publisher = publisher;
            File = file;
            Path = path;
            Type = type;
            Details = details;
            Status = StartupItemStatus.Unknown;
            MD5Hash = md5hash;
            // Must run after Details is assigned, because CreateFileDetails reads it.
            FileDetails = CreateFileDetails();
        }

        /// <summary>
        /// Returns null rather than an empty dictionary when Details is null, empty or "N/A", so
        /// FileDetails may be null.
        /// </summary>
        private Dictionary<string, string> CreateFileDetails()
        {
            if (!string.IsNullOrEmpty(Details) && Details != "N/A")
            {
                var dict = new Dictionary<string, string>();

                // Splits on \n only, so with CRLF text each value keeps a trailing \r; parts are
                // not trimmed either, so "Version: 1.0" yields the value " 1.0".
                var splittedDetails = Details.Split('\n');
                foreach (var splittedDetails1 in splittedDetails)
                {
                    var temp = splittedDetails1.Split(':');
                    // A line with more than one colon, such as "Path: C:\x", splits into three
                    // parts and is skipped; a repeated key keeps its first value.
                    if (temp.Length == 2 && !dict.ContainsKey(temp[0]))
                    {
                        dict.Add(temp[0], temp[1]);
                    }
                }

                return dict;
            }

            return null;
        }
    }
}
