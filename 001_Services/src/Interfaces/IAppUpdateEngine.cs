/*
 * Compares CurrentVersion with the latest version, downloads with a progress callback, then
 * installs, optionally starting the app afterwards.
 */
using System;
using System.Threading.Tasks;

namespace Services.Interfaces
{
	public interface IAppUpdateEngine
	{
		Version CurrentVersion { get; }
		Task<Version> GetLatestVersionAsync();
		Version GetLatestVersion();
		Task<bool> DownloadUpdateAsync(Action<double> progress);
		void InstallUpdate(bool startAfterInstall);
	}
}
