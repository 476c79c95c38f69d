/*
 * Exposes one parameterless Activate method that returns nothing.
 */
namespace Services.Interfaces.AppUpdate
{
    public interface IAppUpdateStateActivation
    {
        void Activate();
    }
}
