/*
 * The repairs behind AdvancedSystemReportServiceUtils.fixSelectedReportItems: delete a registry
 * value or subkey, delete a file, write a registry value, and put the INI entries that the report
 * checks back to Windows' own values (system.ini shell, win.ini run and load, control.ini's
 * "don't load" switch for the Internet Options applet, and the IE reset pages in IEReset.inf).
 * Registry paths are full paths, hive name included. Every repair returns false instead of
 * throwing, so one failed repair does not stop the ones after it.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Services.Interfaces;

namespace Services
{
    public class AdvancedSystemReportServiceRepairUtils
    {
        private readonly ILog _logger;

        public AdvancedSystemReportServiceRepairUtils(ILog logger)
        {
            _logger = logger;
        }

        public bool deleteRegistryValue(string key, string valueName)
        {
            return new RegistryRepairUtils(_logger).DeleteRegistryValue(key, valueName);
        }

        /// <summary>
        /// Deletes subKeyName with its subtree under parentKey; an empty name is refused so the
        /// parent itself is never deleted.
        /// </summary>
        public bool deleteRegistryKey(string parentKey, string subKeyName)
        {
            if (string.IsNullOrEmpty(subKeyName)) return false;
            return new RegistryRepairUtils(_logger).DeleteRegistryKey(parentKey.TrimEnd('\\') + "\\" + subKeyName);
        }

        /// <summary>True when the file is not there afterwards.</summary>
        public bool deleteFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
                return !File.Exists(path);
            }
            catch (Exception e)
            {
                _logger?.Error("[deleteFile] path=" + path + " exception=" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes data into valueName ("" for the default value) of the key, creating neither. A
        /// value stored as a number stays a number when data is one; anything else is written as a
        /// string (an expandable string stays expandable).
        /// </summary>
        public bool writeRegistryValue(string key, string valueName, string data)
        {
            try
            {
                using (RegistryKey regKey = new RegistryRepairUtils(_logger).OpenSubKeyByString(key, true))
                {
                    if (regKey == null) return false;
                    RegistryValueKind kind = Array.IndexOf(regKey.GetValueNames(), valueName ?? "") >= 0
                        ? regKey.GetValueKind(valueName ?? "") : RegistryValueKind.String;
                    int number;
                    long wide;
                    if (kind == RegistryValueKind.DWord && int.TryParse(data, out number))
                        regKey.SetValue(valueName ?? "", number, kind);
                    else if (kind == RegistryValueKind.QWord && long.TryParse(data, out wide))
                        regKey.SetValue(valueName ?? "", wide, kind);
                    else
                        regKey.SetValue(valueName ?? "", data ?? "", kind == RegistryValueKind.ExpandString ? kind : RegistryValueKind.String);
                    return true;
                }
            }
            catch (Exception e)
            {
                _logger?.Error("[writeRegistryValue] key=" + key + " value=" + valueName + " exception=" + e.Message);
                return false;
            }
        }

        public bool resetSystemINIShell()
        {
            return WriteIni("system.ini", "boot", "shell", "explorer.exe");
        }

        public bool resetWinIniRunKey()
        {
            return WriteIni("win.ini", "windows", "run", "");
        }

        public bool resetWinIniLoadKey()
        {
            return WriteIni("win.ini", "windows", "load", "");
        }

        public bool resetControlINI()
        {
            return WriteIni("control.ini", "don't load", "inetcpl.cpl", "no");
        }

        /// <summary>The four pages Internet Explorer resets to, as the report expects them.</summary>
        public bool resetIEWebSettings()
        {
            string file = "Inf\\IEReset.inf";
            return WriteIni(file, "strings", "START_PAGE_URL", "http://www.microsoft.com/isapi/redir.dll?prd=ie&pver=6&ar=msnhome")
                & WriteIni(file, "strings", "SEARCH_PAGE_URL", "http://www.microsoft.com/isapi/redir.dll?prd=ie&ar=iesearch")
                & WriteIni(file, "strings", "SAFESITE_VALUE", "ie.search.msn.com")
                & WriteIni(file, "strings", "MS_START_PAGE_URL", "http://www.microsoft.com/isapi/redir.dll?prd=ie&pver=6&ar=msnhome");
        }

        /// <summary>Writes one entry of an INI file in the Windows folder; false when that fails.</summary>
        private bool WriteIni(string file, string section, string key, string value)
        {
            try
            {
                return new IniFile(new GenericFileScanUtils(_logger).GetWindowsFolder() + "\\" + file).Write(key, value, section);
            }
            catch (Exception e)
            {
                _logger?.Error("[WriteIni] " + file + " [" + section + "] " + key + " exception=" + e.Message);
                return false;
            }
        }
    }
}
