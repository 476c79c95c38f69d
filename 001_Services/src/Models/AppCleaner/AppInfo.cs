/*
 * Models an application's cleanup data. Each app has an id, a name and a settings key, plus a
 * ScanData block that lists junk folders with their file extensions, recent-file registry
 * locations, and registry and database entries. Json.NET attributes map the snake_case names in
 * the data onto these properties.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json;
namespace Services.Models.AppCleaner
{
    public class AppInfo
    {
        public int Id { get; set; }

        public string AppName { get; set; }

        public string RegsitrySettingsKey { get; set; }

        public ScanData ScanData { get; set; }
    }

    public class ScanData
    {
        /// <summary>
        /// Folders, Registry and Databases have no JsonProperty attribute, so they bind by property
        /// name, which Json.NET matches without regard to case.
        /// </summary>
        public List<AppJunkFilesInfo> Folders { get; set; }
        public List<AppRegistryInfo> Registry { get; set; }
        [JsonProperty("recent_files")]
        public List<AppRecentFilesInfo> RecentFiles { get; set; }
        public List<AppDatabaseInfo> Databases { get; set; }
    }

    public class AppJunkFilesInfo
    {
        [JsonProperty("path")]
        public string FolderPath { get; set; }

        [JsonProperty("file_extension")]
        public List<string> FileExtenssions { get; set; }
    }

    public class AppRecentFilesInfo
    {
        [JsonProperty("registry_key")]
        public string RegistryKey { get; set; }

        [JsonProperty("registry_hive")]
        public RegistryHive RegistryHive { get; set; }

        [JsonProperty("is_in_subkey")]
        public bool IsInSubkey { get; set; }
    }

    public class AppRegistryInfo
    {
    }

    public class AppDatabaseInfo
    {
    }
}
