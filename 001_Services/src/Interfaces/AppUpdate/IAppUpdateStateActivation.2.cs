/*
 * Declares a single Activate call for an app update state.
 */
namespace Services.Interfaces.AppUpdate
{
    public interface IAppUpdateStateActivation
    {
        void Activate();
    }
}
