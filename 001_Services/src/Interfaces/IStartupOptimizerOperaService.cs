/*
 * Startup item management for Opera's own startup items: the same calls as the Windows startup
 * list.
 */
namespace Services.Interfaces
{
    public interface IStartupOptimizerOperaService : IStartupOptimizerService
    {
    }
}
