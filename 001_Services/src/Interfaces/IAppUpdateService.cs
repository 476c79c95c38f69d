/*
 * Pushes AppUpdateState changes to observers and exposes the running version.
 */
using Services.AppUpdate;
using System;

namespace Services.Interfaces
{
	public interface IAppUpdateService : IObservable<AppUpdateState>
	{
		/// <summary>Version of the running executable.</summary>
		Version RunningVersion { get; }
	}
}
