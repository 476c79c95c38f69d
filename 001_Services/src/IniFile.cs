/*
 * Reads values of a Windows INI file as the profile API (GetPrivateProfileString) does: section
 * and key names match in any case, the first match counts, the value is trimmed and one pair of
 * surrounding quotes is dropped. Writes go through WritePrivateProfileString. A key is looked up in
 * a section; without a section the section named after the running program is used. A missing
 * file, section or key reads as an empty string.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Services
{
    public class IniFile
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        /// <summary>
        /// The longest value read; a longer one comes back cut to this length.
        /// </summary>
        private const int MaxValueLength = 1024;

        private readonly string _path;
        private readonly string _defaultSection;

        /// <summary>
        /// The path is made absolute, because the profile API looks for a bare file name in the
        /// Windows folder rather than the current folder.
        /// </summary>
        public IniFile(string iniPath)
        {
            _path = new FileInfo(iniPath).FullName;
            _defaultSection = Assembly.GetExecutingAssembly().GetName().Name;
        }

        /// <summary>
        /// The value of key in section, or of key in the program's own section when section is
        /// null; an empty string when there is none.
        /// </summary>
        public string Read(string key, string section = null)
        {
            if (!File.Exists(_path)) return "";
            string current = null;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    current = line.Substring(1, line.Length - 2).Trim();
                else if (string.Equals(current, section ?? _defaultSection, StringComparison.OrdinalIgnoreCase)
                    && line.Contains("=") && !line.StartsWith(";")
                    && string.Equals(line.Substring(0, line.IndexOf('=')).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    string value = line.Substring(line.IndexOf('=') + 1).Trim();
                    if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                        value = value.Substring(1, value.Length - 2);
                    return value.Length > MaxValueLength - 1 ? value.Substring(0, MaxValueLength - 1) : value;
                }
            }
            return "";
        }

        /// <summary>
        /// True when the key holds a non-empty value; a key that is present but empty counts as
        /// missing.
        /// </summary>
        public bool KeyExists(string key, string section = null)
        {
            return Read(key, section).Length > 0;
        }

        /// <summary>
        /// Sets key in section (the program's own section when null) to value, creating the file,
        /// section or key as needed. False when Windows refuses the write.
        /// </summary>
        public bool Write(string key, string value, string section = null)
        {
            return WritePrivateProfileString(section ?? _defaultSection, key, value, _path);
        }
    }
}
