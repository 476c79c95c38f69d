/*
 * Adds ForceFreeUpdate, which returns a boolean, to the partial IUpdaterService interface.
 */
namespace Services.Interfaces
{
    public partial interface IUpdaterService
    {
        bool ForceFreeUpdate();
    }
}
