/*
 * Lists the possible outcomes of a shred: success, file missing, file in use, or another error.
 */
namespace Services.Models.FileShred
{
    public enum FileShredStatus
    {
        Success,
        FileNotFound,
        FileInUse,
        Error,
    }
}
