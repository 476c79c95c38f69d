/*
 * Adds nothing to ReminderViewModel: it only passes the reminder service, logger and popup source
 * service to the base constructor.
 */
using System.Windows;
using Prism.Commands;
using Services;
using Prism.Mvvm;
using Services.Interfaces;



namespace EvlaNex.ViewModels
{
    internal class AutoScanReminderViewModel : ReminderViewModel
    {
        public AutoScanReminderViewModel(IReminderService reminderService, ILog logger,IPopupSourceService popupSourceService)  : base(reminderService, logger, popupSourceService)
        {
        }
    }
}
