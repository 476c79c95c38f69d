/*
 * Shows one popup window chosen by the command line. OnStartup parses the switch first, builds the
 * Autofac container only once a popup is named, then asks CreateWindow for the window, which
 * resolves view models and services from that container.
 */
using System;
using System.Windows;
using Autofac;
using EvlaNex.ViewModels;
using EvlaNex.Views;
using FennoLin.ViewModels.AppUpdate;
using Services.Interfaces;

namespace EvlaNex
{
    /// <summary>
    /// The popup program's start: the switch on the command line names the popup to show. An
    /// unknown or missing switch, or a popup that can't be made, ends the program; closing the
    /// popup ends it too.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                // Parse looks at every argument and takes the first known switch, so the split
                // pieces of an unquoted program path before it are skipped.
                var popup = StartSwitches.Parse(e.Args);
                if (popup == Popup.None)
                {
                    Shutdown();
                    return;
                }

                // The container is built only after a switch matched, so a run with no known
                // switch never builds it.
                var bootstrapper = new Bootstrapper();
                bootstrapper.Run();
                var window = CreateWindow(popup, e.Args, bootstrapper.Container);
                if (window == null)
                {
                    Shutdown();
                    return;
                }
                window.Show();
            }
            catch (Exception)
            {
                // An exception anywhere above, including a failed Resolve in CreateWindow, ends
                // the program here.
                Shutdown();
            }
        }

        private static Window CreateWindow(Popup popup, string[] args, IContainer container)
        {
            switch (popup)
            {
                case Popup.AppUninstalled:
                    return new AppUninstalledPopupView(container.Resolve<AppUinstalledPopupViewModel>());
                case Popup.ServiceInstalled:
                    // The new services come with the switch; the popup lists them.
                    var services = StartSwitches.NewServices(args);
                    // NewServices gives null when the --services value is missing or not Base64
                    // JSON; null or an empty list returns null, so OnStartup shuts down instead of
                    // showing an empty popup.
                    return services == null || services.Count == 0 ? null : new ServiceInstalledPopupView { DataContext = services };
                case Popup.AutoScanReminder:
                    return new AutoScanReminderView(container.Resolve<AutoScanReminderViewModel>());
                case Popup.SubscriptionExpired:
                    return new SubscriptionExpiredPopupView();
                case Popup.UnregisteredProduct:
                    return new UnregisteredProductPopupView();
                case Popup.FreeScanResults:
                    return new FreeScanResultsPopupView();
                case Popup.FreeWeeklyScan:
                    return new FreeWeeklyScanPopupView();
                case Popup.SmartScanResult:
                    return new SmartScanResultView();
                case Popup.UpdateFreeVersion:
                    return new UpdateFreeVersionPopupView(container.Resolve<AppUpdateFreeVersionPopupViewModel>(), container.Resolve<IPopupSourceService>());
                case Popup.OneTimeOffer:
                    return new OneTimeOfferPopupView();
            }
            // A Popup value with no case above, None included, gives no window.
            return null;
        }
    }
}
