/*
 * Configures the Autofac container for the Prism application: after the base registrations, it
 * adds single-instance logging and popup-source services, then lets ModuleDefinition add its own
 * registrations.
 */
using Autofac;
using Prism.Autofac;
using Services;
using Services.Infrastructure;
using Services.Interfaces;

namespace SydeFen
{
    internal class Bootstrapper : AutofacBootstrapper
    {
        #region Overrides of AutofacBootstrapper

        protected override void ConfigureContainerBuilder(ContainerBuilder builder)
        {
            base.ConfigureContainerBuilder(builder);

            builder.RegisterType<LoggerNLog>().As<ILog>().SingleInstance();
            builder.RegisterType<PopupSourceService>().As<IPopupSourceService>().SingleInstance();

            // Runs last, so any of its registrations for the same interfaces take precedence over
            // the earlier ones.
            ModuleDefinition.ConfigureContainerBuilder(builder);
        }

        #endregion
    }
}
