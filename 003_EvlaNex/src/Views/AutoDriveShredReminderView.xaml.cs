using System.Windows;
using EvlaNex.ViewModels;
using FennoLin.Utils;

namespace EvlaNex.Views
{
    /// <summary>
    /// Shows the drive-shred reminder; placed in the desktop's bottom-right corner once loaded.
    /// </summary>
    public partial class AutoDriveShredReminderView : Window
    {
        internal AutoDriveShredReminderView(AutoDriveShredReminderViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += (sender, e) => this.SetPositionToDesktopBottomRightCorner();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
