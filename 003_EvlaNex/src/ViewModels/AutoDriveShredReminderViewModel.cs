/*
 * Backs a reminder that offers a drive shred. Its one command starts the main application file
 * from this program's folder with the /shred argument and then shuts this application down.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Prism.Commands;
using System.Windows.Input;
using Prism.Mvvm;
using System.Diagnostics;
using Services.Utils;
using Services.Definitions;

namespace EvlaNex.ViewModels
{
    class AutoDriveShredReminderViewModel : BindableBase
    {
        DelegateCommand _startShredCommand;

        public ICommand StartShredCommand
        {
            get
            {
                // The command is created on first access and reused after that.
                // CanExecuteStartTuneupCommand always returns true, so the command is never
                // disabled.
                return _startShredCommand ?? (_startShredCommand = new DelegateCommand(ExecuteStartTuneupCommand, CanExecuteStartTuneupCommand));
            }
        }

        private void ExecuteStartTuneupCommand()
        {
            var processStartInfo = new ProcessStartInfo(FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName), "/shred");

            try
            {
                // A Win32Exception is ignored and shutdown still runs. Other exceptions are
                // rethrown and skip the shutdown.
                Process.Start(processStartInfo);
            }
            catch (Win32Exception)
            {
                //This means that privilege could not be elevated
            }
            catch (Exception)
            {
                throw;
            }

            Application.Current.Shutdown();
        }

        bool CanExecuteStartTuneupCommand()
        {
            return true;
        }
    }
}
