/*
 * Shows read-only details of one stored cookie session and lets the user ask to sign it out. When
 * the window loads, the session type text is chosen from IsInteractive, and the username and
 * organization title are copied in. The last request time is shown in local form, or as an
 * "unknown" text when LastRequest is null. The sign-out button closes the dialog with a true
 * result, and the caller reads that as the sign-out request.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using MahApps.Metro.IconPacks;

namespace FiscalPrinter
{
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public partial class CookieDetailsWindow : Window
    {
        private readonly CookieStore.CookieInfo _cookieInfo;

        public CookieDetailsWindow(CookieStore.CookieInfo cookieInfo)
        {
            _cookieInfo = cookieInfo;

            InitializeComponent();

            Title = L10N.UiText_AppTitle;
        }

        private void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            UIFlow.Current.BringWindowToTop(this);

            SessionTypeTextBlock.Text = _cookieInfo.IsInteractive
                ? L10N.UiText_SettingsCookieInteractiveSessionType
                : L10N.UiText_SettingsCookieDeviceSessionType;

            UsernameTextBlock.Text = _cookieInfo.Username;
            OrganizationTitleTextBlock.Text = _cookieInfo.OrganizationTitle;

            // LastRequest is nullable, so reading Value without this check would throw for a
            // session with no recorded request.
            LastRequestTimeStampTextBlock.Text = _cookieInfo.LastRequest != null
                ? L10N.Current.GetLocalizedDateTime(_cookieInfo.LastRequest.Value)
                : L10N.UiText_CookieDetailsUnknownInformation;

            // Focus starts on Cancel rather than on the sign-out button.
            CancelButton.Focus();
        }

        private void SignOutButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
