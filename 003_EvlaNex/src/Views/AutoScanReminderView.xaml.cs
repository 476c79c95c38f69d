using System.Windows;
using EvlaNex.ViewModels;
using FennoLin.Utils;

namespace EvlaNex.Views
{
    /// <summary>
    /// Shows the scheduled-scan reminder; placed in the desktop's bottom-right corner once loaded.
    /// </summary>
    public partial class AutoScanReminderView : Window
    {
        internal AutoScanReminderView(AutoScanReminderViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += (sender, e) => this.SetPositionToDesktopBottomRightCorner();
        }
    }
}
