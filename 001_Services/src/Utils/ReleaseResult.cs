/*
 * How releasing this computer's seat on the host went. ThisPcRemoval removes the local license only
 * after a release that is neither Failed nor NotSupportedByServer. Failed is the default, so a
 * result nobody set never leads to the local license being removed.
 */
namespace Services.Utils
{
    public enum ReleaseResult
    {
        Failed,                 // no usable answer from the host: the seat is untouched
        NotSupportedByServer,   // the host does not offer releasing a seat
        Released                // the host freed this computer's seat
    }
}
