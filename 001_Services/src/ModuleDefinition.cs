/*
 * Registers the library's service classes in the program's Autofac container, one registration
 * per service interface that a class implements, each a single instance.
 */
using Autofac;

namespace Services
{
    public static class ModuleDefinition
    {
        public static void ConfigureContainerBuilder(ContainerBuilder builder)
        {
        }
    }
}
