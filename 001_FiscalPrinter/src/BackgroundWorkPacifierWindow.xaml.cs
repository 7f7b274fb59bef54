/*
 * Shows a window during background work that the user cannot close. On load it strips the system
 * menu from the native window style, which removes the close button. The Closing handler cancels
 * every close until CloseDeliberately sets its flag and closes the window itself.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace FiscalPrinter
{
    public partial class BackgroundWorkPacifierWindow
    {
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;
        private bool _deliberatelyClosing = false;
        
        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        public BackgroundWorkPacifierWindow()
        {
            InitializeComponent();

            Title = L10N.UiText_AppTitle;
        }

        private void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Remove the title bar close button (X)
            var hwnd = new WindowInteropHelper(this).Handle;
            // Reads the current style and clears only the WS_SYSMENU bit, keeping all other style
            // bits. The native handle is needed here, which is why this runs on load.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
            
            UIFlow.Current.BringWindowToTop(this); // In case it was launched from a thread, we need to bring it to top ourselves
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_deliberatelyClosing)
            {
                e.Cancel = true;
            }
        }
        
        public void CloseDeliberately()
        {
            // The flag must be set before Close, since the Closing handler checks it and cancels
            // any other close.
            _deliberatelyClosing = true;
            Close();
        }
    }
}
