/*
 * Managed layout of the Win32 SYSTEM_INFO structure. The fields must stay in this order, and the
 * IntPtr fields make its size differ between 32-bit and 64-bit processes.
 */
using System;
using System.Runtime.InteropServices;

namespace Services.HardwareMonitor
{
	[StructLayout(LayoutKind.Sequential)]
	public struct SYSTEM_INFO
	{
		public ProcessorArchitecture ProcessorArchitecture;
		public UInt32 PageSize;
		public IntPtr MinimumApplicationAddress;
		public IntPtr MaximumApplicationAddress;
		public IntPtr ActiveProcessorMask;
		public UInt32 NumberOfProcessors;
		public UInt32 ProcessorType;
		public UInt32 AllocationGranularity;
		public UInt16 ProcessorLevel;
		public UInt16 ProcessorRevision;
	}
}
