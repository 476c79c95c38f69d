/*
 * Kinds of fix offered for missing DLLs, from runtime redistributables to repairs.
 */
namespace Services.MissingDlls
{
    public enum DllFixKind
    {
        VcRedist2015_2022, VcRedist2013, VcRedist2012, VcRedist2010, VcRedist2008, VcRedist2005, DirectX, DotNet,
        WindowsRepair, ProgramRepair
    }
}
