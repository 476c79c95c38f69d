/*
 * Window placement shared by the popups: each one stands in the bottom-right corner of the
 * desktop's work area, above the taskbar.
 */
using System.Windows;

namespace FennoLin.Utils
{
    public static class WindowExtensions
    {
        /// <summary>
        /// Moves the window so that its bottom-right corner meets the work area's. Called once
        /// the window is loaded, when its rendered size is known.
        /// </summary>
        public static void SetPositionToDesktopBottomRightCorner(this Window window)
        {
            var area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth;
            window.Top = area.Bottom - window.ActualHeight;
        }
    }
}
