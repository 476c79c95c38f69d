/*
 * Event data for the removal of duplicate files.
 */
using System;

namespace Services.DuplicateFileScan
{
	public class DuplicateFileCleanProgessEventArgs : EventArgs
	{
	}
}
