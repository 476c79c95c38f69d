/*
 * Values follow the processor architecture codes named beside them, so X64 is 9 and Unknown is
 * 0xFFFF.
 */
namespace Services.HardwareMonitor
{
    public enum ProcessorArchitecture
    {
        X86 = 0,        // PROCESSOR_ARCHITECTURE_INTEL
        X64 = 9,        // PROCESSOR_ARCHITECTURE_AMD64
        Arm = 5,        // PROCESSOR_ARCHITECTURE_ARM
        Itanium = 6,    // PROCESSOR_ARCHITECTURE_IA64
        Unknown = 0xFFFF // PROCESSOR_ARCHITECTURE_UNKNOWN
    }
}
