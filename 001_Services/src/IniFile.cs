/*
 * Reads and writes values of a Windows INI file through the profile API (GetPrivateProfileString,
 * WritePrivateProfileString). A key is looked up in a section; without a section the section named
 * after the running program is used. A missing file, section or key reads as an empty string.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Services
{
    public class IniFile
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue,
            StringBuilder returnedString, int size, string filePath);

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
            var value = new StringBuilder(MaxValueLength);
            GetPrivateProfileString(section ?? _defaultSection, key, "", value, MaxValueLength, _path);
            return value.ToString();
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
