/*
 * A WPF login dialog that checks a username and password against a JSON-RPC server on a background
 * task and, on success, exposes the client and session details through its properties before
 * setting DialogResult to true. On load it focuses the field that needs input, replays any error
 * passed in and, when silent login is requested and both fields are filled, queues an automatic OK
 * click. Every error goes through ShowErrorWithTimeout, which can turn one embedded anchor tag
 * into a clickable Hyperlink. A shared DispatcherTimer then fades the error out unless the mouse
 * rests on the panel. _lastError feeds the error display, the replay button and the clipboard
 * copy, and each failed login replaces it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using D3.Client;
using Newtonsoft.Json.Linq;

namespace FiscalPrinter
{
  public partial class AuthWindow : Window, IEventCloningHelper
  {
    /// <summary>
    /// Used both to build the JSON-RPC endpoint and to resolve relative links in error messages, so
    /// a trailing slash here would produce a double slash in both.
    /// </summary>
    readonly string _serverUrlWithoutTrailingSlash;
    readonly bool _trySilent;
    /// <summary>
    /// Starts as the error handed in by the caller and is overwritten by every failed
    /// authentication.
    /// </summary>
    Exception _lastError;
    readonly string _organizationId;
    readonly string _serverJsonRpcUrl;
    /// <summary>
    /// One timer is reused for every error and is stopped before each new display, so only the
    /// latest timeout is pending.
    /// </summary>
    readonly DispatcherTimer _errorTimeoutTimer;
    /// <summary>
    /// Holds the running fade so a newer error can stop it; the storyboard's Completed handler
    /// clears it.
    /// </summary>
    Storyboard _errorFadeOutAnimation;
    /// <summary>
    /// Captured on load so EnableFormElements can restore it after the wait cursor.
    /// </summary>
    Cursor _defaultCursor;

    public AuthWindow(
      string username,
      string password,
      string organizationId,
      string serverUrlWithoutTrailingSlash,
      bool trySilent,
      Exception priorError
    )
    {
      InitializeComponent();
      Title = L10N.UiText_AppTitle;

      CopyErrorMessageToClipboard.Inlines.Clear();
      CopyErrorMessageToClipboard.Inlines.Add(L10N.UiText_CopyErrorDetails.ToString());

      UsernameTextBox.Text = username;
      PasswordPasswordBox.Password = password;
      // Remembering the password is preselected except when a debugger is attached.
      RememberPasswordCheckBox.IsChecked = !System.Diagnostics.Debugger.IsAttached;

      if (UIFlow.Current.IsSettingsWindowOpen)
      {
        // prevent recursion
        SettingsButton.Visibility = Visibility.Hidden;
      }

      _organizationId = organizationId;
      _serverUrlWithoutTrailingSlash = serverUrlWithoutTrailingSlash;
      _trySilent = trySilent;
      _lastError = priorError;

      _serverJsonRpcUrl = serverUrlWithoutTrailingSlash + "/json.rpc";

      // A DispatcherTimer ticks on the UI thread, so its handler can touch ErrorPanel directly.
      _errorTimeoutTimer = new DispatcherTimer();
      _errorTimeoutTimer.Tick += ErrorTimeout_Tick;
    }

    /// <summary>
    /// Set only by a successful TryAuthenticateAsync and left null otherwise.
    /// </summary>
    public JsonRpcClient Client { get; private set; }
    public string AuthenticatedUserPrimaryUsername { get; private set; }
    public string AuthenticatedOrganizationId { get; private set; }
    public string AuthenticatedOrganizationTitle { get; private set; }
    public Visibility LastErrorVisibility => _lastError != null ? Visibility.Visible : Visibility.Hidden;

    private void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
      _defaultCursor = this.Cursor ?? Cursors.Arrow;

      UIFlow.Current.BringWindowToTop(this);

      HideError(animate: false);
      L10N.Current.RestructureFormattedUiElements(this);

      if (string.IsNullOrEmpty(UsernameTextBox.Text))
      {
        UsernameTextBox.Focus();
        UsernameTextBox.SelectAll();
      }
      else
      {
        PasswordPasswordBox.Focus();
        PasswordPasswordBox.SelectAll();
      }

      TryShowLastError();
      DialogResult = null;

      // Posting at ApplicationIdle lets the window finish loading and rendering before the login
      // runs; OkButton is passed as the sender.
      if (_trySilent && !string.IsNullOrEmpty(UsernameTextBox.Text) && !string.IsNullOrEmpty(PasswordPasswordBox.Password))
      {
        // Try automatically
        this.Dispatcher.BeginInvoke(new RoutedEventHandler(OkButton_Click), DispatcherPriority.ApplicationIdle,
                                    OkButton, null);
      }
    }

    /// <summary>
    /// The fade runs opacity from 1 to 0 over 0.8 s. FillBehavior.Stop drops the animated value at
    /// the end, so the Completed handler must hide the panel; ShowErrorWithTimeout resets Opacity
    /// to 1 when it shows the next error.
    /// </summary>
    private void HideError(bool animate)
    {
      if (animate)
      {
        // Stopping an earlier fade keeps two storyboards from driving the same Opacity.
        _errorFadeOutAnimation?.Stop();

        DoubleAnimation animation = new DoubleAnimation
        {
          From = 1,
          To = 0,
          FillBehavior = FillBehavior.Stop,
          BeginTime = TimeSpan.Zero,
          Duration = new Duration(TimeSpan.FromSeconds(0.8))
        };

        Storyboard board = new Storyboard();
        board.Children.Add(animation);
        Storyboard.SetTarget(animation, ErrorPanel);
        Storyboard.SetTargetProperty(animation, new PropertyPath(OpacityProperty));

        board.Completed += (sender, args) =>
        {
          ErrorPanel.Visibility = Visibility.Hidden;
          _errorFadeOutAnimation = null;
        };

        board.Begin();

        _errorFadeOutAnimation = board;
      }
      else
      {
        ErrorPanel.Visibility = Visibility.Hidden;
      }
    }

    private void TryShowLastError()
    {
      if (_lastError != null)
      {
        var message = _lastError.Message?.Trim();

        // When the server error carries string data, its translation is shown instead of the
        // exception message.
        if (_lastError is JsonRpcException jsonRpcException && jsonRpcException.Error.Data?.Type == JTokenType.String)
        {
          message = L10N.TranslateDynamicErrorMessage((string) jsonRpcException.Error.Data);
        }

        ShowErrorWithTimeout(message, 3);
        // Re-reads the Visibility binding so the replay button reflects the current _lastError.
        ReplayLastErrorButton.GetBindingExpression(VisibilityProperty)?.UpdateTarget();
      }
    }

    private void ShowErrorWithTimeout(string message, int seconds)
    {
      // A new message cancels both a pending timeout and a fade that is in progress.
      _errorFadeOutAnimation?.Stop();
      _errorTimeoutTimer.Stop();

      // poor man's HTML support to allow embedding <a href=""...>...URL...</a> in error messages
      if (message?.IndexOf("<a", StringComparison.OrdinalIgnoreCase) is int startIndex &&
          startIndex > -1 &&
          message.IndexOf("</a", StringComparison.Ordinal) is int endIndex &&
          endIndex > startIndex)
      {
        try
        {
          // Only the first "<a" (case-insensitive) and the first "</a" (case-sensitive) are
          // considered. In "See <a href=\"/help\">Help</a>.", adding 4 skips past "</a>", linkTag
          // becomes the whole anchor, and the text on each side becomes a plain Run.
          int closingTagContentEndIndex = endIndex + 4;
          string linkTag = message.Substring(startIndex, closingTagContentEndIndex - startIndex).Trim();
          string textBeforeHyperlink = startIndex > 0 ? message.Substring(0, startIndex) : string.Empty;
          string textAfterHyperlink = closingTagContentEndIndex < message.Length
              ? message.Substring(closingTagContentEndIndex) : string.Empty;

          int openingTagContentEndIndex = linkTag.IndexOf('>') + 1;
          var hrefAttributeNameIndex = linkTag.IndexOf("href", StringComparison.OrdinalIgnoreCase) + 4;
          var hrefAttributeStartIndex = linkTag.IndexOf('=', hrefAttributeNameIndex) + 1;
          // The href value runs from after the first '=' that follows "href" up to the first '>',
          // with spaces and quotes trimmed, giving "/help"; linkContent is what lies between that
          // '>' and the final four characters, giving "Help".
          var linkHref = linkTag.Substring(hrefAttributeStartIndex, openingTagContentEndIndex - hrefAttributeStartIndex - 1).Trim(' ', '"');
          var linkContent = linkTag.Substring(openingTagContentEndIndex, linkTag.Length - openingTagContentEndIndex - 4);

          Uri hLinkUri = new Uri(linkHref, UriKind.RelativeOrAbsolute);

          if (!hLinkUri.IsAbsoluteUri)
          {
            hLinkUri = new Uri($"{_serverUrlWithoutTrailingSlash}/" + hLinkUri.OriginalString.TrimStart('/'));
          }

          // pass configured locale to link
          string activeCulture;
          if (string.IsNullOrEmpty(hLinkUri.Query) && (activeCulture = Settings.Current.LocalizationCulture) != null)
          {
            var queryString = "culture=" + activeCulture;
            hLinkUri = new Uri(hLinkUri.OriginalString + "?" + queryString, UriKind.Absolute);
          }

          ErrorTextBlock.Inlines.Clear();

          ErrorTextBlock.Inlines.Add(new Run(textBeforeHyperlink));

          var hyperLink = new Hyperlink(new Run(linkContent))
          {
            NavigateUri = hLinkUri,
            Foreground = Brushes.LightBlue,
            ToolTip = L10N.UiText_OpenUrlInBrowser,
            Focusable = false
          };
          hyperLink.RequestNavigate += Hyperlink_OnRequestNavigate;

          ErrorTextBlock.Inlines.Add(hyperLink);

          ErrorTextBlock.Inlines.Add(new Run(textAfterHyperlink));
        }
        catch
        {
          // Any parsing failure, such as an out-of-range Substring or a malformed URI, falls back
          // to showing the raw message, markup included.
          ErrorTextBlock.Text = message;
        }
      }
      else
      {
        // no string contains a hyperlink
        ErrorTextBlock.Text = message;
      }

      ErrorPanel.Opacity = 1;
      ErrorPanel.Visibility = Visibility.Visible;

      // With zero or fewer seconds the error stays visible until it is replaced.
      if (seconds > 0)
      {
        _errorTimeoutTimer.Interval = TimeSpan.FromSeconds(seconds);
        _errorTimeoutTimer.Start();
      }

      SystemSounds.Hand.Play();
    }

    private void ErrorTimeout_Tick(object sender, EventArgs e)
    {
      // The timer is one-shot per error, so it is stopped before the fade starts.
      var timer = (DispatcherTimer) sender;
      timer.Stop();
      HideError(animate: true);
    }

    private void ErrorPanel_OnMouseEnter(object sender, MouseEventArgs e)
    {
      _errorTimeoutTimer.Stop();
    }

    private void ErrorPanel_OnMouseLeave(object sender, MouseEventArgs e)
    {
      // Leaving the panel restarts the full interval rather than resuming the remaining time.
      _errorTimeoutTimer.Start();
    }

    private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      // Shell execution opens the link in the default browser; disposing the Process only releases
      // this process's handle.
      var proc = Process.Start(new ProcessStartInfo
      {
        FileName = e.Uri.AbsoluteUri,
        UseShellExecute = true
      });
      proc?.Dispose();
    }

    #region Authentication

    private async void OkButton_Click(object sender, RoutedEventArgs e)
    {
      if (await TryAuthenticateAsync())
      {
        DialogResult = true;
      }
    }

    private void UsernameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Return)
      {
        PasswordPasswordBox.Focus();
        PasswordPasswordBox.SelectAll();
      }
    }

    private async void PasswordPasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Return)
      {
        if (await TryAuthenticateAsync())
        {
          DialogResult = true;
        }
      }
    }

    /// <summary>
    /// Checks run in order: username required, no colon in the username, password required. Each
    /// failure focuses the offending field, shows a 3-second error and returns false without
    /// contacting the server.
    /// </summary>
    private async Task<bool> TryAuthenticateAsync()
    {
      var username = UsernameTextBox.Text.Trim();
      if (string.IsNullOrEmpty(username))
      {
        UsernameTextBox.Focus();
        UsernameTextBox.SelectAll();

        ShowErrorWithTimeout(L10N.Error_UsernameIsRequired, 3);
        return false;
      }

      if (username.IndexOf(':') > -1)
      {
        UsernameTextBox.Focus();
        UsernameTextBox.SelectAll();

        ShowErrorWithTimeout(L10N.Error_InvalidCredentials, 3);
        return false;
      }

      var password = PasswordPasswordBox.Password;
      if (string.IsNullOrEmpty(password))
      {
        PasswordPasswordBox.Focus();
        PasswordPasswordBox.SelectAll();

        ShowErrorWithTimeout(L10N.Error_PasswordIsRequired, 3);
        return false;
      }

      // Control values are read here on the UI thread because the Task.Run body below must not
      // touch controls.
      var persist = RememberPasswordCheckBox.IsChecked;

      try
      {
        DisableFormElementsDuringRemoteRequest();
        try
        {
          // This is a two-step challenge login. IdentifyUsername returns a challenge, and
          // AuthenticateUsername receives a proof computed from the username, the password and
          // that challenge. The password goes only to Auth.ComputeProof and is not placed in
          // either call's parameters.
          var result = await Task.Run(() =>
          {
            var client = new JsonRpcClient(_serverJsonRpcUrl);

            string challenge = (string)client.CallSingle("Auth.IdentifyUsername",
              new Dictionary<string, object>
              {
                {"username", username}
              });

            var authResult = client.CallSingle("Auth.AuthenticateUsername",
              new Dictionary<string, object>
              {
                {"challenge", challenge},
                {"proof", Auth.ComputeProof(username, password, challenge)},
                {"orgid", _organizationId},
                {"persist", persist},
                {"returnSessionInfo", true}
              });

            // These keys are read because returnSessionInfo was requested in the call above.
            var authenticatedUserPrimaryUsername = (string)authResult["identity.username"];
            var authenticatedOrganizationId = (string)authResult["organization.id"];
            var authenticatedOrganizationTitle = (string)authResult["organization.title"];

            return new Tuple<JsonRpcClient, string, string, string>(
              client,
              authenticatedUserPrimaryUsername,
              authenticatedOrganizationId,
              authenticatedOrganizationTitle
            );
          });

          // After the await, execution is back on the UI thread, so the results are stored here
          // instead of inside the task.
          this.Client = result.Item1;
          this.AuthenticatedUserPrimaryUsername = result.Item2;
          this.AuthenticatedOrganizationId = result.Item3;
          this.AuthenticatedOrganizationTitle = result.Item4;
        }
        finally
        {
          // Re-enabling in finally restores the form on both paths, before the catch block shows
          // the error.
          EnableFormElements();
        }


        return true;
      }
      catch (Exception ex)
      {
        // Storing the exception lets the replay button and the clipboard copy use it later.
        _lastError = ex;
        TryShowLastError();

        UsernameTextBox.Focus();
        UsernameTextBox.SelectAll();

        return false;
      }
    }

    private void DisableFormElementsDuringRemoteRequest()
    {
      UsernameTextBox.IsEnabled = false;
      PasswordPasswordBox.IsEnabled = false;
      RememberPasswordCheckBox.IsEnabled = false;
      OkButton.IsEnabled = false;
      CancelButton.IsEnabled = false;

      PacifierProgressBar.Visibility = Visibility.Visible;
      Cursor = Cursors.Wait;
    }

    private void EnableFormElements()
    {
      UsernameTextBox.IsEnabled = true;
      PasswordPasswordBox.IsEnabled = true;
      RememberPasswordCheckBox.IsEnabled = true;
      OkButton.IsEnabled = true;
      CancelButton.IsEnabled = true;

      PacifierProgressBar.Visibility = Visibility.Hidden;
      Cursor = _defaultCursor;
    }

    #endregion

    /// <summary>
    /// Supplies a handler only for RequestNavigate on Hyperlink elements and returns the default
    /// value, null, for every other element and event.
    /// </summary>
    public T GetEventHandler<T>(DependencyObject element, string eventName) where T : Delegate
    {
      switch (element)
      {
        // we don't want to generate events on all instances of specific XAML element types but rather just on certain instances that we know will required
        // dynamic, event-rich content generated after this window handler was called
        case Hyperlink hyperlink when eventName == nameof(Hyperlink.RequestNavigate):
          return (T) (Delegate) new RequestNavigateEventHandler(Hyperlink_OnRequestNavigate);
      }

      return default;
    }

    private void ReplayLastErrorButton_OnClick(object sender, RoutedEventArgs e)
    {
      TryShowLastError();
    }

    private async void SettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
      await App.ShowSettingsAsync(this, null, validatePrerequisites: false, openOnlyIfInvalid: false);
    }

    private void CopyErrorMessageToClipboard_OnClick(object sender, RoutedEventArgs e)
    {
      string currentMessage = ErrorTextBlock.Text;

      // The stack trace is appended only when the shown text equals the raw exception message, so
      // translated or hyperlinked errors are copied without it.
      if (_lastError != null && currentMessage == _lastError.Message?.Trim())
      {
        System.Windows.Clipboard.SetText(currentMessage + _lastError.StackTrace);
      }
      else
      {
        System.Windows.Clipboard.SetText(currentMessage);
      }
    }
  }
}
