/*
 * Values match the DIGCF constants named beside them and combine as flags, so Present | AllClasses
 * is 0x6.
 */
using System;

namespace Services.DriversUpdater
{
	[Flags]
	public enum DeviceFiter
	{
		Default = 0x00000001, // DIGCF_DEFAULT
		Present = 0x00000002, // DIGCF_PRESENT
		AllClasses = 0x00000004, // DIGCF_ALLCLASSES
		Profile = 0x00000008, // DIGCF_PROFILE
		DeviceInterface = 0x00000010 // DIGCF_DEVICEINTERFACE
	}
}
