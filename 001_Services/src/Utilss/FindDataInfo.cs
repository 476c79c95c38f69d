/*
 * One file found by a duplicate-file scan.
 */
namespace Services.Utilss
{
    public class FindDataInfo
    {
    }
}
