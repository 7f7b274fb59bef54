/*
 * Runs the settings dialog of the printing client. It shows and edits the service URL, the
 * physical printer, the linked device and its operation mode, certificate upload and update
 * options, and writes chosen keys back to the config file. The constructor pushes a copy of
 * Settings. OK saves the copy and pops it with true; any other close pops it with false. Remote
 * actions (link, verify, forget, IMEI, certificate) each go through AuthenticatedWorkHelper and
 * BackgroundWork to the URL plus "/json.rpc", with the form disabled meanwhile and failures routed
 * through _lastError to the header banner. A file watcher flags outside edits of app-config.json,
 * and the window pauses it around its own saves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using D3.Client;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xceed.Wpf.Toolkit;

namespace FiscalPrinter
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Device id for which the latest background IMEI lookup was started;
        /// UpdateImeiOfCurrentDevice applies a result only while this still equals the active
        /// device.
        /// </summary>
        private string _lastRefreshedDeviceId = null;
        /// <summary>
        /// IMEI cache keyed by device id, ignoring case, written both from the UI thread and from
        /// the background lookup task. A value is an IMEI string, null after a failed lookup, or
        /// the sentinel below.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _deviceImeis = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stored while a lookup is running; it is not a string, so UpdateImeiOfCurrentDevice
        /// leaves the text box empty when it finds it.
        /// </summary>
        private readonly object _deviceImeiIsBeingVerifiedSentinel = new object();

        /// <summary>
        /// Error shown by TryShowLastError and copied with its stack trace by the copy link; each
        /// failing operation replaces it.
        /// </summary>
        private Exception _lastError          = null;
        /// <summary>
        /// True runs the full prerequisite check on open, reload and OK and skips the update check
        /// on load; false checks only the printer association.
        /// </summary>
        private readonly bool _insistOnValidPrerequisites = false;
        /// <summary>
        /// One-shot timer for the header banner: each show restarts it and its tick stops it, then
        /// fades the banner.
        /// </summary>
        private readonly DispatcherTimer _headerMessageTimeoutTimer = null;
        /// <summary>
        /// Running banner fade, kept so a new message can stop it before its Completed handler
        /// hides the panel.
        /// </summary>
        private Storyboard _headerMessageFadeOutAnimation = null;
        /// <summary>
        /// Shared by both check marks, so starting either check mark stops whichever fade is
        /// running.
        /// </summary>
        private Storyboard _checkmarkFadeOutAnimation = null;

        private Cursor _defaultCursor = null;

        /// <summary>
        /// Printer picked in this window; loaded from settings by UpdateFormFromSettings and
        /// written to settings only on OK, and only when non-empty.
        /// </summary>
        private string _selectedPrinter = null;

        /// <summary>
        /// Index into Settings.Current.AvailableDeviceIds of the device on screen, or -1 for none;
        /// ActiveDeviceId and all device-related enable properties derive from it.
        /// </summary>
        private int    _activeDeviceIdx = -1;

        /// <summary>
        /// Cleared while a remote request runs, which makes every binding-based enable property
        /// below return false.
        /// </summary>
        private bool _isFormEnabled = true;

        /// <summary>
        /// Created in Window_OnLoaded; DisableConfigWatcher and EnableConfigWatcher use it without
        /// a null check, so they need the window to have loaded.
        /// </summary>
        private System.IO.FileSystemWatcher _watcher = null;

        /// <summary>
        /// Set when the window closes so the background update thread does not post a notification
        /// to it.
        /// </summary>
        private bool _closed = false;

        /// <summary>
        /// Prepares state before the window is shown; the prerequisite error stored here is only
        /// displayed later, by UpdateFormFromSettings during load.
        /// </summary>
        public SettingsWindow(Exception priorError, bool insistOnValidPrerequisites)
        {
            InitializeComponent();

            // Cleared again in Window_Closing.
            UIFlow.Current.IsSettingsWindowOpen = true;
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            Title = L10N.UiText_AppTitle + $" - v{v.Major}.{v.Minor}.{v.Build}";

            CopyErrorMessageToClipboard.Inlines.Clear();
            CopyErrorMessageToClipboard.Inlines.Add(L10N.UiText_CopyErrorDetails.ToString());

            _lastError = priorError;

            _insistOnValidPrerequisites = insistOnValidPrerequisites;
            _headerMessageTimeoutTimer = new DispatcherTimer();
            _headerMessageTimeoutTimer.Tick += HeaderMessageTimeout_Tick;

            // Indicators start hidden; the banner, watcher, update check and form values take over
            // in Window_OnLoaded.
            ConfigurationChangedBorder.Visibility = Visibility.Hidden;
            VerificationCheckMark.Visibility = Visibility.Hidden;
            UploadCheckMark.Visibility = Visibility.Hidden;
            DebugFxTab.Visibility = Visibility.Collapsed;
            DevicesChangingToolbar.Visibility = Visibility.Collapsed;
            DeviceImeiCheckingLabel.Visibility = Visibility.Hidden;

            UpdateNotificationPanel.Visibility = Visibility.Collapsed;

            DDDPrinterAssociationWarningImage.Visibility = Visibility.Collapsed;

            // ValidateDDDPrinterAssociation can make the warning image visible, so this must come
            // after the image is collapsed above.
            if (insistOnValidPrerequisites)
            {
                FirstInvalidPrerequisiteError = ValidatePrerequisites(false);
            }
            else
            {
                FirstInvalidPrerequisiteError = ValidateDDDPrinterAssociation();
            }

            // Every edit from here on goes to the pushed copy; Window_Closing or OkButton_OnClick
            // pops it.
            Settings.PushCopy();
        }
        
        /// <summary>
        /// Bound by the replay button; TryShowLastError refreshes that binding because this
        /// property raises no change notice.
        /// </summary>
        public Visibility LastErrorVisibility => _lastError != null ? Visibility.Visible : Visibility.Collapsed;


        /// <summary>
        /// Reads the list at the stored index, so the index has to be derived again
        /// (UpdateFormFromSettings) whenever the list or the device changes.
        /// </summary>
        private string ActiveDeviceId
        {
            get
            {
                if (_activeDeviceIdx == -1)
                    return null;

                return Settings.Current.AvailableDeviceIds[_activeDeviceIdx];
            }
        }

        /// <summary>
        /// Linking is offered only with no device, verify and forget only with one, and all three
        /// are off while _isFormEnabled is false.
        /// </summary>
        public bool IsDeviceIdAssigned
        {
            get { return _activeDeviceIdx > -1; }
        }

        public bool IsLinkDeviceEnabled
        {
            get { return !IsDeviceIdAssigned && _isFormEnabled; }
        }

        public bool IsVerifyDeviceEnabled
        {
            get { return IsDeviceIdAssigned && _isFormEnabled; }
        }

        public bool IsForgetDeviceEnabled
        {
            get { return IsDeviceIdAssigned && _isFormEnabled; }
        }

        /// <summary>
        /// Builds a PrinterSettings for DDDPrinterName and tests IsValid, which is false when no
        /// installed printer has that name; every read queries the print system anew.
        /// </summary>
        public Visibility InstallDDDPrinterVisibility
        {
            get 
            {
                PrinterSettings settingsForDDDPrinter = new PrinterSettings();
                settingsForDDDPrinter.PrinterName = Settings.Current.DDDPrinterName;
                return !settingsForDDDPrinter.IsValid ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Follows the same installed check, so both bindings change together when
        /// UpdateControlBindings runs.
        /// </summary>
        public string DDDPrinterStatusText
        {
            get
            {
                return InstallDDDPrinterVisibility == Visibility.Visible ?
                    L10N.UiText_SettingsDDDPrinterStatusNotInstalled :
                    L10N.UiText_SettingsDDDPrinterStatusInstalled;
            }
        }

        /// <summary>
        /// The two session properties are true when the cookie store holds the matching session
        /// cookie; they enable the session-details buttons.
        /// </summary>
        public bool HasInteractiveSession
        {
            get
            {
                var cookieInfo = CookieStore.Instance.FindInteractiveSessionCookie();
                
                return cookieInfo != null;
            }
        }

        public bool HasDeviceSession
        {
            get
            {
                var cookieInfo = CookieStore.Instance.FindDeviceSessionCookie();

                return cookieInfo != null;
            }
        }

        public bool AreAutoUpdatesEnabled { get; set; }

        public System.Exception FirstInvalidPrerequisiteError { get; private set; }

        /// <summary>
        /// Adding an unlinked device is offered only while one is assigned, since
        /// ClearCurrentDevice then returns the form to the unassigned state.
        /// </summary>
        public bool IsAddNewUnlinkedDeviceEnabled
        {
            get { return IsDeviceIdAssigned; }
        }

        /// <summary>
        /// Choosing cycles through devices: enabled with two or more, or with exactly one that is
        /// not yet active. One device already active gives false, as there is nothing to switch to.
        /// </summary>
        public bool IsChooseDeviceEnabled
        {
            get { return (Settings.Current.AvailableDeviceIds.Count > 1) || ((Settings.Current.AvailableDeviceIds.Count == 1) && !IsDeviceIdAssigned); }
        }

        /// <summary>
        /// Returns the first failing check as an exception with a localized message, or null.
        /// Checks run in the order URL, installed printer, physical printer. True reads the URL box
        /// and _selectedPrinter (used by OK); false reads saved settings and also checks the
        /// association.
        /// </summary>
        private Exception ValidatePrerequisites(bool useFormValues)
        {
            if (useFormValues)
            {
                string url = Url.Text.Trim();
                Uri serverUri;
                if (string.IsNullOrEmpty(url) || (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) || !Uri.TryCreate(url, UriKind.Absolute, out serverUri))
                {
                    return new Exception(L10N.Error_ServiceUrlIsNotConfigured);
                }
                if (InstallDDDPrinterVisibility == Visibility.Visible)
                {
                    return new Exception(L10N.Error_DDDPrinterIsNotInstalled);
                }
                // A printer counts as selected only if its name is set and PrinterSettings reports
                // it as installed.
                if (string.IsNullOrEmpty(_selectedPrinter) || !new PrinterSettings() { PrinterName = _selectedPrinter }.IsValid)
                {
                    return new Exception(L10N.Error_PhysicalPrinterIsNotSelected);
                }
            }
            else
            {
                Settings currentSettings = Settings.Current;
                string url = currentSettings.UrlBaseWithoutTrailingSlash;
                Uri serverUri;
                if (string.IsNullOrEmpty(url) || (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) || !Uri.TryCreate(url, UriKind.Absolute, out serverUri))
                {
                    return new Exception(L10N.Error_ServiceUrlIsNotConfigured);
                }
                if (InstallDDDPrinterVisibility == Visibility.Visible)
                {
                    return new Exception(L10N.Error_DDDPrinterIsNotInstalled);
                }
                // Run before the printer test so the warning image is set even when that test
                // fails; its error is returned only when every other check passes.
                Exception dddPrinterAssociationError = ValidateDDDPrinterAssociation();
                if (string.IsNullOrEmpty(currentSettings.PrinterName) || !new PrinterSettings() { PrinterName = currentSettings.PrinterName }.IsValid)
                {
                    return new Exception(L10N.Error_PhysicalPrinterIsNotSelected);
                }

                // Optionally, check DDD printer instance association
                return dddPrinterAssociationError;
            }

            // Only the form-values branch reaches this, and it skips the association check.
            return null;
        }

        /// <summary>
        /// Reads the "Program" value of this printer's key under the machine's Print\Printers
        /// registry path and compares it with this executable's path after NormalizePath. A
        /// mismatch or any read failure shows the warning image and returns the exception; a
        /// missing key or empty value gives null. It never hides the image;
        /// InvokePrinterInstallUtil does.
        /// </summary>
        private Exception ValidateDDDPrinterAssociation()
        {
            if (InstallDDDPrinterVisibility == Visibility.Visible)
            {
                // Printer not installed on this client at all, skip any other validation
                return null;
            }

            RegistryKey dddPrinterKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\{Settings.Current.DDDPrinterName}");
            if (dddPrinterKey != null)
            {
                try
                {
                    // A non-string value makes this cast throw; the catch below treats that like a
                    // mismatch.
                    var binaryPath = (string)dddPrinterKey.GetValue("Program");
                    if (!string.IsNullOrEmpty(binaryPath))
                    {
                        // Both sides are normalized so case, URI form or a trailing separator
                        // cannot cause a false mismatch; a relative value makes the Uri
                        // constructor throw, which is also caught.
                        if (!string.Equals(NormalizePath(binaryPath), NormalizePath(Path.GetFullPath(Assembly.GetExecutingAssembly().Location))))
                        {
                            throw new Exception(L10N.Error_WrongDDDPrinterAssociation);
                        }
                    }
                }
                catch (Exception ex)
                {
                    DDDPrinterAssociationWarningImage.Visibility = Visibility.Visible;
                    return ex;
                }
                finally
                {
                    // The key is closed on every path, including the early return from the catch.
                    dddPrinterKey.Close();
                }
            }

            return null;
        }

        /// <summary>
        /// Pins control widths, shows any prior error, fills the form, starts the update check and
        /// finally starts the config file watcher.
        /// </summary>
        private void Window_OnLoaded(object sender, RoutedEventArgs e)
        {
            _defaultCursor = this.Cursor ?? Cursors.Arrow;

            UIFlow.Current.BringWindowToTop(this);

            // Fixes the width found at first layout so long text cannot widen the window later.
            this.MaxWidth = this.ActualWidth;
            
            // Avoid the glitch with wrong dropdown width
            MainTabControl.SelectedIndex = 0;
            MainTabControl.UpdateLayout();
            // UpdateLayout makes ActualWidth valid for the selected tab's controls; capping
            // MaxWidth at it keeps these boxes from growing with long text.
            DeviceImeiTextBox.MaxWidth = DeviceImeiTextBox.ActualWidth;
            Url.MaxWidth = Url.ActualWidth;

            // Avoid the glitch with wrong dropdown width
            MainTabControl.SelectedIndex = 1;
            MainTabControl.UpdateLayout();
            // Same for the second tab, whose controls only get a width once it is selected; tab 0
            // is then selected again.
            CertificateFile.MaxWidth = CertificateFile.ActualWidth;
            MainTabControl.SelectedIndex = 0;

            
            // The banner starts hidden without a fade, then the error passed to the constructor,
            // if any, is shown for the default 3 seconds.
            HideHeaderMessage(false);
            TryShowLastError();

            // Starts with no result so Window_Closing treats any close as cancel until OK assigns
            // true.
            DialogResult = null;
            UpdateFormFromSettings();

            if (!_insistOnValidPrerequisites)
            {
                AutoUpdater autoUpdater = D3.Client.AutoUpdater.Instance;
                if (autoUpdater != null)
                {
                    // Reset the timeout in case of forced update
                    Settings updTimeoutSettings = Settings.Current;
                    // Only the LastUpdateCheck key is passed to SaveToFile, in line with every
                    // save in this window naming the keys it writes.
                    updTimeoutSettings.LastUpdateCheck = DateTime.UtcNow;
                    updTimeoutSettings.SaveToFile(updTimeoutSettings.GetKey(nameof(Settings.LastUpdateCheck)));     

                    autoUpdater.StartBackgroundCheckForNewestVersion(true);
                    // The wait runs on a pool thread so the dialog stays responsive; every
                    // exception in it is swallowed.
                    ThreadPool.QueueUserWorkItem((object _) =>
                    {
                        try
                        {
                            int resultCode;
                            string errorMessage;
                            if (!autoUpdater.WaitUntilDownloadFinished(out resultCode, out errorMessage))
                            {
                                // A false result with code 0 and no message is not treated as a
                                // failure and falls through to the package check.
                                if (resultCode != 0 || errorMessage != null)
                                {
                                    Log.Current.LogError("AutoUpdate process exited with code {0}. Error details: {1}", resultCode, errorMessage);
                                    return;
                                }
                            }

                            // The notification is shown only when a newer local package has a
                            // version and the window is still open; Invoke blocks this thread
                            // until the UI thread shows it.
                            if ((autoUpdater.FindNewestLocalUpdatePackageDir()).Version != null && !_closed)
                            {
                                Dispatcher.Invoke(ShowNewVersionNotification);
                            }
                        }
                        catch 
                        {
                        }
                    });
                }
            }

            // Watches only app-config.json in the config file's folder; Changed fires on a pool
            // thread, so the handler marshals to the UI.
            _watcher = new System.IO.FileSystemWatcher(Path.GetDirectoryName(Settings.Current.ConfigFileName), "app-config.json");
            _watcher.Changed += OnConfigFileChangedExternally;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Discards the pushed copy unless OK set the result, then unhooks and disposes the watcher
        /// before marking the window closed.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Any close other than OK, including the title bar button, pops the copy with false.
            if (DialogResult != true)
            {
                Settings.Pop(false);
            }

            UIFlow.Current.IsSettingsWindowOpen = false;

            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Changed -= OnConfigFileChangedExternally;
                _watcher.Dispose();
            }

            _closed = true;
        }

        private void ShowNewVersionNotification()
        {
            this.UpdateNotificationPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The pair brackets the window's own writes so they do not raise the changed-externally
        /// banner.
        /// </summary>
        public void DisableConfigWatcher()
        {
            _watcher.EnableRaisingEvents = false;
        }

        public void EnableConfigWatcher()
        {
            _watcher.EnableRaisingEvents = true;
        }
        
        /// <summary>
        /// The computed properties raise no change notices, so each bound target is refreshed by
        /// hand; call after any change to the device index, _isFormEnabled, sessions, printer
        /// install state or update options. The null-conditional skips a control whose property is
        /// not bound.
        /// </summary>
        private void UpdateControlBindings()
        {
            DeviceImeiTextBox.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
            AutoModeRadioButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
            TestModeRadioButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
            ProdModeRadioButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();

            AddNewUnlinkedDeviceButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
            ChooseDeviceButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();

            LinkDeviceIdButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
            VerifyDeviceSettingsButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
            ForgetDeviceIdButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();

            InstallDDDPrinterButton.GetBindingExpression(VisibilityProperty)?.UpdateTarget();
            DDDPrinterStatusTextBlock.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();

            ShowInteractiveSessionDetailsButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
            ShowDeviceSessionDetailsButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();

            AutoUpdatesEnabledCheckBox.GetBindingExpression(CheckBox.IsCheckedProperty)?.UpdateTarget();
            AutoUpdateIntervalHoursTextBox.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Animated hiding fades opacity from 1 to 0 over 0.8 seconds; FillBehavior.Stop returns
        /// opacity to 1 at the end while Completed hides the panel, so the next show starts
        /// visible.
        /// </summary>
        private void HideHeaderMessage(bool animate)
        {
            if (animate)
            {
                _headerMessageFadeOutAnimation?.Stop();

                DoubleAnimation fadeCore = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    FillBehavior = FillBehavior.Stop,
                    BeginTime = TimeSpan.Zero,
                    Duration = new Duration(TimeSpan.FromSeconds(0.8))
                };
                var fadeOut = new Storyboard();
                fadeOut.Children.Add(fadeCore);

                Storyboard.SetTarget(fadeCore, ErrorPanel);
                Storyboard.SetTargetProperty(fadeCore, new PropertyPath(OpacityProperty));
                // Clears the stored storyboard only after a full run; a stopped fade leaves it for
                // the next Stop call.
                fadeOut.Completed += (sender, args) =>
                {
                    ErrorPanel.Visibility = Visibility.Hidden;
                    _headerMessageFadeOutAnimation = null;
                };

                fadeOut.Begin();
                _headerMessageFadeOutAnimation = fadeOut;
            }
            else
            {
                ErrorPanel.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Same fade as the banner, over 2.5 seconds, for the verification check mark.
        /// </summary>
        private void HideVerificationCheckMark(bool animate)
        {
            if (animate)
            {
                _checkmarkFadeOutAnimation?.Stop();

                DoubleAnimation fadeCore = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    FillBehavior = FillBehavior.Stop,
                    BeginTime = TimeSpan.Zero,
                    Duration = new Duration(TimeSpan.FromSeconds(2.5))
                };
                var fadeOut = new Storyboard();
                fadeOut.Children.Add(fadeCore);

                Storyboard.SetTarget(fadeCore, VerificationCheckMark);
                Storyboard.SetTargetProperty(fadeCore, new PropertyPath(OpacityProperty));
                fadeOut.Completed += (sender, args) =>
                {
                    VerificationCheckMark.Visibility = Visibility.Hidden;
                    _checkmarkFadeOutAnimation = null;
                };

                fadeOut.Begin();
                _checkmarkFadeOutAnimation = fadeOut;
            }
            else
            {
                VerificationCheckMark.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Same 2.5-second fade for the upload check mark, sharing the check mark storyboard field.
        /// </summary>
        private void HideUploadCheckMark(bool animate)
        {
            if (animate)
            {
                _checkmarkFadeOutAnimation?.Stop();

                DoubleAnimation fadeCore = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    FillBehavior = FillBehavior.Stop,
                    BeginTime = TimeSpan.Zero,
                    Duration = new Duration(TimeSpan.FromSeconds(2.5))
                };
                var fadeOut = new Storyboard();
                fadeOut.Children.Add(fadeCore);

                Storyboard.SetTarget(fadeCore, UploadCheckMark);
                Storyboard.SetTargetProperty(fadeCore, new PropertyPath(OpacityProperty));
                fadeOut.Completed += (sender, args) =>
                {
                    UploadCheckMark.Visibility = Visibility.Hidden;
                    _checkmarkFadeOutAnimation = null;
                };

                fadeOut.Begin();
                _checkmarkFadeOutAnimation = fadeOut;
            }
            else
            {
                UploadCheckMark.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Shows _lastError in the red banner; a value of 0 or below means the default of 3
        /// seconds, so TryShowLastError() shows for 3 and TryShowLastError(10) for 10.
        /// </summary>
        private void TryShowLastError(int seconds = -1)
        {
            if (_lastError != null)
            {
                string msg = _lastError.Message?.Trim();
                var jsonEx = _lastError as JsonRpcException;
                // When a JSON-RPC error carries a string in Data, that string is translated and
                // shown instead of the exception message.
                if (jsonEx?.Error.Data?.Type == JTokenType.String)
                {
                    msg = L10N.TranslateDynamicErrorMessage((string)jsonEx.Error.Data);
                }

                ShowErrorWithTimeout(msg, seconds > 0 ? seconds : 3);
                ReplayLastErrorButton.GetBindingExpression(VisibilityProperty)?.UpdateTarget();
            }
        }

        /// <summary>
        /// Red banner with the copy link and the Hand sound. A positive seconds value starts the
        /// timeout; 0 or less keeps the banner until another message or fade replaces it.
        /// </summary>
        private void ShowErrorWithTimeout(string message, int seconds)
        {
            // Stopping the fade and timer first keeps an older fade from hiding this message and
            // an older timer from cutting it short.
            _headerMessageFadeOutAnimation?.Stop();
            _headerMessageTimeoutTimer.Stop();

            ErrorPanel.Background = Brushes.Crimson;
            ErrorTextBlock.Foreground = Brushes.White;
            CopyErrorMessageToClipboardTextBlock.Visibility = Visibility.Visible;
            ErrorTextBlock.Text = message;
            ErrorPanel.Opacity = 1;
            ErrorPanel.Visibility = Visibility.Visible;
            if (seconds > 0)
            {
                _headerMessageTimeoutTimer.Interval = TimeSpan.FromSeconds(seconds);
                _headerMessageTimeoutTimer.Start();
            }

            SystemSounds.Hand.Play();
        }

        /// <summary>
        /// Yellow variant with black text, no copy link and the Asterisk sound; the timeout works
        /// as for errors.
        /// </summary>
        private void ShowNotificationWithTimeout(string message, int seconds)
        {
            _headerMessageFadeOutAnimation?.Stop();
            _headerMessageTimeoutTimer.Stop();

            ErrorPanel.Background = Brushes.PaleGoldenrod;
            ErrorTextBlock.Foreground = Brushes.Black;
            CopyErrorMessageToClipboardTextBlock.Visibility = Visibility.Collapsed;
            ErrorTextBlock.Text = message;
            ErrorPanel.Opacity = 1;
            ErrorPanel.Visibility = Visibility.Visible;
            if (seconds > 0)
            {
                _headerMessageTimeoutTimer.Interval = TimeSpan.FromSeconds(seconds);
                _headerMessageTimeoutTimer.Start();
            }

            SystemSounds.Asterisk.Play();
        }
        
        /// <summary>
        /// Stops on the first tick, so each show gets exactly one fade.
        /// </summary>
        private void HeaderMessageTimeout_Tick(object sender, EventArgs e)
        {
            DispatcherTimer t = (DispatcherTimer)sender;
            t.Stop();

            HideHeaderMessage(true);
        }

        /// <summary>
        /// Hovering pauses the timeout so the message can be read or copied.
        /// </summary>
        private void ErrorPanel_OnMouseEnter(object sender, MouseEventArgs e)
        {
            _headerMessageTimeoutTimer.Stop();
        }

        /// <summary>
        /// Leaving restarts the timer with its last Interval, counting again from zero.
        /// </summary>
        private void ErrorPanel_OnMouseLeave(object sender, MouseEventArgs e)
        {
            _headerMessageTimeoutTimer.Start();
        }

        private void ReplayLastErrorButton_OnClick(object sender, RoutedEventArgs e)
        {
            TryShowLastError();
        }

        /// <summary>
        /// Shows the mark at full opacity and at once starts the 2.5-second fade, so it is seen
        /// while it fades.
        /// </summary>
        private void ShowVerificationCheckMarkWithTimeout()
        {
            _checkmarkFadeOutAnimation?.Stop();

            VerificationCheckMark.Opacity = 1;
            VerificationCheckMark.Visibility = Visibility.Visible;

            SystemSounds.Asterisk.Play();

            HideVerificationCheckMark(true);
        }

        private void ShowUploadCheckMarkWithTimeout()
        {
            _checkmarkFadeOutAnimation?.Stop();

            UploadCheckMark.Opacity = 1;
            UploadCheckMark.Visibility = Visibility.Visible;

            SystemSounds.Asterisk.Play();

            HideUploadCheckMark(true);
        }

        /// <summary>
        /// Validates, copies the form into Settings.Current, saves the listed keys with the watcher
        /// paused, pops the copy with true and sets the result that closes the window. A failed
        /// check shows its message for 3 seconds and keeps the window open.
        /// </summary>
        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Insist mode checks the form's own values; otherwise only the printer association is
            // checked.
            if (_insistOnValidPrerequisites)
            {
                Exception ex = ValidatePrerequisites(true);
                if (ex != null)
                {
                    ShowErrorWithTimeout(ex.Message, 3);
                    return;
                }
            }
            else
            {
                Exception ex = ValidateDDDPrinterAssociation();
                if (ex != null)
                {
                    ShowErrorWithTimeout(ex.Message, 3);
                    return;
                }
            }

            Settings currentSettings = Settings.Current;

            // IsChecked is a nullable bool; comparing with true maps null to false.
            bool silentLogin = (SilentlyUseLastInteractiveCredentialsCheckBox.IsChecked == true);
            bool useAlternativeWayOfPrinting = (UseAlternativePrintingMethodCheckBox.IsChecked == true);
            // The checkbox shows enabled updates while settings store the inverse.
            bool updatesDisabled = (AutoUpdatesEnabledCheckBox.IsChecked != true);
            // An empty numeric box gives null, stored as 0 hours.
            int updateCheckIntervalHours = AutoUpdateIntervalHoursTextBox.Value ?? 0;
            
            // With no radio button checked the mode is saved as null.
            string deviceOperationMode = null;
            if (AutoModeRadioButton.IsChecked == true)
            {
                deviceOperationMode = "auto";
            }
            else if (TestModeRadioButton.IsChecked == true)
            {
                deviceOperationMode = "test";
            }
            else if (ProdModeRadioButton.IsChecked == true)
            {
                deviceOperationMode = "prod";
            }

            currentSettings.UrlBaseWithoutTrailingSlash = Url.Text.TrimEnd('/');
            currentSettings.DeviceId = ActiveDeviceId;
            currentSettings.DeviceOperationMode = deviceOperationMode;
            currentSettings.SilentInteractiveAuth = silentLogin;
            currentSettings.UseAlternativePrintingWay = useAlternativeWayOfPrinting;
            currentSettings.UpdatesDisabled = updatesDisabled;
            currentSettings.UpdateCheckIntervalHours = updateCheckIntervalHours;

            // AvailableDeviceIds is saved as well because linking, forgetting and choosing change
            // the list in memory before OK.
            List<string> settingsToSave = new List<string>
            {
                currentSettings.GetKey(nameof(Settings.UrlBaseWithoutTrailingSlash)),
                currentSettings.GetKey(nameof(Settings.DeviceId)),
                currentSettings.GetKey(nameof(Settings.AvailableDeviceIds)),
                currentSettings.GetKey(nameof(Settings.DeviceOperationMode)),
                currentSettings.GetKey(nameof(Settings.SilentInteractiveAuth)),
                currentSettings.GetKey(nameof(Settings.UseAlternativePrintingWay)),
                currentSettings.GetKey(nameof(Settings.UpdatesDisabled)),
                currentSettings.GetKey(nameof(Settings.UpdateCheckIntervalHours)),
            };

            // The printer key is written only when one is chosen, so an empty selection keeps the
            // name already saved.
            if (!string.IsNullOrEmpty(_selectedPrinter))
            {
                currentSettings.PrinterName = _selectedPrinter;
                settingsToSave.Add(currentSettings.GetKey(nameof(Settings.PrinterName)));
            }

            // The finally re-enables the watcher even when SaveToFile throws; the exception then
            // leaves this handler without popping or closing.
            DisableConfigWatcher();
            try
            {
                currentSettings.SaveToFile(settingsToSave.ToArray());
            }
            finally
            {
                EnableConfigWatcher();
            }

            // Pop(true) here versus Pop(false) in Window_Closing is what separates confirming from
            // cancelling.
            Settings.Pop(true);
            DialogResult = true;
        }

        /// <summary>
        /// Every remote action calls this before its request and EnableFormElements in a finally,
        /// so controls come back after errors too.
        /// </summary>
        private void DisableFormElementsDuringRemoteRequest()
        {
            _isFormEnabled = false;
            UpdateControlBindings();
            OkButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            this.Cursor = Cursors.Wait;
        }

        private void EnableFormElements()
        {
            _isFormEnabled = true;
            UpdateControlBindings();
            OkButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
            this.Cursor = _defaultCursor;
        }

        /// <summary>
        /// Sends the IMEI to the server extension that registers it. Server errors come back as the
        /// result value and are shown; the method returns true only when authentication succeeded
        /// and no error came back.
        /// </summary>
        private async Task<bool> SendDeviceIMEIToServerAsync(string imei)
        {
            var serverJsonRpcUrl = Settings.Current.UrlBaseWithoutTrailingSlash + "/json.rpc";

            DisableFormElementsDuringRemoteRequest();

            try
            {
                // A null preferred cookie and RequiredSessionType.Any let the helper use any
                // session it has.
                var registerResult = await AuthenticatedWorkHelper.TryAuthenticatedWorkAsync(this, async (CookieStore.CookieInfo cookieInfo) =>
                {
                    return await BackgroundWork.ExecuteAsync<Exception>(this, L10N.UiText_ContactingWebServiceTitle, L10N.UiText_PleaseWaitAMoment, Settings.Current.GetLocalizedInfoHeader(), async () =>
                    {
                        cookieInfo.LastRequest = DateTime.UtcNow;
                        var client = new JsonRpcClient(serverJsonRpcUrl);
                        client[cookieInfo.Cookie.Name] = cookieInfo.Cookie;
                        try
                        {
                            client.CallSingle("Extension.Execute", new Dictionary<string, object>
                            {
                                { "extension", "FiskalizujOnline.RegisterDeviceIMEI" }, 
                                { "args", new Dictionary<string, object>
                                {
                                    { "IMEI", imei }
                                }},
                            });
                            return null;
                        }
                        catch (Exception ex)
                        {
                            // While the client still holds the cookie the error is returned as a
                            // value; otherwise it is rethrown out of the work delegate instead of
                            // being returned.
                            if (client[cookieInfo.Cookie.Name] != null)
                            {
                                return ex;
                            }

                            throw;
                        }
                    }, false);
                }, null, RequiredSessionType.Any);

                // Value is the exception returned by the work delegate, null on success.
                Exception error = registerResult.Value;
                if (error != null)
                {
                    _lastError = error;
                    TryShowLastError();
                    return false;
                }                

                return registerResult.Succeeded;
            }
            catch (Exception ex)
            {
                _lastError = ex;
                TryShowLastError();
                return false;
            }
            finally
            {
                EnableFormElements();
            }
        }

        /// <summary>
        /// Asks the server to free a device, preferring the given device session cookie. JSON-RPC
        /// errors count as done; any other error is shown and gives false.
        /// </summary>
        private async Task<bool> TryFreeAllocatedDeviceAsync(string deviceId, CookieStore.CookieInfo preferredDeviceCookie)
        {
            var serverJsonRpcUrl = Settings.Current.UrlBaseWithoutTrailingSlash + "/json.rpc";

            DisableFormElementsDuringRemoteRequest();

            try
            {
                var freeResult = await AuthenticatedWorkHelper.TryAuthenticatedWorkAsync(this, async (CookieStore.CookieInfo cookieInfo) =>
                {
                    return await BackgroundWork.ExecuteAsync<Exception>(this, L10N.UiText_ContactingWebServiceTitle, L10N.UiText_PleaseWaitAMoment, Settings.Current.GetLocalizedInfoHeader(), async () =>
                    {
                        cookieInfo.LastRequest = DateTime.UtcNow;
                        var client = new JsonRpcClient(serverJsonRpcUrl); // Respect default timeout
                        client[cookieInfo.Cookie.Name] = cookieInfo.Cookie;
                        try
                        {
                            client.CallSingle("Extension.Execute", new Dictionary<string, object>
                            {
                                { "extension", "FiskalizujOnline.FreeAllocatedDevice" }, 
                                { "args", new Dictionary<string, object>
                                {
                                    { "DeviceId", deviceId }
                                }},
                            });
                            return null;
                        }
                        catch (Exception ex)
                        {
                            if (client[cookieInfo.Cookie.Name] != null)
                            {
                                return ex;
                            }

                            throw;
                        }
                    }, false);
                }, preferredDeviceCookie, RequiredSessionType.Any);

                Exception error = freeResult.Value;
                if (error != null)
                {
                    // Only JSON-RPC errors are passed over this way; transport and other failures
                    // fall to the error display below.
                    if (error is JsonRpcException)
                    {
                        // Device may have been already removed from the configuration
                        return freeResult.Succeeded;
                    }

                    _lastError = error;
                    TryShowLastError();
                    return false;
                }

                return freeResult.Succeeded;
            }
            catch (Exception ex)
            {
                _lastError = ex;
                TryShowLastError();
                return false;
            }
            finally
            {
                EnableFormElements();
            }
        }

        /// <summary>
        /// Registers this machine as a new device with machine, domain, user, OS version, trimmed
        /// IMEI and the dummy flag. A returned id becomes DeviceId, is appended to the list, both
        /// keys are saved and the form is refreshed, which starts an IMEI lookup. An empty id with
        /// no error changes nothing.
        /// </summary>
        private async void LinkDeviceIdButton_OnClick(object sender, RoutedEventArgs e)
        {
            Settings settings = Settings.Current;

            var serverJsonRpcUrl = settings.UrlBaseWithoutTrailingSlash + "/json.rpc";
            // The dummy flag is read once, before the request starts.
            var linkDummyDevice = settings.DeviceLinkDummy;
            string imei = DeviceImeiTextBox.Text.Trim();
            
            DisableFormElementsDuringRemoteRequest();
            try
            {
                var linkResult = await AuthenticatedWorkHelper.TryAuthenticatedWorkAsync(this, async (CookieStore.CookieInfo cookieInfo) =>
                {
                    return await BackgroundWork.ExecuteAsync(this, L10N.UiText_ContactingWebServiceTitle, L10N.UiText_PleaseWaitAMoment, settings.GetLocalizedInfoHeader(), async () =>
                    {
                        cookieInfo.LastRequest = DateTime.UtcNow;
                        var client = new JsonRpcClient(serverJsonRpcUrl);
                        client[cookieInfo.Cookie.Name] = cookieInfo.Cookie;
                        try
                        {
                            string deviceIdAttempt = (string)client.CallSingle("Extension.Execute", new Dictionary<string, object>
                            {
                                { "extension", "FiskalizujOnline.RegisterNewDevice" }, 
                                { "args", new Dictionary<string, object>
                                {
                                    { "Machine", Environment.MachineName },
                                    { "Domain", Environment.UserDomainName },
                                    { "User", Environment.UserName },
                                    { "OS", Environment.OSVersion.VersionString },
                                    { "IMEI", imei },
                                    { "UseDummyDevice", linkDummyDevice }
                                }},
                            });
                            return new Tuple<string, Exception>(deviceIdAttempt, null);
                        }
                        catch (Exception ex)
                        {
                            if (client[cookieInfo.Cookie.Name] != null)
                            {
                                return new Tuple<string, Exception>(null, ex);
                            }

                            throw;
                        }
                    }, false);
                }, null, RequiredSessionType.Any);

                bool authenticationSucceeded = linkResult.Succeeded;
                string deviceId = linkResult.Value?.Item1;
                Exception error = linkResult.Value?.Item2;
                // Both a successful authentication and a non-empty id are needed; when
                // authentication fails without an error value nothing is shown here.
                if (authenticationSucceeded && !string.IsNullOrEmpty(deviceId))
                {
                    settings.DeviceId = deviceId;
                    settings.AvailableDeviceIds.Add(deviceId);

                    DisableConfigWatcher();
                    try
                    {
                        settings.SaveToFile(new[] { settings.GetKey(nameof(Settings.DeviceId)), settings.GetKey(nameof(Settings.AvailableDeviceIds)) });
                    }
                    finally
                    {
                        EnableConfigWatcher();
                    }
                    
                    UpdateFormFromSettings();
                }
                else if (error != null)
                {
                    _lastError = error;
                    TryShowLastError();
                }
            }
            catch (Exception ex)
            {
                _lastError = ex;
                TryShowLastError();
            }
            finally
            {
                EnableFormElements();
            }
        }

        /// <summary>
        /// Fetches server info for the saved DeviceId. On success it caches and shows DeviceIMEI,
        /// sets the mode to "auto" and saves that key, refreshes the form without a new lookup and
        /// shows the check mark.
        /// </summary>
        private async void VerifyDeviceSettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            Settings settings = Settings.Current;

            var serverJsonRpcUrl = settings.UrlBaseWithoutTrailingSlash + "/json.rpc";

            DisableFormElementsDuringRemoteRequest();
            try
            {
                var verifyResult = await AuthenticatedWorkHelper.TryAuthenticatedWorkAsync(this, async (CookieStore.CookieInfo cookieInfo) =>
                {
                    return await BackgroundWork.ExecuteAsync(this, L10N.UiText_ContactingWebServiceTitle, L10N.UiText_PleaseWaitAMoment, settings.GetLocalizedInfoHeader(), async () =>
                    {
                        cookieInfo.LastRequest = DateTime.UtcNow;
                        var client = new JsonRpcClient(serverJsonRpcUrl);
                        client[cookieInfo.Cookie.Name] = cookieInfo.Cookie;
                        try
                        {
                            // The result is cast to JObject; an unexpected shape throws inside the
                            // work delegate.
                            JObject info = (JObject)client.CallSingle("Extension.Execute", new Dictionary<string, object>
                            {
                                { "extension", "FiskalizujOnline.VerifyDevice" },
                                { "args", new Dictionary<string, object>
                                {
                                    { "DeviceId", settings.DeviceId },
                                }},
                            });

                            return new Tuple<JObject, Exception>(info, null);
                        }
                        catch (Exception ex)
                        {
                            if (client[cookieInfo.Cookie.Name] != null)
                            {
                                return new Tuple<JObject, Exception>(null, ex);
                            }

                            throw;
                        }
                    }, false);
                }, null, RequiredSessionType.Any);

                bool authenticationSucceeded = verifyResult.Succeeded;
                JObject deviceInfo = verifyResult.Value?.Item1;
                Exception error = verifyResult.Value?.Item2;
                if (authenticationSucceeded && deviceInfo != null)
                {
                    try
                    {
                        // Reading the field can throw on an unexpected reply; that case shows the
                        // error and returns before anything is saved.
                        var serverSideImei = (string)deviceInfo["DeviceIMEI"];
                        _deviceImeis.AddOrUpdate(settings.DeviceId, _ => serverSideImei, (_, __) => serverSideImei);
                        DeviceImeiTextBox.Text = serverSideImei;
                    }
                    catch (Exception ex)
                    {
                        // e.g. JSON parsing errors
                        _lastError = ex;
                        TryShowLastError();
                        return;
                    }

                    List<string> keys = new List<string>
                    {
                        settings.GetKey(nameof(Settings.DeviceOperationMode))
                    };
                    // The mode becomes "auto" whatever radio button was checked before.
                    settings.DeviceOperationMode = "auto";

                    DisableConfigWatcher();
                    try
                    {
                        settings.SaveToFile(keys.ToArray);
                    }
                    finally
                    {
                        EnableConfigWatcher();
                    }
                    
                    // False skips the background IMEI lookup because the cache entry was just set
                    // from this reply.
                    UpdateFormFromSettings(false);

                    ShowVerificationCheckMarkWithTimeout();
                }
                else if (error != null)
                {
                    _lastError = error;
                    TryShowLastError();
                }
            }
            catch (Exception ex)
            {
                _lastError = ex;
                TryShowLastError();
            }
            finally
            {
                EnableFormElements();
            }
        }

        /// <summary>
        /// Frees the active device on the server with the device session cookie. On success the id
        /// leaves the list; if others remain the first becomes active, the device session cookie is
        /// removed and the form refreshed, otherwise ClearCurrentDevice runs. The file is only
        /// written on OK.
        /// </summary>
        private async void ForgetDeviceIdButton_OnClick(object sender, RoutedEventArgs e)
        {
            var deviceCookie = CookieStore.Instance.FindDeviceSessionCookie();
            if (await TryFreeAllocatedDeviceAsync(this.ActiveDeviceId, deviceCookie))
            {
                var settings = Settings.Current;

                List<string> availableDevices = settings.AvailableDeviceIds;
                // Remove matches by value and removes the first equal entry only.
                availableDevices.Remove(ActiveDeviceId);
                // Example: list [A, B] with A active leaves [B], and B becomes DeviceId.
                if(availableDevices.Count > 0)
                {
                    settings.DeviceId = availableDevices[0];

                    deviceCookie = CookieStore.Instance.FindDeviceSessionCookie();
                    CookieStore.Instance.RemoveSessionCookie(deviceCookie, true); // Choosing a new device requires a new session
                    UpdateFormFromSettings();
                }
                else
                {
                    ClearCurrentDevice();
                }
            }
        }

        /// <summary>
        /// Puts the form into the unlinked state in memory: no device index, no DeviceId, no device
        /// session cookie, placeholder label and empty IMEI.
        /// </summary>
        private void ClearCurrentDevice()
        {
            _activeDeviceIdx = -1;
            Settings.Current.DeviceId = null;

            var deviceCookie = CookieStore.Instance.FindDeviceSessionCookie();
            CookieStore.Instance.RemoveSessionCookie(deviceCookie, true);

            DeviceIdTextBlock.Text = L10N.UiText_SettingsUnregisteredDeviceLabel;
            DeviceImeiTextBox.Clear();

            UpdateControlBindings();

            // An unlinked device is always shown in test mode, as UpdateFormFromSettings also
            // does.
            TestModeRadioButton.IsChecked = true;
        }

        /// <summary>
        /// Opens the printer picker seeded with the current choice; a result of 0 is taken as
        /// confirmed.
        /// </summary>
        private async void SelectPrinterButton_OnClick(object sender, RoutedEventArgs e)
        {
            var printersWindow = new PrinterSelectionWindow(_selectedPrinter);
            // Only a confirmed pick changes _selectedPrinter, which a null selection sets to null.
            if (await printersWindow.ChoosePrinterAsync(this) == 0)
            {
                _selectedPrinter = printersWindow.SelectedPrinter?.Name;
                SelectedPrinterNameTextBlock.Text = _selectedPrinter;
            }
        }

        internal static string NormalizePath(string path) => Path.GetFullPath(new System.Uri(path).LocalPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();

        /// <summary>
        /// Runs PrinterInstallUtil.exe from this executable's folder to repair or remove the
        /// printer, then shows any error the tool logged. The warning image is hidden afterwards in
        /// either case, and the window is re-enabled and brought to front.
        /// </summary>
        private async Task InvokePrinterInstallUtil(bool install)
        {
            // A missing tool is reported at once and the form is never disabled.
            var utilExeFileName = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location)), "PrinterInstallUtil.exe");
            if (!File.Exists(utilExeFileName))
            {
                _lastError = new Exception("PrinterInstallUtil.exe is missing.");
                TryShowLastError();
                return;
            }

            DisableFormElementsDuringRemoteRequest();

            try
            {
                L10N.L10NString installationMessage = install ? L10N.UiText_SettingsDDDPrinterInstallationTitle : L10N.UiText_SettingsDDDPrinterUninstallationTitle;
                // Installing is done with the tool's "repair" command.
                var command = install ? "repair" : "remove";

                Exception error = await BackgroundWork.ExecuteAsync<Exception>(this, installationMessage, L10N.UiText_PleaseWaitAMoment, Settings.Current.GetLocalizedInfoHeader(), async () =>
                {
                    var errorLogFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".errorlog");
                    var process = new Process();
                    process.StartInfo.FileName = utilExeFileName;
                    // With command remove, printer P and path C:\X\app.exe this gives
                    // --remove="P=C:\X\app.exe" --errorlog= followed by a quoted temp file named
                    // with 32 hex digits.
                    process.StartInfo.Arguments = $"--{command}=\"{Settings.Current.DDDPrinterName}={System.IO.Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location)}\" --errorlog=\"{errorLogFileName}\"";
                    process.StartInfo.UseShellExecute = true;
                    try
                    {
                        // Win32Exception on start is taken as cancelled and returns no error.
                        process.Start();
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                        return null; // Silently cancelled
                    }
                    // Waits inside the background work until the tool exits so its exit code and
                    // log can be read.
                    process.WaitForExit();
                    var exitCode = process.ExitCode;
                    process.Dispose();

                    // Handle caught error
                    if (exitCode != 0 && File.Exists(errorLogFileName))
                    {
                        // Only a non-zero exit with a log file gives an error; the file is deleted
                        // after reading and empty text yields no error.
                        var msg = File.ReadAllText(errorLogFileName);
                        File.Delete(errorLogFileName);

                        if (!string.IsNullOrEmpty(msg))
                        {
                            return new Exception(msg);
                        }
                    }

                    return null;
                }, false);

                if (error != null)
                {
                    _lastError = error;
                    TryShowLastError();
                }

                // Hidden even when the tool reported an error.
                DDDPrinterAssociationWarningImage.Visibility = Visibility.Collapsed;
            }
            finally
            {
                EnableFormElements();

                // The external tool can take focus, so the dialog is raised again.
                UIFlow.Current.BringWindowToTop(this);
            }
        }

        private async void InstallDDDPrinterButton_OnClick(object sender, RoutedEventArgs e)
        {
            await InvokePrinterInstallUtil(true);
        }

        private async void UninstallDDDPrinterButton_OnClick(object sender, RoutedEventArgs e)
        {
            await InvokePrinterInstallUtil(false);
        }

        /// <summary>
        /// Opens the config file in Notepad and only disposes the process handle, without waiting
        /// for it.
        /// </summary>
        private void OpenConfigFileButton_OnClick(object sender, RoutedEventArgs e)
        {
            var process = Process.Start(new ProcessStartInfo { FileName = "notepad.exe", Arguments = Settings.Current.ConfigFileName, UseShellExecute = true });
            process?.Dispose();
        }

        private void RereadConfigurationFileButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Disabling the banner also blocks its Reload button while it reloads. The banner
            // stays visible if loading fails. The reread settings then take the place of the
            // window's copy; a failed load leaves the settings stack as it was.
            ConfigurationChangedBorder.IsEnabled = false;
            try
            {
                Settings.Load(Settings.Current.ConfigFileName);
                Settings.Pop(true);
                // Prerequisites are checked again only in insist mode; otherwise the constructor's
                // association result stays.
                if (_insistOnValidPrerequisites)
                {
                    FirstInvalidPrerequisiteError = ValidatePrerequisites(false);
                }
                this.UpdateFormFromSettings();

                ConfigurationChangedBorder.Visibility = Visibility.Hidden;
            }
            catch(Exception ex)
            {
                _lastError = ex;
                TryShowLastError();
            }
            finally
            {
                ConfigurationChangedBorder.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs on the watcher's thread and blocks until the UI shows the banner; repeated events
        /// for one save just show it again.
        /// </summary>
        private void OnConfigFileChangedExternally(object sender, FileSystemEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                ConfigurationChangedBorder.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Copies Settings.Current into the controls and window state, resolves the device index,
        /// optionally starts a background IMEI lookup, and shows the stored prerequisite error if
        /// no other error is recorded.
        /// </summary>
        private void UpdateFormFromSettings(bool refreshDeviceImei = true)
        {
            Settings settings = Settings.Current;

            Url.Text = settings.UrlBaseWithoutTrailingSlash;
            _selectedPrinter = settings.PrinterName;
            // This index drives ActiveDeviceId and every device-related enable property refreshed
            // below.
            _activeDeviceIdx = settings.GetIndexOfDeviceId(settings.DeviceId);
            var deviceId = ActiveDeviceId;
            DeviceIdTextBlock.Text = deviceId;
            if (string.IsNullOrEmpty(deviceId))
            {
                DeviceIdTextBlock.Text = L10N.UiText_SettingsUnregisteredDeviceLabel;
                DeviceImeiTextBox.Clear();
            }
            else
            {
                // The box is cleared for a linked device too; UpdateImeiOfCurrentDevice fills it
                // from the cache later.
                DeviceImeiTextBox.Clear();

                if(refreshDeviceImei)
                {
                    // Marks which device this lookup belongs to, so a result for a device switched
                    // away from is not applied.
                    _lastRefreshedDeviceId = deviceId;
                    DeviceImeiCheckingLabel.Visibility = Visibility.Visible;

                    var serverJsonRpcUrl = Settings.Current.UrlBaseWithoutTrailingSlash + "/json.rpc";
                    // The helper is called with no work and the device session type to make sure a
                    // device session exists; then the verify call runs silently and never throws.
                    // Success refreshes the stored device session and the cache gets the IMEI, or
                    // null after a failed call.
                    Task.Run(async () =>
                    {
                        var verifyResult = await AuthenticatedWorkHelper.TryAuthenticatedWorkAsync<object>(this, null, null, RequiredSessionType.Device);
                        if(verifyResult.Succeeded)
                        {
                            var cookieInfo = CookieStore.Instance.FindDeviceSessionCookie();
                            if (cookieInfo != null)
                            {   
                                // The sentinel marks the lookup as in progress until the result
                                // replaces it.
                                _deviceImeis.AddOrUpdate(deviceId, _ => _deviceImeiIsBeingVerifiedSentinel, (_, __) => _deviceImeiIsBeingVerifiedSentinel);

                                var wasUpdatedThisSession = await BackgroundWork.ExecuteSilentNonThrowingAsync(async () =>
                                {
                                    var client = new JsonRpcClient(serverJsonRpcUrl);
                                    // Here the cookie is sent under CookieStore.SessionCookieName,
                                    // not under the cookie's own name as in the other calls.
                                    client[CookieStore.SessionCookieName] = cookieInfo.Cookie;
                                    try
                                    {
                                        JObject info = (JObject)client.CallSingle("Extension.Execute", new Dictionary<string, object>
                                        {
                                            { "extension", "FiskalizujOnline.VerifyDevice" },
                                            { "args", new Dictionary<string, object>
                                            {
                                                { "DeviceId", deviceId },
                                            }},
                                        });
                                        // The pair is (true, IMEI) on success and (false, null) on
                                        // any exception.
                                        return Tuple.Create(true, (string)info["DeviceIMEI"]);
                                    }
                                    catch (Exception)
                                    {
                                        return Tuple.Create(false, (string)null);
                                    }
                                });

                                var updated = wasUpdatedThisSession.Item1;
                                var verifiedImei = wasUpdatedThisSession.Item2;
                                if (updated)
                                {
                                    CookieStore.Instance.SetDeviceSessionCookie(cookieInfo); // Update a recent session time
                                }

                                // Always update the cached IMEI regardless of possible "updated" value
                                _deviceImeis.AddOrUpdate(deviceId, _ => verifiedImei, (_, __) => verifiedImei);
                            }
                        }

                        // Dispatched even when authentication failed, so the checking label can be
                        // hidden.
                        await Dispatcher.InvokeAsync(UpdateImeiOfCurrentDevice);
                    });
                }
            }

            DeviceMachineTextBlock.Text = Environment.MachineName;
            if (Environment.UserDomainName != Environment.MachineName)
            {
                DeviceDomainAndUserTextBlock.Text = $"{Environment.UserDomainName}\\{Environment.UserName}";
            }
            else
            {
                DeviceDomainAndUserTextBlock.Text = Environment.UserName;
            }

            // The mode is trimmed and lowercased, so " Prod " selects prod; null or an unknown
            // value selects auto.
            switch (settings.DeviceOperationMode?.Trim().ToLowerInvariant())
            {
                case "test":
                    TestModeRadioButton.IsChecked = true;
                    break;
                case "prod":
                    ProdModeRadioButton.IsChecked = true;
                    break;
                default:
                    AutoModeRadioButton.IsChecked = true;
                    break;
            }

            // "/" stands in when no printer is saved.
            SelectedPrinterNameTextBlock.Text = !string.IsNullOrEmpty(settings.PrinterName) ? settings.PrinterName : "/";

            DebugFxTab.Visibility = Settings.Current.AreDebugFunctionsEnabled ? Visibility.Visible : Visibility.Collapsed;
            DevicesChangingToolbar.Visibility = Settings.Current.AllowMultipleDevices ? Visibility.Visible : Visibility.Collapsed;

            AutoUpdateIntervalHoursTextBox.Value = settings.UpdateCheckIntervalHours;
            // A plain property without change notice; UpdateControlBindings below pushes it to the
            // checkbox.
            this.AreAutoUpdatesEnabled = !Settings.Current.UpdatesDisabled;

            UpdateControlBindings();
            // Without a device the shown mode is forced to test, whatever was saved.
            if(!IsDeviceIdAssigned)
            {
                TestModeRadioButton.IsChecked = true;
            }

            SilentlyUseLastInteractiveCredentialsCheckBox.IsChecked = settings.SilentInteractiveAuth;
            UseAlternativePrintingMethodCheckBox.IsChecked = settings.UseAlternativePrintingWay;

            Url.Focus();

            // The stored prerequisite error is shown only when no other error is pending; once
            // copied, _lastError is set, so later refreshes do not show it again this way.
            if (FirstInvalidPrerequisiteError != null && _lastError == null)
            {
                _lastError = FirstInvalidPrerequisiteError;
                TryShowLastError();
            }
        }

        /// <summary>
        /// Applies the cached IMEI on the UI thread; if the active device changed or became null
        /// since the lookup started, it does nothing and leaves the label as it is.
        /// </summary>
        private void UpdateImeiOfCurrentDevice()
        {
            string currentDeviceId = ActiveDeviceId;
            
            // Guard against a device that changed in the meantime
            if (currentDeviceId != null && _lastRefreshedDeviceId == currentDeviceId)
            {
                DeviceImeiCheckingLabel.Visibility = Visibility.Hidden;
                // Only a string is shown; the sentinel or a null from a failed lookup leaves the
                // box empty.
                if (_deviceImeis.TryGetValue(currentDeviceId, out object imeiAsObject) && imeiAsObject is string imei)
                {
                    DeviceImeiTextBox.Text = imei;
                }

                ShowDeviceSessionDetailsButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
            }
        }

        /// <summary>
        /// Asks for the password until the certificate loads with a private key or the user
        /// cancels, then uploads the file and registers the uploaded file id with the password in
        /// base64.
        /// </summary>
        private async void UploadCertificateButton_OnClick(object sender, RoutedEventArgs e)
        {
            string fileName = CertificateFile.Text;
            string plainText = null;
                
            CertificatePasswordWindow certPasswordWindow;
            // Each pass opens a fresh password window for the same file; errors reopen it, cancel
            // returns.
            while (true)
            {
                certPasswordWindow = new CertificatePasswordWindow(fileName)
                {
                    Owner = this,
                    ShowInTaskbar = false,
                    ShowActivated = true
                };

                // Disable this (parent) window until the dependent window is closed. 
                // Note that you cannot do this in WPF with a modal parent+modal child!
                // Without this workaround, the parent window has its z-order raised right after the child is closed!

                IsHitTestVisible = false;
                // Disabling this window by hand keeps the password window modal without raising
                // this window after it closes.
                Focusable = false;
                IsEnabled = false;
                try
                {
                    if (certPasswordWindow.ShowDialog() != true)
                    {
                        return;
                    }
                }
                finally
                {
                    this.IsEnabled = true;
                    this.Focusable = true;
                    this.IsHitTestVisible = true;
                }

                // Read after the dialog closes; it is kept for the base64 step below.
                plainText = certPasswordWindow.CertificatePasswordBox.Password;

                try
                {
                    // Check if cert can be loaded with the provided password
                    var cert = new X509Certificate2(fileName, plainText);
                    // A wrong password or unreadable file raises CryptographicException, mapped to
                    // the invalid-password message; a certificate without a private key throws the
                    // other message. Both show the error and prompt again.
                    if (!cert.HasPrivateKey)
                    {
                        throw new Exception(L10N.Error_CertificatePrivateKeyMissing);
                    }
                }
                catch (CryptographicException)
                {
                    _lastError = new Exception(L10N.Error_InvalidCertificatePassword);
                    TryShowLastError();
                    continue;
                }
                catch (Exception ex)
                {
                    _lastError = ex;
                    TryShowLastError();
                    continue;
                }

                // Reached only when the certificate loaded and has a private key.
                break;
            }

            Settings settings = Settings.Current;

            string base64Password = null;
            // An empty password is sent as null rather than as an empty base64 string.
            if (!string.IsNullOrEmpty(plainText))
            {
                // UTF-8 bytes then base64: "abc" becomes bytes 61 62 63 and then "YWJj".
                byte[] pwdBuffer = Encoding.UTF8.GetBytes(plainText);
                base64Password = Convert.ToBase64String(pwdBuffer, Base64FormattingOptions.None);
            }

            DisableFormElementsDuringRemoteRequest();
            try
            {
                var uploadResult = await AuthenticatedWorkHelper.TryAuthenticatedWorkAsync(this, async (CookieStore.CookieInfo cookieInfo) =>
                {
                    return await BackgroundWork.ExecuteAsync(this, L10N.UiText_UploadFileOperationTitle, L10N.UiText_UploadFileOperationMessage, settings.GetLocalizedInfoHeader(), async () =>
                    {
                        cookieInfo.LastRequest = DateTime.UtcNow;
                        return RestClient.UploadFileAsMultipartFormData(settings.UrlBaseWithoutTrailingSlash, cookieInfo.Cookie, fileName);
                    }, false);
                }, null, RequiredSessionType.Any);

                // Failed authentication ends silently; the finally still re-enables the form.
                if (!uploadResult.Succeeded)
                {
                    return;
                }

                // An upload without a file id also ends without a message.
                if (string.IsNullOrEmpty(uploadResult.Value.Id))
                {
                    return;
                }

                var serverJsonRpcUrl = settings.UrlBaseWithoutTrailingSlash + "/json.rpc";
                // The second request reuses the captured upload result for the file id.
                var registerResult = await AuthenticatedWorkHelper.TryAuthenticatedWorkAsync(this, async (CookieStore.CookieInfo cookieInfo) =>
                {
                    return await BackgroundWork.ExecuteAsync<Exception>(this, L10N.UiText_ContactingWebServiceTitle, L10N.UiText_PleaseWaitAMoment, settings.GetLocalizedInfoHeader(), async () =>
                    {
                        cookieInfo.LastRequest = DateTime.UtcNow;
                        var client = new JsonRpcClient(serverJsonRpcUrl);
                        client[cookieInfo.Cookie.Name] = cookieInfo.Cookie;
                        try
                        {
                            client.CallSingle("Extension.Execute", new Dictionary<string, object>
                            {
                                { "extension", "FiskalizujOnline.RegisterCertificate" },
                                { "args", new Dictionary<string, object>
                                {
                                    { "FileId", uploadResult.Value.Id },
                                    { "PasswordBase64", base64Password },
                                }},
                            });
                            return null;
                        }
                        catch (Exception ex)
                        {
                            if (client[cookieInfo.Cookie.Name] != null)
                            {
                                return ex;
                            }

                            throw;
                        }
                    }, false);
                }, null, RequiredSessionType.Any);

                Exception error = registerResult.Value;
                if (error != null)
                {
                    _lastError = error;
                    TryShowLastError();
                    return;
                }

                // Clearing the path fires the text-changed handler, which disables the upload
                // button again.
                CertificateFile.Clear();
                CertificateFile.Focus();
                ShowUploadCheckMarkWithTimeout();
            }
            catch (Exception ex)
            {
                _lastError = ex;
                TryShowLastError();
            }
            finally
            {
                EnableFormElements();
            }
        }

        private void SelectCertificateFileButton_OnClick(object sender, RoutedEventArgs e)
        {
            SelectFile();
        }

        /// <summary>
        /// Enabled only for a non-blank path naming an existing file after trimming; refreshed on
        /// every text change and after picking a file.
        /// </summary>
        public bool IsUploadCertificateButtonEnabled
        {
            get { return !string.IsNullOrWhiteSpace(CertificateFile.Text) && File.Exists(CertificateFile.Text.Trim()); }
        }

        private void CertificateFile_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            UploadCertificateButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
        }

        /// <summary>
        /// Enter in the path box opens the file picker.
        /// </summary>
        private void CertificateFile_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                SelectFile();
            }
        }

        /// <summary>
        /// Lets the user pick a .p12 or .pfx file (or any file); a pick fills the path box and
        /// moves focus to Upload, a cancel returns focus to the box.
        /// </summary>
        private void SelectFile()
        {
            var ofd = new OpenFileDialog();
            ofd.Filter = $"Certificate files (*.p12;*.pfx)|*.p12;*.pfx|All files (*.*)|*.*";
            ofd.FilterIndex = 0;
            ofd.CheckFileExists = true;
            // The title is the localized label minus trailing colons: "Certificate file:" gives
            // "Certificate file".
            ofd.Title = L10N.UiText_SettingsCertificateFileLabel.ToString().TrimEnd(':');

            if (ofd.ShowDialog(this) == true)
            {
                CertificateFile.Text = ofd.FileName;
                // Caret at the start with nothing selected.
                CertificateFile.SelectionStart = 0;
                CertificateFile.SelectionLength = 0;
                UploadCertificateButton.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
                UploadCertificateButton.Focus();
            }
            else
            {
                CertificateFile.Focus();
            }
        }

        /// <summary>
        /// Shows the interactive session cookie; confirming clears the cookie value, stores the
        /// info back and refreshes bindings so the session buttons match the store.
        /// </summary>
        private void ShowInteractiveSessionDetailsButton_OnClick(object sender, RoutedEventArgs e)
        {
            var sessionInfo = CookieStore.Instance.FindInteractiveSessionCookie();
            if (sessionInfo != null)
            {
                var detailsWindow = new CookieDetailsWindow(sessionInfo)
                {
                    Owner = this,
                    ShowInTaskbar = false,
                    ShowActivated = true
                };

                // Disable this (parent) window until the dependent window is closed. 
                // Note that you cannot do this in WPF with a modal parent+modal child!
                // Without this workaround, the parent window has its z-order raised right after the child is closed!

                IsHitTestVisible = false;
                Focusable = false;
                IsEnabled = false;
                try
                {
                    // Same parent-disabling as in the certificate prompt, restored in finally.
                    if (detailsWindow.ShowDialog() == true)
                    {
                        sessionInfo.Cookie = null;
                        CookieStore.Instance.SetInteractiveSessionCookie(sessionInfo);
                        UpdateControlBindings();
                    }
                }
                finally
                {
                    IsHitTestVisible = true;
                    Focusable = true;
                    IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Same as the interactive variant but for the device session cookie.
        /// </summary>
        private void ShowDeviceSessionDetailsButton_OnClick(object sender, RoutedEventArgs e)
        {
            var sessionInfo = CookieStore.Instance.FindDeviceSessionCookie();
            if (sessionInfo != null)
            {
                var detailsWindow = new CookieDetailsWindow(sessionInfo)
                {
                    Owner = this,
                    ShowInTaskbar = false,
                    ShowActivated = true
                };

                // Disable this (parent) window until the dependent window is closed. 
                // Note that you cannot do this in WPF with a modal parent+modal child!
                // Without this workaround, the parent window has its z-order raised right after the child is closed!

                IsHitTestVisible = false;
                Focusable = false;
                IsEnabled = false;
                try
                {
                    if (detailsWindow.ShowDialog() == true)
                    {
                        sessionInfo.Cookie = null;
                        CookieStore.Instance.SetDeviceSessionCookie(sessionInfo);
                        UpdateControlBindings();
                    }
                }
                finally
                {
                    IsHitTestVisible = true;
                    Focusable = true;
                    IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Appends the stack trace only when the banner shows exactly the trimmed message of
        /// _lastError; a translated JSON-RPC message differs, so then only the banner text is
        /// copied.
        /// </summary>
        private void CopyErrorMessageToClipboard_OnClick(object sender, RoutedEventArgs e)
        {
            string msg = ErrorTextBlock.Text;

            // A message from ValidatePrerequisites on OK is never stored in _lastError, so it is
            // copied without a trace unless the texts happen to match.
            if (_lastError != null && msg == _lastError.Message?.Trim())
            {
                Clipboard.SetText(msg + _lastError.StackTrace);
            }
            else
            {
                Clipboard.SetText(msg);
            }
        }

        /// <summary>
        /// Debug tab buttons that list the printers attached to the named port monitor.
        /// </summary>
        private void EnumerateDDDPrinterPortsButton_OnClick(object sender, RoutedEventArgs e)
        {
            DebugHelpers.ShowPrinterNamesUnderMonitor("TORBEVIA.PRO Printer Monitor");
        }

        private void EnumeratePdfcmonPrinterPortsButton_OnClick(object sender, RoutedEventArgs e)
        {
            DebugHelpers.ShowPrinterNamesUnderMonitor("pdfcmon");
        }

        /// <summary>
        /// Stores a URL that parses as absolute straight into the pushed settings copy, so remote
        /// actions before OK use it; other text stays only in the box.
        /// </summary>
        private void Url_OnLostFocus(object sender, RoutedEventArgs e)
        {
            var urlAttempt = Url.Text.Trim().TrimEnd('/');
            try
            {
                if (Uri.TryCreate(urlAttempt, UriKind.Absolute, out _))
                {
                    Settings.Current.UrlBaseWithoutTrailingSlash = urlAttempt;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears the active device so Link becomes available for a new one.
        /// </summary>
        private void AddNewUnlinkedDeviceButton_OnClick(object sender, RoutedEventArgs e)
        {
            ClearCurrentDevice();
        }

        /// <summary>
        /// Moves to the device after the active one, wrapping around; with none active the first is
        /// taken. The device session cookie is removed and the form refreshed, which starts an IMEI
        /// lookup. Nothing is saved until OK.
        /// </summary>
        private void ChooseDeviceButton_OnClick(object sender, RoutedEventArgs e)
        {
            Settings settings = Settings.Current;

            List<string> availableDevices = settings.AvailableDeviceIds;
            if (IsDeviceIdAssigned)
            {
                int i = 0;
                for (int j = 0; j < availableDevices.Count; j++)
                {
                    if (string.Equals(ActiveDeviceId, availableDevices[j], StringComparison.OrdinalIgnoreCase))
                    {
                        i = j + 1;
                        break;
                    }
                }

                // Example: list [A, B, C] with C active gives i = 3, which wraps to A; an active
                // id not found leaves i at 0.
                if (i >= availableDevices.Count)
                {
                    i = 0;
                }

                settings.DeviceId = availableDevices[i];
            }
            else if (availableDevices.Count > 0)
            {
                settings.DeviceId = availableDevices[0];
            }

            // Choosing a device drops the device session cookie before the form is refreshed.
            var deviceCookie = CookieStore.Instance.FindDeviceSessionCookie();
            CookieStore.Instance.RemoveSessionCookie(deviceCookie, true); // Choosing a new device requires a new session
            UpdateFormFromSettings();
        }

        /// <summary>
        /// The interval box's enabled state is bound to the checkbox state, so it is refreshed on
        /// each click.
        /// </summary>
        private void AutoUpdatesEnabledCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            AutoUpdateIntervalHoursTextBox.GetBindingExpression(IsEnabledProperty)?.UpdateTarget();
        }
    }
}
