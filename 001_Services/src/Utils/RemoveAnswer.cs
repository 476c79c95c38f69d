/*
 * What remove.php answered when another computer was to be taken off an activation code.
 * ServerComputerList.ParseRemove maps each known phrase to one value; Offline, the default, stands
 * for no answer, an undecodable body or an unknown phrase, so nothing counts as removed.
 */
namespace Services.Utils
{
    public enum RemoveAnswer
    {
        Offline,
        Released,
        NotRegistered,
        NotAuthorized,
        InvalidCode,
        TryLater,
        ServerBusy
    }
}
