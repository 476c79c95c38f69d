using System;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services;
using Services.Interfaces;

namespace EvlaNex.ViewModels
{
    /// <summary>
    /// Base of the reminder popups that the scheduled tasks open: Scan now hands the scan to the
    /// main application, Later closes the popup, and Don't remind me switches the popup reminders
    /// off. Every choice ends the popup.
    /// </summary>
    public class ReminderViewModel : BindableBase
    {
        protected readonly IReminderService _reminderService;
        protected readonly ILog _logger;
        protected readonly IPopupSourceService _popupSourceService;

        public ReminderViewModel(IReminderService reminderService, ILog logger, IPopupSourceService popupSourceService)
        {
            _reminderService = reminderService;
            _logger = logger;
            _popupSourceService = popupSourceService;

            ScanNowCommand = new DelegateCommand(ExecuteScanNow);
            LaterCommand = new DelegateCommand(() => Application.Current.Shutdown());
            DisableRemindersCommand = new DelegateCommand(ExecuteDisableReminders);
        }

        public ICommand ScanNowCommand { get; private set; }
        public ICommand LaterCommand { get; private set; }
        public ICommand DisableRemindersCommand { get; private set; }

        void ExecuteScanNow()
        {
            MainProgram.StartAndShutdown("/startscan");
        }

        void ExecuteDisableReminders()
        {
            _reminderService.DisablePopupReminders();
            Application.Current.Shutdown();
        }
    }
}
