/*
 * Builds the program's UI text from English defaults held in static properties, and replaces them
 * with translations from a per-culture JSON file when one is found. Each static property returns
 * an L10NString whose key is the property's own name, read from the call stack, so turning it into
 * text goes through L10N.Current. Current looks the key up first among the loaded translations and
 * then among the defaults. The constructor gathers the defaults by reflection before loading the
 * JSON, and Current must hold an instance before any keyed L10NString is converted.
 * RestructureFormattedUiElements separately rebuilds a window's TextBlocks whose inlines carry a
 * StaticL10NArg ordinal, splitting each block's text at "{n}" placeholders and putting the marked
 * inlines there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Navigation;
using Newtonsoft.Json.Linq;

namespace FiscalPrinter
{
  /// <summary>
  /// Lets RestructureFormattedUiElements attach a window's handler to the copies it makes of an
  /// element; null means the element gets none.
  /// </summary>
  public interface IEventCloningHelper
  {
    /// <summary>
    /// Returns the handler of the named event on the element, so it can be attached to a XAML copy
    /// of that element, which has no handlers; the only call in this code asks for RequestNavigate
    /// on a Hyperlink.
    /// </summary>
    T GetEventHandler<T>(DependencyObject element, string eventName) where T : Delegate;
  }

  /// <summary>
  /// Holds the static English defaults, the translations loaded for one culture, and helpers that
  /// turn keys, L10NString values and marked TextBlocks into localized text.
  /// </summary>
  public class L10N
  {
    public static readonly DependencyProperty StaticL10NKeyProperty =
      DependencyProperty.RegisterAttached("StaticL10NKey", typeof(string), typeof(L10N), new FrameworkPropertyMetadata(null));

    /// <summary>
    /// On an Inline inside a TextBlock, a value n marks that inline as argument {n} for
    /// RestructureFormattedUiElements; null leaves it as ordinary text.
    /// </summary>
    public static readonly DependencyProperty StaticL10NArgProperty =
      DependencyProperty.RegisterAttached("StaticL10NArg", typeof(int?), typeof(L10N), new FrameworkPropertyMetadata(null));

    /// <summary>
    /// A null obj throws ArgumentNullException before GetValue is reached; the other three
    /// accessors check in the same way.
    /// </summary>
    public static string GetStaticL10NKey(DependencyObject obj)
    {
      if (obj == null)
        throw new ArgumentNullException(nameof(obj));
      return (string)obj.GetValue(StaticL10NKeyProperty);
    }

    public static void SetStaticL10NKey(DependencyObject obj, string value)
    {
      if (obj == null)
        throw new ArgumentNullException(nameof(obj));
      obj.SetValue(StaticL10NKeyProperty, value);
    }

    public static int? GetStaticL10NArg(DependencyObject obj)
    {
      if (obj == null)
        throw new ArgumentNullException(nameof(obj));
      return (int?)obj.GetValue(StaticL10NArgProperty);
    }

    public static void SetStaticL10NArg(DependencyObject obj, int? value)
    {
      if (obj == null)
        throw new ArgumentNullException(nameof(obj));
      obj.SetValue(StaticL10NArgProperty, value);
    }

    /// <summary>
    /// A UI string made of an English default Value, a Key taken from the L10N property that
    /// created it, and other L10NStrings that fill its {n} placeholders.
    /// </summary>
    public readonly struct L10NString
    {
      private readonly L10NString[] _args;

      public L10NString(string value, params L10NString[] args)
      {
        // With no extra arguments, params supplies an empty array, so _args is non-null for both
        // the one-argument call and the implicit conversion.
        _args = args;

        string key = null;
        // Frame 1 is the immediate caller. When a getter such as UiText_AppTitle calls this
        // constructor directly, that frame is get_UiText_AppTitle and the key becomes
        // "UiText_AppTitle"; this branch accepts a getter on any type.
        var frame = new StackFrame(1);
        var method = frame.GetMethod();
        if (method.IsSpecialName && method.Name.StartsWith("get_"))
          key = method.Name.Substring("get_".Length);
        else if (method.Name == "op_Implicit")
        {
          // A property that returns a string literal reaches this constructor through the implicit
          // string operator, so its getter is one frame further up; here that getter must be
          // declared on L10N to supply a key.
          var frame2 = new StackFrame(2);
          var method2 = frame2.GetMethod();
          if (method2 != null && method2.DeclaringType == typeof(L10N) && method2.Name.StartsWith("get_"))
            key = method2.Name.Substring("get_".Length);
        }
        else if (Debugger.IsAttached)
          Debugger.Break();

        // When no getter is found, Key stays null: ToString then gives Value and TranslateByKey
        // gives a marker. An attached debugger is stopped first, while the calling frame is still
        // on the stack.
        Key = key;
        Value = value;
      }

      public string Key { get; }
      public string Value { get; }

      /// <summary>
      /// Converting to string yields the translation when a key exists, otherwise the raw Value.
      /// </summary>
      public static implicit operator string(L10NString s) => s.ToString();
      public static implicit operator L10NString(string s) => new L10NString(s);

      public override string ToString()
      {
        // An empty key counts as no key, so the English Value is returned untranslated.
        return !string.IsNullOrEmpty(Key)
          ? TranslateByKey()
          : Value;
      }

      public string TranslateByKey()
      {
        if (Key != null)
        {
          // The text found is then formatted with this value's own arguments, each translated in
          // the same way with its own arguments. Without translations, UiText_AppTitle becomes
          // "ReceiptService.example - Fiscal Printer". This requires Current to be set and every
          // argument to carry a key.
          var formatString = Current.GetLocalizedStringByKey(Key);
          // With no arguments of its own, the text is returned without formatting, so a
          // placeholder stays in it; UiText_AuthCredentialsTipHyperLinkedPattern comes back with
          // "{0}" intact.
          if (_args.Length == 0)
            return formatString;

          var argsList = new List<object>(_args.Length);
          for (int idx = 0; idx < _args.Length; idx++)
            argsList.Add(_args[idx].TranslateByKey());
          // Arguments may be nested. UiText_SettingsWindowTitle formats its text with
          // UiText_AppTitle, which is itself formatted with UiText_WebServiceTitle, so by default
          // it gives "Configure ReceiptService.example - Fiscal Printer account".
          return string.Format(formatString, argsList.ToArray());
        }
        else
        {
          // A keyless value yields a visible marker around its English text rather than that text
          // alone.
          return $"#L10N.ValueHasNoKey({Value})";
        }
      }
    }


    /// <summary>
    /// Each property builds a new L10NString on every read, so the stack lookup runs each time. The
    /// property name is the key and the literal is the English default.
    /// </summary>
    public static L10NString Error_ServiceUrlIsNotConfigured => "Service URL is not configured or is invalid.";
    public static L10NString Error_DDDPrinterIsNotInstalled => "DDD printer is not installed.";
    public static L10NString Error_DDDPrinterCouldNotBeInstalled => "DDD printer could not be installed.";

    public static L10NString Error_PhysicalPrinterIsNotSelected => "Physical printer is not selected or is invalid.";
    public static L10NString Error_SettingsAreNotProperlyConfigured => "Settings are not properly cofigured. Unable to continue.";
    public static L10NString Error_UsernameIsRequired => "Username is required.";
    public static L10NString Error_InvalidCredentials => "Invalid username or password.";
    public static L10NString Error_PasswordIsRequired => "Password is required.";

    /// <summary>
    /// By default this reads "Payment device is not known to ReceiptService.example."
    /// </summary>
    public static L10NString Error_UnknownDevice => new L10NString("Payment device is not known to {0}.", UiText_WebServiceTitle);
    public static L10NString Error_CertificatePrivateKeyMissing => "Certificate file does not contain the private key.";
    public static L10NString Error_InvalidCertificatePassword => "Invalid certificate password.";
    public static L10NString Error_WrongDDDPrinterAssociation => "The DDD printer is associated with a different program. Uninstall and re-install the DDD Printer below in order to establish the association with current program.";

    public static L10NString UiText_WebServiceUrlWithoutForwardSlash => "https://receipt-service.example";
    public static L10NString UiText_WebServiceTitle => "ReceiptService.example";
    public static L10NString UiText_AppTitle => new L10NString("{0} - Fiscal Printer", UiText_WebServiceTitle);
    public static L10NString UiText_OpenUrlInBrowser => "Open URL in browser.";
    public static L10NString UiText_PleaseWaitAMoment => "Please, wait a moment...";
    public static L10NString UiText_OKButton => "OK";
    public static L10NString UiText_CancelButton => "Cancel";
    public static L10NString UiText_OpenSettingsButton => "Open settings";
    public static L10NString UiText_ReplayLastErrorButton => "Show last error";
    public static L10NString UiText_GeneralSettingsTab => "General";
    public static L10NString UiText_AdditionalSettingsTab => "Additional";
    public static L10NString UiText_CopyErrorDetails => "Copy";
    public static L10NString UiText_UpdateIsAvailableNotification => "An updated version is available. Please, restart the application to apply it.";
    public static L10NString UiText_AuthWindowTitle => new L10NString("Authenticate at {0}", UiText_WebServiceTitle);
    public static L10NString UiText_AuthUsername => "* Username:";
    public static L10NString UiText_AuthPassword => "* Password:";
    /// <summary>
    /// This value has no arguments, so its "{0}" is left in the text it returns.
    /// </summary>
    public static L10NString UiText_AuthCredentialsTipHyperLinkedPattern => "* - Your username and password as entered at {0}.";
    public static L10NString UiText_AuthRememberPassword => "Remember my password?";
    public static L10NString UiText_AuthAuthenticateAtServiceButton => new L10NString("Authenticate at {0}", UiText_WebServiceTitle);
    public static L10NString UiText_UploadFileOperationTitle => new L10NString("Uploading file to {0}", UiText_WebServiceTitle);
    /// <summary>
    /// Returns the value built inside UiText_PleaseWaitAMoment, whose Key is
    /// "UiText_PleaseWaitAMoment", so translating it uses that key. The defaults table still lists
    /// UiText_UploadFileOperationMessage with the same English text.
    /// </summary>
    public static L10NString UiText_UploadFileOperationMessage => UiText_PleaseWaitAMoment;
    public static L10NString UiText_ContactingWebServiceTitle => new L10NString("Contacting {0}", UiText_WebServiceTitle);
    public static L10NString UiText_AutoOperationModeInfoHeader => "AUTOMATIC MODE";
    public static L10NString UiText_TestOperationModeInfoHeader => "TEST MODE";
    public static L10NString UiText_ProdOperationModeInfoHeader => "PRODUCTION MODE";
    public static L10NString UiText_PreparationWindowTitle => new L10NString("Register template at {0}", UiText_WebServiceTitle);
    public static L10NString UiText_PreparationDeviceMonikerLabel => "Electronic payment device:";
    public static L10NString UiText_PreparationLocalComputerLabel => "(local computer)";
    public static L10NString UiText_PreparationRegisteredTemplateCountLabel => "Active template count:";
    public static L10NString UiText_PreparationOpenSettingsToChangeOperationModeInfo => "* - Open settings to change the preferred operation mode.";
    public static L10NString UiText_PreparationAdditionalTemplatesBillingInfo => "** - Please note that each additional template after the primary one might become subject to billing.";
    public static L10NString UiText_PreparationRegisterTemplateButton => "Register template";
    public static L10NString UiText_PreparationTestStampButton => "Test stamp";
    public static L10NString UiText_SettingsWindowTitle => new L10NString("Configure {0} account", UiText_AppTitle);
    public static L10NString UiText_SettingsServerUrlLabel => "Fiscalization service URL:";
    public static L10NString UiText_SettingsDeviceLabel => "Electronic payment device:";
    public static L10NString UiText_SettingsUnregisteredDeviceLabel => "(unknown device)";
    public static L10NString UiText_SettingsDeviceIdLabel => "ID:";
    public static L10NString UiText_SettingsDeviceMachineLabel => "Computer:";
    public static L10NString UiText_SettingsDeviceUserLabel => "User:";
    public static L10NString UiText_SettingsDeviceIMEILabel => "IMEI:";
    public static L10NString UiText_SettingsLinkDeviceLabel => "Link & store";
    public static L10NString UiText_SettingsVerifyDeviceLabel => "Verify";
    public static L10NString UiText_SettingsForgetDeviceLabel => "Forget";
    public static L10NString UiText_SettingsOperationModeLabel => "Operation mode:";
    public static L10NString UiText_SettingsAutoOperationModeLabel => "Auto";
    public static L10NString UiText_SettingsTestOperationModeLabel => "Test";
    public static L10NString UiText_SettingsProdOperationModeLabel => "Production";
    public static L10NString UiText_SettingsDDDPrinterLabel => "DDD printer:";
    public static L10NString UiText_SettingsDDDPrinterStatusInstalled => "Installed.";
    public static L10NString UiText_SettingsDDDPrinterStatusNotInstalled => "Not installed.";
    public static L10NString UiText_SettingsInstallDDDPrinterButton => "Install";
    public static L10NString UiText_SettingsUninstallDDDPrinterButton => "Remove";
    public static L10NString UiText_SettingsDDDPrinterInstallationTitle => "DDD printer installation";
    public static L10NString UiText_SettingsDDDPrinterUninstallationTitle => "DDD printer removal";
    public static L10NString UiText_SettingsPhysicalPrinterLabel => "Physical printer:";
    public static L10NString UiText_SettingsSilentInteractiveAuthLabel => "Try to silently use last username and password without asking?";
    public static L10NString UiText_SettingsOpenConfigFileButton => "Open configuration file";
    public static L10NString UiText_SettingsConfigChangedLabel => "Configuration changed!";
    public static L10NString UiText_SettingsReloadConfigFileButton => "Reload";
    public static L10NString UiText_SettingsCertificateFileLabel => "Certificate file (.p12 or .pfx):";
    public static L10NString UiText_SettingsUploadCertificateButton => "Upload certificate";
    public static L10NString UiText_SettingsCheckingDeviceIMEILabel => "Checking...";
    public static L10NString UiText_SettingsAddExtraDeviceTooltip => "Add extra device";
    public static L10NString UiText_SettingsChooseActiveDeviceTooltip => "Change active device";

    public static L10NString UiText_PrinterSelectionWindowTitle => "Select physical printer";
    public static L10NString UiText_TemplateSelectionWindowTitle => "Choose a template";
    public static L10NString UiText_CertificatePasswordWindowTitle => "Digital certificate upload";
    public static L10NString UiText_EnterCertificatePasswordLabel => "Certificate password:";
    public static L10NString UiText_CertificatePasswordOkButton => new L10NString("Upload to {0}", UiText_WebServiceTitle);
    public static L10NString UiText_SettingsUseAlternativePrintingMethodLabel => "Use alternative method of physical printing";

    public static L10NString UiText_SettingsAutoUpdatesLabel => "Automatic updates:";
    public static L10NString UiText_SettingsAutoUpdatesEnabledCheckBox => "Check at least once every";
    public static L10NString UiText_SettingsAutoUpdatesHoursLabel => "hours(s)";

    public static L10NString UiText_CookieDetailsUnknownInformation => "(unknown)";
    public static L10NString UiText_SettingsCookiesLabel => "Cookies:";
    public static L10NString UiText_SettingsCookieSessionTypeLabel => "Session type:";
    public static L10NString UiText_SettingsCookieInteractiveSessionType => "Interactive user";
    public static L10NString UiText_SettingsCookieDeviceSessionType => "Noninteractive device";
    public static L10NString UiText_SettingsCookieUsernameLabel => "Username:";
    public static L10NString UiText_SettingsCookieOrganizationTitleLabel => "Organization:";
    public static L10NString UiText_SettingsCookieLastRequestTimeStampLabel => "Time of last request:";
    public static L10NString UiText_SettingsLeaveSessionButton => "Sign out of this session";
    public static L10NString UiText_SettingsCookieCloseButton => "Close";

    /// <summary>
    /// English default text per property name, filled by the constructor and used when no
    /// translation exists.
    /// </summary>
    private readonly Dictionary<string, string> _defaultStringsByKey;
    /// <summary>
    /// Translations loaded from JSON, kept only for keys present in the defaults.
    /// </summary>
    private readonly Dictionary<string, LocalizedStringInfo> _localizedStringsByKey;

    public static string GetByKey(string key)
    {
      // Without a Current instance this returns the not-found marker instead of throwing.
      var current = Current;
      if (current != null)
        return current.GetLocalizedStringByKey(key);
      return $"#L10N.KeyNotFound({key})";
    }

    public L10N(string culture, string externalL10NDir)
    {
      // Both tables ignore case, so a JSON key "uitext_okbutton" matches UiText_OKButton.
      _defaultStringsByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      _localizedStringsByKey = new Dictionary<string, LocalizedStringInfo>(StringComparer.OrdinalIgnoreCase);

      var strType = typeof(L10NString);
      foreach (var pi in typeof(L10N).GetProperties(BindingFlags.Public | BindingFlags.Static))
      {
        // Properties with a public setter are skipped, and so are properties of any other type;
        // Current is excluded by both checks.
        if (pi.GetSetMethod(false) != null)
          continue;
        if (pi.PropertyType != strType)
          continue;
        // Reading the property runs its getter, so the L10NString constructor sees that getter on
        // the stack; only Value is kept. Add throws if two names differ only in case.
        string value = ((L10NString)pi.GetValue(null)).Value;
        _defaultStringsByKey.Add(pi.Name, value);
      }

      if (string.IsNullOrWhiteSpace(culture))
        culture = "en-US";

      JObject l10nStringsObject = null;

      // The name is trimmed and lower-cased, so " de-DE " looks for "l10n.ui-strings.de-de.json".
      string jsonResName = $"l10n.ui-strings.{culture.Trim().ToLowerInvariant()}.json";
      // A file in the external directory takes precedence. If it cannot be read or parsed, the
      // object stays null and the embedded resource is tried next.
      if (!string.IsNullOrEmpty(externalL10NDir) && Directory.Exists(externalL10NDir))
      {
        string jsonFile = Path.Combine(externalL10NDir, jsonResName);
        if (File.Exists(jsonFile))
        {
          try
          {
            // External file found. Trying to read it.
            l10nStringsObject = JObject.Parse(File.ReadAllText(jsonFile));
          }
          catch { }
        }
      }

      if (l10nStringsObject == null)
      {
        try
        {
          var asm = Assembly.GetExecutingAssembly();
          var resNames = new HashSet<string>(asm.GetManifestResourceNames());
          // The resource must match jsonResName exactly; if none does, only defaults are used.
          if (resNames.Contains(jsonResName))
          {
            // Resource file found. Trying to read it.
            using (var resStream = asm.GetManifestResourceStream(jsonResName))
            using (var reader = new StreamReader(resStream, Encoding.UTF8))
            {
              var jsonString = reader.ReadToEnd();
              l10nStringsObject = JObject.Parse(jsonString);
            }
          }
        }
        catch { }
      }

      if (l10nStringsObject != null)
      {
        // Localized strings were found. Trying to process them.
        try
        {
          var allL10nJsonPropertyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
          foreach (var prop in l10nStringsObject.Properties())
          {
            var token = prop.Value;
            // A string value is used as the format with no argument keys. Keys unknown to the
            // defaults are ignored.
            if (token.Type == JTokenType.String)
            {
              string format = (string)prop.Value;
              if (_defaultStringsByKey.ContainsKey(prop.Name))
                _localizedStringsByKey[prop.Name] = new LocalizedStringInfo(format, null);
              allL10nJsonPropertyNames.Add(prop.Name);
            }
            else if (token.Type == JTokenType.Array)
            {
              // In array form, the first element is the format and each later element is a key
              // whose translation fills {0}, {1} and so on, e.g. ["{0} - text",
              // "UiText_WebServiceTitle"].
              var arr = (JArray)token;
              try
              {
                // An empty array or an element that cannot be cast throws here; the inner catch
                // drops only this entry.
                string format = (string)arr[0];
                var args = new List<string>(arr.Count - 1);
                for (int i = 1; i < arr.Count; i++)
                {
                  string s = (string)arr[i];
                  args.Add(s);
                }
                if (_defaultStringsByKey.ContainsKey(prop.Name))
                  _localizedStringsByKey[prop.Name] = new LocalizedStringInfo(format, args);
              }
              catch { }
            }
          }
        }
        catch
        {
          // Something wrong with the file. Revert to default strings.
          _localizedStringsByKey.Clear();
        }
      }

      // This uses the untrimmed name; a name CultureInfo does not know throws
      // CultureNotFoundException, so construction fails after the strings were loaded.
      Culture = CultureInfo.GetCultureInfo(culture);
    }

    /// <summary>
    /// Args holds translation keys, not text; GetLocalizedStringByKey resolves them when the string
    /// is requested.
    /// </summary>
    private struct LocalizedStringInfo
    {
      public LocalizedStringInfo(string format, List<string> args)
      {
        Format = format;
        Args = args;
      }

      public string Format { get; set; }
      public List<string> Args { get; set; }
    }

    /// <summary>
    /// A single global instance that every keyed L10NString conversion and TranslateString read.
    /// </summary>
    public static L10N Current { get; set; }
    public CultureInfo Culture { get; }

    public string GetLocalizedStringByKey(string key)
    {
      // The key must be non-null, because a null dictionary key throws.
      if (_localizedStringsByKey.TryGetValue(key, out var lsi))
      {
        if (lsi.Args == null || lsi.Args.Count == 0)
          return lsi.Format;

        var argsList = new List<object>(lsi.Args.Count);
        foreach (var argKey in lsi.Args)
        {
          string argValue = null;
          // An argument key with no translation yields null, which string.Format shows as empty.
          // With ["{0} - X", "UiText_WebServiceTitle"] and no translation for
          // UiText_WebServiceTitle, the result is " - X".
          if (_localizedStringsByKey.ContainsKey(argKey))
            argValue = GetLocalizedStringByKey(argKey);
          argsList.Add(argValue);
        }
        return string.Format(lsi.Format, argsList.ToArray());
      }
      // Defaults are returned unformatted; the caller's own arguments fill any placeholders.
      if (_defaultStringsByKey.TryGetValue(key, out var s))
        return s;
      return $"#L10N.KeyNotFound({key})";
    }

    public string GetLocalizedDateTime(DateTime value)
    {
      // Only UTC values are shifted to local time; Local and Unspecified values are printed as
      // given, in the culture's general date and time pattern.
      if (value.Kind == DateTimeKind.Utc)
        value = value.ToLocalTime();
      return value.ToString(Culture);
    }

    /// <summary>
    /// Pairs a TextBlock with its text as captured and its marked inlines keyed by ordinal.
    /// </summary>
    private struct LocalizedTextBlockInfo
    {
      public LocalizedTextBlockInfo(TextBlock textBlock, string format, Dictionary<int, Inline> args)
      {
        TextBlock = textBlock;
        Format = format;
        Args = args;
      }

      public TextBlock TextBlock { get; set; }
      public string Format { get; set; }
      public Dictionary<int, Inline> Args { get; set; }
    }

    /// <summary>
    /// Walks the visual tree depth-first and lazily, yielding each TextBlock that has at least one
    /// inline marked with StaticL10NArg.
    /// </summary>
    private static IEnumerable<LocalizedTextBlockInfo> EnumerateTextBlocks(DependencyObject obj)
    {
      if (obj == null)
        yield break;

      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
      {
        var child = VisualTreeHelper.GetChild(obj, i);
        if (child is TextBlock textBlock && textBlock.Inlines.Count > 0)
        {
          var args = new Dictionary<int, Inline>();
          Inline inline = textBlock.Inlines.FirstInline;
          // Follows the NextInline chain, bounded by the collection count.
          for (int inlineIdx = 0; inlineIdx < textBlock.Inlines.Count; inlineIdx++)
          {
            if (inline == null)
              break;
            var ordinalNumber = GetStaticL10NArg(inline);
            if (ordinalNumber.HasValue)
              args.Add(ordinalNumber.Value, inline);
            inline = inline.NextInline;
          }
          if (args.Count > 0)
          {
            // Format is the block's Text read before any change, so the placeholders are looked
            // for in the text as it stands then.
            yield return new LocalizedTextBlockInfo(textBlock, textBlock.Text, args);
          }
        }
        // Recurses into every child, including TextBlocks already yielded.
        foreach (var info in EnumerateTextBlocks(child))
          yield return info;
      }
    }

    /// <summary>
    /// Rebuilds each marked TextBlock as alternating literal pieces and argument inlines, in the
    /// order of the placeholders in its text.
    /// </summary>
    public void RestructureFormattedUiElements(Window window)
    {
      RequestNavigateEventHandler eventHandler;
      foreach (var info in EnumerateTextBlocks(window))
      {
        #region Construct regex for splitting the format string

        var placeholders = new List<string>(info.Args.Count);
        foreach (var kv in info.Args)
        {
          placeholders.Add("{" + kv.Key.ToString(CultureInfo.InvariantCulture) + "}");
        }

        var phToArgMap = new List<Tuple<string, int?>>();
        var argIndexUsageCount = new Dictionary<int, int>();
        // Splitting only on the marked placeholders leaves any other braces inside the literal
        // pieces.
        var substrings = info.Format.Split(placeholders.ToArray(), StringSplitOptions.None);
        var sbRe = new StringBuilder();
        // For "entered at {0}." with ordinal 0 marked, the pieces are "entered at " and "." and
        // the map becomes literal, argument 0, literal ".".
        for (int substrIdx = 0; substrIdx < substrings.Length - 1; substrIdx++)
        {
          string substr = substrings[substrIdx];
          sbRe.Append(substr);
          // sbRe reproduces Format up to here, so its length is the index of the placeholder's '{'
          // in Format; the digits up to the next '}' give the ordinal.
          int argIndexPos = sbRe.Length;
          int argIndexEnd = info.Format.IndexOf('}', argIndexPos);
          int argIndex = int.Parse(info.Format.Substring(argIndexPos + 1, argIndexEnd - argIndexPos - 1));
          sbRe.Append("{" + argIndex.ToString(CultureInfo.InvariantCulture) + "}");
          // Empty literals between placeholders are not added; the trailing piece below is always
          // added, even when empty.
          if (!string.IsNullOrEmpty(substr))
          {
            phToArgMap.Add(new Tuple<string, int?>(substr, null));
          }
          phToArgMap.Add(new Tuple<string, int?>(null, argIndex));
          if (argIndexUsageCount.TryGetValue(argIndex, out int usageCount))
            argIndexUsageCount[argIndex] = usageCount + 1;
          else
            argIndexUsageCount[argIndex] = 1;
        }
        phToArgMap.Add(new Tuple<string, int?>(substrings[substrings.Length - 1], null));

        #endregion

        // Clears the original inlines; the argument inlines are still held in info.Args and are
        // added back below.
        info.TextBlock.Inlines.Clear();

        foreach (var kv in phToArgMap)
        {
          var str = kv.Item1;
          var argIndex = kv.Item2;
          if (!argIndex.HasValue)
          {
            // A literal becomes a nested TextBlock, which the collection wraps in an
            // InlineUIContainer.
            info.TextBlock.Inlines.Add(new TextBlock { Text = str });
            continue;
          }

          int index = argIndex.Value;
          var inline = info.Args[index];

          // An Inline can sit in only one place, so an ordinal used more than once is cloned
          // through XAML at every use. The clones lose their event handlers.
          if (argIndexUsageCount[index] > 1)
          {
            string xaml = XamlWriter.Save(inline);
            var inlineClone = (Inline)XamlReader.Parse(xaml);

            // Only RequestNavigate on Hyperlinks is restored, and only when the window implements
            // IEventCloningHelper and returns a handler.
            if (inline is Hyperlink hyperlink && window is IEventCloningHelper cloningHelper &&
                (eventHandler = cloningHelper.GetEventHandler<RequestNavigateEventHandler>(hyperlink, nameof(Hyperlink.RequestNavigate))) != null)
            {
              ((Hyperlink)inlineClone).RequestNavigate += eventHandler;
            }
            info.TextBlock.Inlines.Add(inlineClone);
          }
          else
          {
            // A single use moves the original inline back, keeping its handlers.
            info.TextBlock.Inlines.Add(inline);
          }
        }
      }
    }

    /// <summary>
    /// Translates English text by finding the key whose default equals s, then returning that key's
    /// localized text. Null, or text matching no default, comes back unchanged.
    /// </summary>
    public static string TranslateString(string s, StringComparison comparison = StringComparison.OrdinalIgnoreCase)
    {
      if (s != null)
      { 
        string key = null;
        // Needs Current to be set whenever s is non-null.
        foreach (var kv in Current._defaultStringsByKey)
        {
          // When several keys share a default, such as "Electronic payment device:", whichever the
          // dictionary enumerates first supplies the translation.
          if (string.Equals(kv.Value, s, comparison))
          {
            key = kv.Key;
            break;
          }
        }
        if (key != null)
        {
          return Current.GetLocalizedStringByKey(key);
        }
      }
      return s;
    }

    /// <summary>
    /// Returns the message unchanged.
    /// </summary>
    public static string TranslateDynamicErrorMessage(string message)
    {
      return message;
    }
  }
}
