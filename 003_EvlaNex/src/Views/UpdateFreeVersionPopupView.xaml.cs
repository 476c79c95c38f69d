/*
 * Update popup that takes its view model by injection. Before binding, it sets the view model's
 * UrlSource from the popup source service. On load, it moves the window to the desktop's
 * bottom-right corner and activates it.
 */
using System.Windows;
using FennoLin.Utils;
using Services.Interfaces;
using FennoLin.ViewModels.AppUpdate;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for UpdateFreeVersionPopupView.xaml
    /// </summary>
    public partial class UpdateFreeVersionPopupView : Window
    {
        public UpdateFreeVersionPopupView(AppUpdateFreeVersionPopupViewModel viewModel,IPopupSourceService popupSourceService)
        {
            InitializeComponent();

            // UrlSource is "notification2" for the second update-available popup and
            // "notification1" otherwise. It is set before DataContext, so bindings see it from the
            // start.
            if(popupSourceService.IsSecondUpdateAvailablePopup)
              viewModel.UrlSource = "notification2";
            else
               viewModel.UrlSource = "notification1";

            DataContext = viewModel;
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
            // Activate brings the window to the foreground after positioning.
            Activate();
        }
    }
}
