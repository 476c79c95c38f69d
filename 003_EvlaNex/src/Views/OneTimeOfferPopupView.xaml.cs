/*
 * Popup code-behind that moves itself to the desktop's bottom-right corner once loaded. Its button
 * handler closes the window.
 */
using System.Windows;
using FennoLin.Utils ;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for OneTimeOfferPopupView.xaml
    /// </summary>
    public partial class OneTimeOfferPopupView : Window
    {
        public OneTimeOfferPopupView()
        {
            InitializeComponent();
            Loaded += SubscriptionExpiredPopupView_Loaded;
        }

        private void SubscriptionExpiredPopupView_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded, when the window's size is known.
            this.SetPositionToDesktopBottomRightCorner();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
