/*
 * Process seam for browsers: Find matches names to processes, and each pid can then be asked to
 * close, checked, or killed.
 */
using System;
using System.Collections.Generic;

namespace Services.Cleaning
{
	public interface IBrowserProcesses
	{
		List<BrowserProcess> Find(IEnumerable<string> names);
		void AskToClose(int pid);
		bool IsRunning(int pid);
		void Kill(int pid);
		void Sleep(TimeSpan t);
	}
}
