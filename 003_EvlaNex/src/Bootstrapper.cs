using Autofac;
using Prism.Autofac;
using Services;
using Services.Infrastructure;
using Services.Interfaces;
using EvlaNex.ViewModels;
using FennoLin.ViewModels.AppUpdate;

namespace EvlaNex
{
    /// <summary>
    /// Container of the popup program: the same registrations as the service's (ILog,
    /// IPopupSourceService, then ModuleDefinition), plus the view models of the popups it shows.
    /// </summary>
    internal class Bootstrapper : AutofacBootstrapper
    {
        protected override void ConfigureContainerBuilder(ContainerBuilder builder)
        {
            base.ConfigureContainerBuilder(builder);

            builder.RegisterType<LoggerNLog>().As<ILog>().SingleInstance();
            builder.RegisterType<PopupSourceService>().As<IPopupSourceService>().SingleInstance();

            ModuleDefinition.ConfigureContainerBuilder(builder);

            builder.RegisterType<AppUinstalledPopupViewModel>();
            builder.RegisterType<AutoScanReminderViewModel>();
            builder.RegisterType<AppUpdateFreeVersionPopupViewModel>();
        }
    }
}
