/*
 * Registers the library's service classes in the program's Autofac container, one registration
 * per service interface that a class implements, each a single instance.
 */
using Autofac;
using Services.Antispyware;
using Services.AppScanner;
using Services.AppUpdate;
using Services.BackgroundApps;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.IPC;
using Services.Interfaces.AppScanner;
using Services.Interfaces.IPC;
using Services.Interfaces.SoftwareUpdater;
using Services.Interfaces.Uninstaller;
using Services.Interfaces.Utils;
using Services.Localization;
using Services.Modes;
using Services.Reminders.Impl;
using Services.RegistryBackup;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using Services.Scanners;
using Services.Settings;
using Services.SoftwareUpdater;
using Services.Uninstaller;
using Services.Utils;

namespace Services
{
    /// <summary>
    /// Holds no state; its one method only adds registrations, and nothing is built until the
    /// container is built and a service is first resolved.
    /// </summary>
    public static class ModuleDefinition
    {
        /// <summary>
        /// Must run on the builder before Build is called. Each service here is registered once, so
        /// the order of the lines does not decide which class a resolve returns. SingleInstance
        /// builds each class once per container, on its first resolve, and every later resolve from
        /// any thread gets that same object, so whatever it keeps in fields is shared by all its
        /// users.
        /// </summary>
        public static void ConfigureContainerBuilder(ContainerBuilder builder)
        {
            builder.RegisterType<AppDataFolderUtils>().As<IAppDataFolderUtils>().SingleInstance();
            builder.RegisterType<AppCleanerRepository>().As<IAppCleanerRepository>().SingleInstance();
            builder.RegisterType<CleanHistroyRepository>().As<ICleanHistroyRepository>().SingleInstance();
            builder.RegisterType<CookieExclusionListService>().As<ICookieExclusionListService>().SingleInstance();
            // One object answers both interfaces: resolving IFileHashLookupSessionSource returns
            // the same FileSpywareDefinitionRepository as resolving
            // IFileSpywareDefinitionRepository, so state loaded through one is seen through the
            // other.
            builder.RegisterType<FileSpywareDefinitionRepository>().As<IFileSpywareDefinitionRepository>().As<IFileHashLookupSessionSource>().SingleInstance();
            builder.RegisterType<FileSpywareScannerFactory>().As<IFileSpywareScannerFactory>().SingleInstance();
            builder.RegisterType<FileSpywareFixer>().As<IFileSpywareFixer>().SingleInstance();
            builder.RegisterType<StartupOptimizerFilesRepository>().As<IStartupOptimizerFilesRepository>().SingleInstance();
            builder.RegisterType<TrackingCookieRepository>().As<ITrackingCookieRepository>().SingleInstance();
            builder.RegisterType<DatabaseUpdateService>().As<IDatabaseUpdateService>().SingleInstance();
            builder.RegisterType<AppUpdateEngine>().As<IAppUpdateEngine>().SingleInstance();
            // Likewise, one AppUpdateService backs both IAppUpdateService and
            // IAppUpdateStateService.
            builder.RegisterType<AppUpdateService>().As<IAppUpdateService>().As<IAppUpdateStateService>().SingleInstance();
            builder.RegisterType<SoftwareUpdaterService>().As<ISoftwareUpdaterService>().SingleInstance();
            builder.RegisterType<ScannerSettings>().As<IScannerSettings>().SingleInstance();
            builder.RegisterType<ApplicationSettings>().As<IApplicationSettings>().SingleInstance();
            builder.RegisterType<ScanningService>().As<IScanningService>().SingleInstance();
            builder.RegisterType<StatisticsEngine>().As<IStatisticsEngine>().SingleInstance();
            builder.RegisterType<RegistryLanguageSetting>().As<ILanguageSetting>().SingleInstance();
            builder.RegisterType<UninstallerService>().As<IUninstallerService>().SingleInstance();
            builder.RegisterType<UninstallerReportService>().As<IUninstallerReportService>().SingleInstance();
            builder.RegisterType<IpcService>().As<IIpcService>().SingleInstance();
            // AsSelf registers by concrete class, so these three are asked for as
            // BackgroundAppsService, AutoSleep and ModesService, not through an interface.
            // ModesService.RestoreLeftovers creates its own BackgroundAppsService with new, and
            // that object is separate from this single one.
            builder.RegisterType<BackgroundAppsService>().AsSelf().SingleInstance();
            builder.RegisterType<AutoSleep>().AsSelf().SingleInstance();
            builder.RegisterType<ModesService>().AsSelf().SingleInstance();
            builder.RegisterType<AppScannerService>().As<IAppScannerService>().SingleInstance();
            builder.RegisterType<ReminderService>().As<IReminderService>().SingleInstance();
            // A delegate registration: RulesEngine.Loaded() runs when IRulesEngine is first
            // resolved and its result is kept for later resolves; if it throws, that resolve
            // throws too.
            builder.Register(c => RulesEngine.Loaded()).As<IRulesEngine>().SingleInstance();
            builder.RegisterType<RegistryScanner>().As<IRegistryScanner>().SingleInstance();
            builder.RegisterType<RegistryBackupService>().As<IRegistryBackupService>().SingleInstance();
        }
    }
}
