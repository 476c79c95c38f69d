/*
 * Event data for duplicate-file scan progress.
 */
using System;

namespace Services.DuplicateFileScan
{
	public class DuplicateFileScanProgessEventArgs : EventArgs
	{
	}
}
