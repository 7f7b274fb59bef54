/*
 * Pre-stamping dialog that shows device details and offers a test stamp or a template
 * registration, each a JSON-RPC call authenticated with the stored device session cookie. With no
 * cookie, either action sets MustReAuthenticateDevice and closes the dialog with a false result.
 * Otherwise the form is disabled while BackgroundWork runs the call, and success closes the dialog
 * with a true result. A failure is kept in _lastError and shown in an error panel that fades out
 * after a timer. The panel can be replayed or copied, and the caller reads the public result
 * properties after the dialog closes.
 */
using System;
using System.Diagnostics;
using System.Media;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using D3.Client;
using Newtonsoft.Json.Linq;

namespace FiscalPrinter
{
    public partial class PreparationWindow
    {
        private readonly string _serverJsonRpcUrl;
        private readonly string _templateId;
        private readonly string _fileId;

        private Exception _lastError;

        /// <summary>
        /// Fires once after an error has been visible for its timeout to start the fade-out. It is
        /// paused while the mouse is over the error panel.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _errorTimeoutTimer;

        // Note: Can't use IsRunning because the moment it finishes sets that flag to false, we don't want the error disappearing right then
        //       but we want it to maximum have its full fade out time; hence we're nulling out the storyboard field in the Completed event handler
        private System.Windows.Media.Animation.Storyboard _errorFadeOutAnimation;

        /// <summary>
        /// Captured on load so EnableFormElements can restore it after the wait cursor.
        /// </summary>
        private Cursor _defaultCursor;

        public PreparationWindow(string deviceId, string operationMode, int currentTemplateCount, string templateId, string fileId, string serverUrlWithoutTrailingSlash, Exception priorError)
        {
            InitializeComponent();

            if (UIFlow.Current.IsSettingsWindowOpen)
            {
                SettingsButton.Visibility = Visibility.Collapsed;
            }

            Title = L10N.UiText_AppTitle;

            CopyErrorMessageToClipboard.Inlines.Clear();
            CopyErrorMessageToClipboard.Inlines.Add(L10N.UiText_CopyErrorDetails.ToString());

            DeviceIdTextBlock.Text = deviceId;
            OperationModeTextBlock.Text = operationMode;
            RegisteredTemplateCountTextBlock.Text = currentTemplateCount.ToString();
            AdditionalTemplatesBillingInfoTextBox.Visibility = Visibility.Hidden;
            // With zero templates the asterisk is Hidden, so it keeps its layout space, while the
            // billing text is Collapsed. Otherwise both are shown.
            if (currentTemplateCount == 0)
            {
                TemplateCountAsteriskLabel.Visibility = Visibility.Hidden;
                AdditionalTemplatesBillingInfoTextBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                TemplateCountAsteriskLabel.Visibility = Visibility.Visible;
                AdditionalTemplatesBillingInfoTextBox.Visibility = Visibility.Visible;
            }

            _templateId = templateId;
            _fileId = fileId;

            _lastError = priorError;
            // Expects the URL without a trailing slash; a trailing slash would produce a double
            // slash before json.rpc.
            _serverJsonRpcUrl = serverUrlWithoutTrailingSlash + "/json.rpc";

            _errorTimeoutTimer = new System.Windows.Threading.DispatcherTimer();
            _errorTimeoutTimer.Tick += ErrorTimeout_Tick;
        }

        private void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            _defaultCursor = Cursor ?? Cursors.Arrow;
            UIFlow.Current.BringWindowToTop(this); // In case it was launched from a thread, we need to bring it to top ourselves
            
            // Collapses the panel instantly, then shows any error passed in from the constructor.
            HideError(false);
            TryShowLastError();

            DialogResult = null; // Safe idempotent 'reset' when re-displaying dialog after re-auth and such
        }

        /// <summary>
        /// Has no change notification, so TryShowLastError refreshes the replay button's Visibility
        /// binding by hand.
        /// </summary>
        public Visibility LastErrorVisibility => _lastError != null ? Visibility.Visible : Visibility.Hidden;

