/*
 * Popup code-behind that moves the window to the desktop's bottom-right corner on load. A button
 * handler closes it.
 */
using System.Windows;
using FennoLin.Utils;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for ServiceInstalledPopupView.xaml
    /// </summary>
    public partial class ServiceInstalledPopupView : Window
    {
        public ServiceInstalledPopupView()
        {
            InitializeComponent();
            Loaded += OnLoad;
        }

        /// <summary>
        /// Marked async but awaits nothing, so it runs synchronously.
        /// </summary>
        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
