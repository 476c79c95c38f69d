/*
 * Event data for app-scan progress: the event type, a progress value, the application and scan
 * area being processed, and a list of fixes. All of it is set once in the constructor and exposed
 * read-only.
 */
using System;
using System.Collections.Generic;

namespace Services.AppScanner
{
	public class AppScanProgressEventArgs : EventArgs
	{
		public AppScanProgressEventArgs(AppScanProgressEventTpye type, float progress, string appName, string area, List<Interfaces.IFix> errors)
		{
			_type = type;
			_progress = progress;
			_appName = appName;
			_area = area;
			// Only the reference is stored, so Errors returns the caller's own list and later
			// changes to it show through.
			_errors = errors;
		}

		private AppScanProgressEventTpye _type;
		private float _progress;
		private string _appName;
		private string _area;
		private List<Interfaces.IFix> _errors;

		public AppScanProgressEventTpye Type
		{
			get { return _type; }
		}

		public float Progress
		{
			get { return _progress; }
		}

		public string ScanArea
		{
			get { return _area; }
		}

		public string Application
		{
			get { return _appName; }
		}

		public List<Interfaces.IFix> Errors
		{
			get { return _errors; }
		}
	}
}