        private void TryShowLastError()
        {
            if (_lastError != null)
            {
                var message = _lastError.Message?.Trim();

                // When the JSON-RPC error carries a string data payload, its translation replaces
                // the exception message.
                if (_lastError is JsonRpcException jsonRpcException && jsonRpcException.Error.Data?.Type == JTokenType.String)
                {
                    message = L10N.TranslateDynamicErrorMessage((string) jsonRpcException.Error.Data);
                }

                ShowErrorWithTimeout(message, 3);

                ReplayLastErrorButton.GetBindingExpression(VisibilityProperty)?.UpdateTarget(); // Make sure the button is also displayed
            }
        }

        private void HideError(bool animate)
        {
            if (animate)
            {
                _errorFadeOutAnimation?.Stop();

                // FillBehavior.Stop lets Opacity fall back to its base value once the fade ends.
                // The Completed handler then collapses the panel so it does not pop back into
                // view.
                var animation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 1.0,
                    To = 0.0,
                    FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
                    BeginTime = TimeSpan.Zero,
                    Duration = new Duration(TimeSpan.FromSeconds(0.8)),
                };

                var storyboard = new System.Windows.Media.Animation.Storyboard();
                storyboard.Children.Add(animation);
                System.Windows.Media.Animation.Storyboard.SetTarget(animation, ErrorPanel);
                System.Windows.Media.Animation.Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));
                storyboard.Completed += (sender, args) =>
                {
                    ErrorPanel.Visibility = Visibility.Collapsed;
                    _errorFadeOutAnimation = null;
                };
                storyboard.Begin();
                _errorFadeOutAnimation = storyboard;
            }
            else
            {
                ErrorPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowErrorWithTimeout(string message, int seconds)
        {
            // Cancels any fade and pending timeout, so a new error always gets its full visible
            // time at full opacity.
            _errorFadeOutAnimation?.Stop();

            _errorTimeoutTimer.Stop();

            ErrorTextBlock.Text = message;
            ErrorPanel.Opacity = 1.0;
            ErrorPanel.Visibility = Visibility.Visible;

            // A value of zero or less leaves the error shown until something else hides it.
            if (seconds > 0)
            {
                _errorTimeoutTimer.Interval = TimeSpan.FromSeconds(seconds);
                _errorTimeoutTimer.Start();
            }

            SystemSounds.Hand.Play();
        }

        private void ErrorTimeout_Tick(object sender, EventArgs e)
        {
            var timer = (System.Windows.Threading.DispatcherTimer) sender;
            // DispatcherTimer repeats by default, so it is stopped to make the fade run once.
            timer.Stop();

            HideError(true);
        }

        private void ErrorPanel_OnMouseEnter(object sender, MouseEventArgs e)
        {
            _errorTimeoutTimer.Stop();
        }

        private void ErrorPanel_OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Restarts the countdown from zero, so leaving the panel grants the full interval
            // again.
            _errorTimeoutTimer.Start();
        }

        /// <summary>
        /// Outcome flags and result, read by the caller after ShowDialog returns.
        /// </summary>
        public bool TestedStamping { get; private set; }
        public bool RegisteredTemplate { get; private set; }
        public FiscalStampingResult TestStampingResult { get; private set; }
        public bool MustReAuthenticateDevice { get; private set; }

        private async void TestStampButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Without a session cookie no request is made. The caller only sees
            // MustReAuthenticateDevice and a false result.
            var cookieInfo = CookieStore.Instance.FindDeviceSessionCookie();
            if (cookieInfo == null)
            {
                MustReAuthenticateDevice = true;
                DialogResult = false; // Close
                return;
            }

            var settings = Settings.Current;
            var deviceId = settings.DeviceId;

            // Set before the request, so it stays true even when the stamping fails.
            TestedStamping = true;

            try
            {
                DisableFormElementsDuringRemoteRequest();
                try
                {
                    // The lambda records the request time on the shared cookie entry and sends
                    // that cookie with a fresh client for each attempt.
                    TestStampingResult = await BackgroundWork.ExecuteAsync(this, L10N.UiText_ContactingWebServiceTitle, L10N.UiText_PleaseWaitAMoment, settings.GetLocalizedInfoHeader(), async () =>
                    {
                        cookieInfo.LastRequest = DateTime.UtcNow;

                        var d3Client = new JsonRpcClient(_serverJsonRpcUrl);
                        d3Client[cookieInfo.Cookie.Name] = cookieInfo.Cookie;

                        return await OptimisticFiscalStamping.ExecuteAsync(d3Client, settings, deviceId, _fileId, _templateId);
                    });
                }
                finally
                {
                    // Re-enables the form whether the call succeeded or threw; an exception still
                    // reaches the outer catch.
                    EnableFormElements();
                }

                // Reached only on success. Setting DialogResult closes the dialog.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Kept so the replay and copy buttons can show it again later.
                _lastError = ex;
                TryShowLastError();
            }
        }

        private async void RegisterTemplateButton_Click(object sender, RoutedEventArgs e)
        {
            var cookieInfo = CookieStore.Instance.FindDeviceSessionCookie();
            if (cookieInfo == null)
            {
                MustReAuthenticateDevice = true;
                DialogResult = false; // Close
                return;
            }

            // Set before the call, so it is true even if registration fails.
            RegisteredTemplate = true;

            try
            {
                DisableFormElementsDuringRemoteRequest();
                try
                {
                    await BackgroundWork.ExecuteAsync(this, L10N.UiText_ContactingWebServiceTitle, L10N.UiText_PleaseWaitAMoment, Settings.Current.GetLocalizedInfoHeader(), async () =>
                    {
                        cookieInfo.LastRequest = DateTime.UtcNow;

                        var d3Client = new JsonRpcClient(_serverJsonRpcUrl);
                        d3Client[cookieInfo.Cookie.Name] = cookieInfo.Cookie;

                        // The returned value is ignored by the click handler. Only success or an
                        // exception matters.
                        return d3Client.CallSingle("Extension.Execute", new System.Collections.Generic.Dictionary<string, object> {{"extension", "FiskalizujOnline.RegisterTemplate"}, {"args", new System.Collections.Generic.Dictionary<string, object> {{"FileId", _fileId}}}});
                    });
                }
                finally
                {
                    EnableFormElements();
                }

                DialogResult = true;
            }
            catch (Exception ex)
            {
                _lastError = ex;
                TryShowLastError();
            }
        }

        private void DisableFormElementsDuringRemoteRequest()
        {
            TestStampButton.IsEnabled = false;
            RegisterTemplateButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            Cursor = Cursors.Wait;
        }

        private void EnableFormElements()
        {
            TestStampButton.IsEnabled = true;
            RegisterTemplateButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
            Cursor = _defaultCursor;
        }

        private void ReplayLastErrorButton_OnClick(object sender, RoutedEventArgs e)
        {
            TryShowLastError();
        }

        private async void SettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            var result = await App.ShowSettingsAsync(this, null, validatePrerequisites: false, openOnlyIfInvalid: false);
            // Only a result of 0 refreshes the displayed operation mode, translated from the
            // current settings.
            if (result == 0)
            {
                OperationModeTextBlock.Text = L10N.TranslateString(Settings.Current.DeviceOperationMode, StringComparison.OrdinalIgnoreCase);
            }
        }

        private void CopyErrorMessageToClipboard_OnClick(object sender, RoutedEventArgs e)
        {
            var text = ErrorTextBlock.Text;

            // The stack trace is appended only while the panel shows the last error's own trimmed
            // message. A translated JSON-RPC message differs from Message, so it is copied alone.
            if (_lastError != null && text == _lastError.Message?.Trim())
            {
                Clipboard.SetText(text + _lastError.StackTrace);
            }
            else
            {
                Clipboard.SetText(text);
            }
        }
    }
}
