/*
 * Declares a hardware and system information source. Live readings come through LiveDataUpdated,
 * and StartLiveDataFeed and StopLiveDataFeed turn that feed on and off. Every other member is a
 * synchronous query. Each returns details on the OS, scheduled tasks, services, environment,
 * region, folders, .NET versions, or one hardware category.
 */
using Services.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using System;
using System.Collections.Generic;

namespace Services.Interfaces.HardwareMonitor
{
    public interface IHardwareMonitorService
    {
        event EventHandler<LiveDataUpdatedEventArgs> LiveDataUpdated;

        void StartLiveDataFeed();

        void StopLiveDataFeed();

        /// <summary>
        /// Maps each string key to a list of strings; the signature gives neither a fixed meaning.
        /// </summary>
        Dictionary<string, List<string>> GetHardwareOverview();

        WindowsDetails GetWindowsDetails();

        List<ScheduledTask> GetScheduledTasks();

        List<WindowsService> GetWindowsServices();

        EnvironmentVariable GetEnvironmentVariables();

        RegionSettings GetRegionSettings();

        List<SystemFolderInfo> GetSystemFolders();

        /// <summary>
        /// Returns a list of string lists, so each inner list is one group of strings.
        /// </summary>
        List<List<string>> GetDotNetVersions();

        ProcessorData GetProcessorData();

        MemoryData GetMemoryData();

        MotherboardData GetMotherboardData();

        List<VideoCard> GetVideoCards();

        List<MonitorData> GetMonitors();

        List<HardDrive> GetHardDrives();

        List<NetworkAdapter> GetNetworkAdapters();

        List<string> GetSoundCards();

        List<string> GetPlaybackDevices();

        List<string> GetRecordingkDevices();

        List<PrinterInfo> GetPrinters();

        List<PeripheralDevice> GetMouseAndKeyboards();

        List<OpticalDrive> GetOpticalDrives();

        /// <summary>
        /// Takes the drive as a string and answers whether it is a solid-state drive.
        /// </summary>
        bool IsDriveSSD(string drive);
    }
}
