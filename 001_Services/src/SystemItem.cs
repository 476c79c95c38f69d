/*
 * Holds one item found on the system during a scan. The constructor fixes its location, key,
 * value, content, type and optional status, which stay read-only afterwards. The resolved paths,
 * publisher, display name and trust result are left settable so that later steps can fill them in.
 */
using Services.Definitions;
using Services.TrustRating;

namespace Services
{
    public class SystemItem
    {

        public string Path { get; private set; }

        public string Value { get; private set; }

        public string Key { get; private set; }

        public string Content { get; private set; }

        public string Status { get; private set; }

        public SystemItemType Type { get; private set; }
        /// <summary>
        /// Unlike the properties above, these have public setters and are not set by either
        /// constructor, so they stay null until assigned.
        /// </summary>
        public string ActualPath { get; set; }
        public string ExePath { get; set; }
        public string Publisher { get; set; }
        public string DisplayName { get; set; }

        public TrustResult Trust { get; set; }

        /// <summary>
        /// This overload never assigns Status, so it stays null for items built this way.
        /// </summary>
        public SystemItem(string path, string key, string value,
           string content, SystemItemType type)
        {
            Path = path;
            Value = value;
            Content = content;
            Type = type;
            Key = key;
        }

        public SystemItem(string status, string path, string key,
            string value, string content, SystemItemType type)
        {
            Status = status;
            Path = path;
            Value = value;
            Content = content;
            Type = type;
            Key = key;
        }
    }
}
