/*
 * A modal dialog that asks for a certificate password: the constructor keeps the certificate file
 * name it is given and uses the app title as its window title, loading focuses the password box,
 * and clicking OK or pressing Return in that box closes the dialog with a true result.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace FiscalPrinter
{
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public partial class CertificatePasswordWindow : Window
    {
        private readonly string _certificateFileName;

        public CertificatePasswordWindow(string certificateFileName)
        {
            _certificateFileName = certificateFileName;

            InitializeComponent();

            Title = L10N.UiText_AppTitle;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UIFlow.Current.BringWindowToTop(this);

            CertificatePasswordBox.Focus();
            DialogResult = null;
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it, and ShowDialog
            // then returns true to the caller.
            DialogResult = true;
        }

        private void CertificatePasswordBox_OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Return confirms here. Every other key falls through to the password box as
            // normal typing.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                DialogResult = true;
            }
        }
    }
}
