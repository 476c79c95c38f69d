/*
 * Popup code-behind that only moves the window to the desktop's bottom-right corner once loaded.
 * This class has no close handler.
 */
using System.Windows;
using FennoLin.Utils ;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for UnregisteredProductPopupView.xaml
    /// </summary>
    public partial class UnregisteredProductPopupView : Window
    {
        public UnregisteredProductPopupView()
        {
            InitializeComponent();
            Loaded += UnregisteredProductPopupView_Loaded;
        }

        private void UnregisteredProductPopupView_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
        }
    }
}
