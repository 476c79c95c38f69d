/*
 * Result of shredding one file: success, not found, in use, or a general error.
 */
namespace Services.Models.FileShred
{
    public enum FileShredStatus { Success, FileNotFound, FileInUse, Error }
}
