using System;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using EvlaNex;

namespace FennoLin.ViewModels.AppUpdate
{
    /// <summary>
    /// The free version's update popup: Update hands the update to the main application, telling it
    /// which notification the user came from (UrlSource, notification1 or notification2).
    /// </summary>
    public class AppUpdateFreeVersionPopupViewModel : BindableBase
    {
        string urlSource;

        public AppUpdateFreeVersionPopupViewModel()
        {
            UpdateCommand = new DelegateCommand(ExecuteUpdate);
        }

        public string UrlSource
        {
            set
            {
                SetProperty(ref urlSource, value);
            }
            get
            {
                return urlSource;
            }
        }

        public ICommand UpdateCommand { get; private set; }

        void ExecuteUpdate()
        {
            MainProgram.StartAndShutdown("/checkforupdates --popup " + UrlSource);
        }
    }
}
