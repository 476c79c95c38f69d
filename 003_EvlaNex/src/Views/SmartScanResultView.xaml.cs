/*
 * A result popup that sits in the desktop's bottom-right corner and fades out on its own. After a
 * 10-second wait from loading, or from the pointer leaving, opacity animates from 1 to 0 over 5
 * seconds, then the window closes 2 seconds later. Entering or moving over the window stops the
 * fade.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Windows.Input;
using FennoLin.Utils;

namespace EvlaNex.Views
{
    /// <summary>
    /// Interaction logic for SmartScanResultView.xaml
    /// </summary>
    public partial class SmartScanResultView : Window
    {
        private Storyboard storyboard = null;

        public SmartScanResultView()
        {
            InitializeComponent();

            DoubleAnimation da = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(5)
            };

            Storyboard.SetTarget(da, this);
            Storyboard.SetTargetProperty(da, new PropertyPath(OpacityProperty));

            storyboard = new Storyboard();
            storyboard.Completed += Storyboard_Completed;

            storyboard.Children.Add(da);

            Loaded += OnLoad;
            MouseEnter += OnMouseEnter;
            // Mouse movement reuses the enter handler, so any motion over the window cancels a
            // running fade.
            MouseMove += OnMouseEnter;
            MouseLeave += OnMouseLeave;
        }

        private async void OnMouseLeave(object sender, MouseEventArgs e)
        {
            await Task.Delay(10000);
            // The pointer is checked again after the wait, so if it has returned, no fade starts.
            if (!IsMouseOver)
                storyboard.Begin();
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Stopping the storyboard clears the animated value, restoring full opacity.
            storyboard.Stop();
        }

        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            this.SetPositionToDesktopBottomRightCorner();
            await Task.Delay(10000);
            if (!IsMouseOver)
                storyboard.Begin();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void Storyboard_Completed(object sender, EventArgs e)
        {
            // Reached only when the fade finishes uninterrupted; the extra 2-second wait comes
            // before the close.
            await Task.Delay(2000);
            Close();
        }
    }
}
