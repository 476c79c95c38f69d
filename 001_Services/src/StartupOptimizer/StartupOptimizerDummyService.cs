/*
 * Common base of the in-memory startup optimizer services that stand in for a real one while its
 * screen is built; each subclass keeps its own list of generated items.
 */
namespace Services.StartupOptimizer
{
    internal abstract class StartupOptimizerDummyService
    {
    }
}
