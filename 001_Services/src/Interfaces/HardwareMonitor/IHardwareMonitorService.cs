/*
 * System information service: one-shot getters return hardware, Windows and configuration details,
 * while a live feed that is started and stopped explicitly raises LiveDataUpdated with current
 * readings.
 */
using System;
using System.Collections.Generic;
using Services.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;

namespace Services.Interfaces.HardwareMonitor
{
    public interface IHardwareMonitorService
    {
        event EventHandler<LiveDataUpdatedEventArgs> LiveDataUpdated;

        /// <summary>
        /// Begins raising LiveDataUpdated; StopLiveDataFeed is the matching call that ends the
        /// feed.
        /// </summary>
        void StartLiveDataFeed();

        void StopLiveDataFeed();

        /// <summary>
        /// Each string key maps to a list of string lines that describe it.
        /// </summary>
        Dictionary<string, List<string>> GetHardwareOverview();

        WindowsDetails GetWindowsDetails();

        List<ScheduledTask> GetScheduledTasks();

        List<WindowsService> GetWindowsServices();

        EnvironmentVariable GetEnvironmentVariables();

        RegionSettings GetRegionSettings();

        List<SystemFolderInfo> GetSystemFolders();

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
        /// Takes a drive identifier as a string and answers with a bool.
        /// </summary>
        bool IsDriveSSD(string drive);
    }
}
