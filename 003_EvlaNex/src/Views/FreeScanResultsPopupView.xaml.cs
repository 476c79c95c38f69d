/*
 * Window code-behind whose only behaviour is to move the window to the desktop's bottom-right
 * corner once it has loaded.
 */
using System.Windows;
using FennoLin.Utils ;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for FreeScanResultsPopupView.xaml
    /// </summary>
    public partial class FreeScanResultsPopupView : Window
    {
        public FreeScanResultsPopupView()
        {
            InitializeComponent();
            Loaded += FreeScanResultsPopupView_Loaded;
        }

        private void FreeScanResultsPopupView_Loaded(object sender, RoutedEventArgs e)
        {
            // Positioning waits for Loaded rather than running in the constructor.
            this.SetPositionToDesktopBottomRightCorner();
        }
    }
}
