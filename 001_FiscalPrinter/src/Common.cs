/*
 * Holds the shared pieces of a WPF client: binding converters, a helper that runs server work
 * under a signed-in session, a Win32 port and printer lookup, a stamping result holder, a
 * size-capped text log and a store of session cookies kept as JSON files. The authentication
 * helper reads Settings.Current and reads and writes sessions through CookieStore.Instance, so
 * both must be set before it runs. The store drops any cookie whose domain does not match the
 * configured server host, and it deletes any cookie that is null or expired instead of saving it.
 * When the supplied work throws, the helper discards every session it holds and tries again. It
 * first tries once more with a fresh device sign-in where possible, and then it uses the sign-in
 * dialog. This goes on until the work succeeds, the user cancels, or a device-only session cannot
 * be obtained.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace FiscalPrinter
{
    /// <summary>
    /// A one-way binding converter: the bound value must be an L10N.L10NString, and any other type
    /// fails the cast and throws.
    /// </summary>
    public class L10NConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The displayed text is whatever TranslateByKey returns for the bound string.
            return ((L10N.L10NString)value).TranslateByKey();
        }

        /// <summary>
        /// Writing a value back from the target is not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The outcome of TryAuthenticatedWorkAsync. Succeeded is false, with a default Value, when the
    /// user cancels the sign-in dialog or a required device session cannot be obtained.
    /// </summary>
    public readonly struct AuthenticatedWorkResult<T>
    {
        public AuthenticatedWorkResult(bool succeeded, T value)
        {
            Succeeded = succeeded;
            Value = value;
        }

        public bool Succeeded { get; }
        public T Value { get; }
    }

    /// <summary>
    /// Chooses which stored sessions TryAuthenticatedWorkAsync may use.
    /// </summary>
    public enum RequiredSessionType
    {
        Any,
        /// <summary>
        /// Interactive ignores the device cookie, the preferred device cookie and the device id, so
        /// only the dialog or a stored interactive cookie can supply a session.
        /// </summary>
        Interactive,
        /// <summary>
        /// Device ignores the interactive cookie and fails instead of showing the dialog.
        /// </summary>
        Device
    }

    /// <summary>
    /// The work that AuthenticatedWorkHelper runs with the session it has found or signed in.
    /// </summary>
    public delegate System.Threading.Tasks.Task<T> AuthenticatedWorkCallback<T>(CookieStore.CookieInfo cookieInfo);

    /// <summary>
    /// Runs a callback under a session, signing in again whenever the callback throws.
    /// </summary>
    public class AuthenticatedWorkHelper
    {
        /// <summary>
        /// Returns only when the work has succeeded or authentication has been abandoned; any
        /// exception thrown by work is absorbed and leads to a new sign-in, never out of this
        /// method. A null work still performs the sign-in and reports success with a default value.
        /// </summary>
        public static async System.Threading.Tasks.Task<AuthenticatedWorkResult<T>> TryAuthenticatedWorkAsync<T>(
            System.Windows.Window owner,
            AuthenticatedWorkCallback<T> work,
            CookieStore.CookieInfo preferredDeviceCookie = null,
            RequiredSessionType requiredSession = RequiredSessionType.Any)
        {
            var settings = Settings.Current;
            // The device cookie that was found at the start decides, through originalCookieInfo
            // below, whether a failure may first retry with a silent device sign-in before the
            // dialog is shown.
            var originalDeviceCookie = requiredSession == RequiredSessionType.Interactive
                ? null
                : CookieStore.Instance.FindDeviceSessionCookie();
            var interactiveCookie = requiredSession == RequiredSessionType.Device
                ? null
                : CookieStore.Instance.FindInteractiveSessionCookie();

            var deviceCookie = originalDeviceCookie;
            // A caller-supplied device cookie replaces the stored one, but only for this call; it
            // is not written to the store here.
            if (preferredDeviceCookie != null && requiredSession != RequiredSessionType.Interactive)
                deviceCookie = preferredDeviceCookie;
            Exception iotError = null;
            // Counts the passes through the inner loop that found no session while a device
            // identity was configured. It is shared by both loops, so the silent device retry
            // happens at most once per call.
            var nonInteractiveTries = 0;
            var deviceId = requiredSession == RequiredSessionType.Interactive ? null : settings.DeviceId;
            // Outer loop: each pass signs the device in if it has no cookie and then runs the
            // inner loop. Returning to this loop happens only through the break in the inner loop.
            while (true)
            {
                if (deviceCookie == null && !string.IsNullOrEmpty(deviceId))
                {
                    // Device sign-in runs through BackgroundWork so the UI shows a wait message.
                    // The lambda never throws; it returns the cookie or the exception as a pair.
                    var pair = await BackgroundWork.ExecuteAsync(
                        owner,
                        L10N.UiText_AuthWindowTitle,
                        L10N.UiText_PleaseWaitAMoment,
                        settings.GetLocalizedInfoHeader(),
                        () =>
                        {
                            var deviceCookieClient = new D3.Client.JsonRpcClient($"{settings.UrlBaseWithoutTrailingSlash}/json.rpc");
                            try
                            {
                                // The server identifies the device by the id and the service name
                                // joined with a colon, for example "42:printing". It answers with
                                // a challenge string.
                                var username = string.Format("{0}:{1}", deviceId, settings.ServiceName);
                                var challenge = (string)deviceCookieClient.CallSingle("Auth.IdentifyUsername", new Dictionary<string, object>
                                {
                                    { "username", username }
                                });

                                // A new nonce on every attempt, so each proof sent to the server
                                // is computed from fresh input together with the device id and the
                                // challenge.
                                var nonce = Guid.NewGuid().ToString();

                                var result = (Newtonsoft.Json.Linq.JObject)deviceCookieClient.CallSingle("Auth.AuthenticateUsername", new Dictionary<string, object>
                                {
                                    { "challenge", challenge },
                                    { "proof", D3.Client.Auth.ComputeProof(deviceId, nonce, challenge) },
                                    { "orgid", settings.OrganizationId },
                                    { "persist", true },
                                    { "returnSessionInfo", true }
                                });
                                // The session cookie is taken from the RPC client after the
                                // authenticate call, and it is tagged non-interactive so the store
                                // files it under "device".
                                CookieStore.CookieInfo cookie = new CookieStore.CookieInfo
                                {
                                    IsInteractive = false,
                                    Username = deviceId,
                                    OrganizationTitle = (string)result["organization.title"],
                                    LastRequest = DateTime.UtcNow,
                                    Cookie = deviceCookieClient[CookieStore.SessionCookieName]
                                };
                                return System.Threading.Tasks.Task.FromResult(new Tuple<CookieStore.CookieInfo, Exception>(cookie, null));
                            }
                            catch (Exception ex)
                            {
                                return System.Threading.Tasks.Task.FromResult(new Tuple<CookieStore.CookieInfo, Exception>(null, ex));
                            }
                        },
                        requiredSession == RequiredSessionType.Device);
                    // On failure Item1 is null and Item2 holds the exception, which becomes the
                    // error shown by the dialog below.
                    deviceCookie = pair.Item1;
                    iotError = pair.Item2;
                    if (deviceCookie != null)
                    {
                        CookieStore.Instance.SetDeviceSessionCookie(deviceCookie);
                    }
                }

                // A device-only request never falls back to the dialog.
                if (requiredSession == RequiredSessionType.Device && deviceCookie == null)
                    return new AuthenticatedWorkResult<T>(false, default(T));

                var error = iotError;
                // The device session is preferred over the interactive one when both exist.
                var cookieInfo = deviceCookie ?? interactiveCookie;
                var originalCookieInfo = cookieInfo;
                bool trySilentInteractiveAuth = settings.SilentInteractiveAuth;


                // Inner loop: each pass either has a session and runs the work, or shows the
                // sign-in dialog first. A failure in the work clears every session and loops
                // again.
                while (true)
                {
                    if (cookieInfo == null)
                    {
                        // Breaks to the outer loop for one silent device sign-in. The counter goes
                        // up only when the earlier conditions hold. Example: a stored device
                        // cookie the server rejects makes work throw, the pass after that raises
                        // the counter from 0 to 1, and control breaks out; a second failure takes
                        // the counter to 2, and the dialog is shown instead.
                        if (error != null && originalCookieInfo != null && !string.IsNullOrEmpty(deviceId) && ++nonInteractiveTries == 1)
                            break;
                        // On that first retry with saved credentials, the dialog tries silent
                        // sign-in without showing the error. After further failures silent sign-in
                        // is turned off, so the user sees the dialog and the error.
                        if (nonInteractiveTries == 1 && trySilentInteractiveAuth && !string.IsNullOrEmpty(settings.InteractiveUsername) && !string.IsNullOrEmpty(settings.InteractivePassword))
                            error = null;
                        else if (nonInteractiveTries > 1)
                            trySilentInteractiveAuth = false;

                        var authWindow = new AuthWindow(settings.InteractiveUsername, settings.InteractivePassword, settings.OrganizationId, settings.UrlBaseWithoutTrailingSlash, trySilentInteractiveAuth, error);

                        // While the dialog is open the owner window is made inert; the finally
                        // block below restores it even if ShowDialog throws.
                        if (owner != null)
                        {
                            authWindow.Owner = owner;
                            authWindow.ShowInTaskbar = false;
                            authWindow.ShowActivated = true;
                            owner.IsHitTestVisible = false;
                            owner.Focusable = false;
                            owner.IsEnabled = false;
                        }
                        try
                        {
                            // Closing or cancelling the dialog ends the whole operation with a
                            // failed result.
                            if (!authWindow.ShowDialog().GetValueOrDefault())
                                return new AuthenticatedWorkResult<T>(false, default(T));
                        }
                        finally
                        {
                            if (owner != null)
                            {
                                owner.IsEnabled = true;
                                owner.Focusable = true;
                                owner.IsHitTestVisible = true;
                            }
                        }

                        // The username is always saved, but the password is saved only when the
                        // remember box is checked. Only the keys in this list are written by
                        // SaveToFile.
                        var storedKeys = new List<string> {
                    settings.GetKey(nameof(Settings.InteractiveUsername))
                };
                        // The typed credentials are kept in Settings even if the password is not
                        // saved to the file, so a later silent attempt in this session can still
                        // use them.
                        settings.InteractiveUsername = authWindow.UsernameTextBox.Text;
                        settings.InteractivePassword = authWindow.PasswordPasswordBox.Password;
                        if (authWindow.RememberPasswordCheckBox.IsChecked == true)
                            storedKeys.Add(settings.GetKey(nameof(Settings.InteractivePassword)));

                        // When the owner is a SettingsWindow, its config watcher is paused while
                        // the settings file is written, and it is turned back on in finally.
                        var settingsWindow = owner as SettingsWindow;
                        settingsWindow?.DisableConfigWatcher();
                        try
                        {
                            settings.SaveToFile(() => storedKeys.ToArray());
                        }
                        finally
                        {
                            settingsWindow?.EnableConfigWatcher();
                        }

                        var interactiveClient = authWindow.Client;
                        var username = authWindow.AuthenticatedUserPrimaryUsername;
                        var orgId = authWindow.AuthenticatedOrganizationId;
                        var orgTitle = authWindow.AuthenticatedOrganizationTitle;
                        // The interactive session is built from the client the dialog signed in
                        // with, and it is persisted so later calls find it.
                        interactiveCookie = new CookieStore.CookieInfo
                        {
                            IsInteractive = true,
                            Username = username,
                            OrganizationTitle = orgTitle,
                            LastRequest = DateTime.UtcNow,
                            Cookie = interactiveClient[CookieStore.SessionCookieName]
                        };
                        CookieStore.Instance.SetInteractiveSessionCookie(interactiveCookie);
                        cookieInfo = interactiveCookie;
                    }

                    try
                    {
                        if (work != null)
                        {
                            var result = await work(cookieInfo);
                            return new AuthenticatedWorkResult<T>(true, result);
                        }
                        else
                        {
                            // A null callback counts as success once a session exists.
                            return new AuthenticatedWorkResult<T>(true, default(T));
                        }
                    }
                    catch (Exception ex)
                    {
                        // All three sessions are dropped so that the next pass finds no
                        // cookieInfo, which forces either the silent device retry or the dialog,
                        // showing this exception as the error.
                        cookieInfo = deviceCookie = interactiveCookie = null;
                        error = ex;
                        continue;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shows true as fully opaque and anything else, including null or a non-bool value, as 0.4
    /// opacity.
    /// </summary>
    public class BooleanToOpacityConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is bool && (bool)value ? 1.0 : 0.4;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Win32 print spooler helpers used to list the printers that sit on the ports of a given port
    /// monitor.
    /// </summary>
    public class DebugHelpers
    {
        /// <summary>
        /// Mirrors the spooler port type bits; values combine as flags.
        /// </summary>
        [System.Flags]
        public enum PortType
        {
            Write = 0x1,
            Read = 0x2,
            Redirected = 0x4,
            NetAttached = 0x8
        }

        /// <summary>
        /// Sequential layouts that match the spooler's level 2 port records and level 5 printer
        /// records. The string fields are marshaled from native string pointers.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct PORT_INFO_2
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
            public string pPortName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
            public string pMonitorName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
            public string pDescription;
            public PortType fPortType;
            public uint Reserved;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct PRINTER_INFO_5
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
            public string pPrinterName;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
            public string pPortName;
            public uint Attributes;
            public uint DeviceNotSelectedTimeout;
            public uint TransmissionRetryTimeout;
        }

        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern bool EnumPrinters(int flags, string name, uint level, IntPtr pPrinterEnum, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        [System.Runtime.InteropServices.DllImport("winspool.drv", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern bool EnumPorts(string pName, uint level, IntPtr lpbPorts, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        /// <summary>
        /// Lists the ports of the monitor, then the local printers on each port, and shows the
        /// sorted names one per line. Spooler errors are shown as an error box; other exceptions
        /// propagate.
        /// </summary>
        public static void ShowPrinterNamesUnderMonitor(string monitorName)
        {
            try
            {
                var ports = GetPorts(monitorName);
                var printers = new List<string>();
                foreach (var portName in ports)
                {
                    printers.AddRange(GetPrinters(portName));
                }
                printers.Sort();
                System.Windows.MessageBox.Show(string.Join("\r\n", printers));
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // A Win32Exception from the port listing ends up here. Printer lookup errors do
                // not, because GetPrinters swallows them.
                System.Windows.MessageBox.Show(ex.Message, "ERROR", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Matches the monitor name without regard to case and returns the port names. The local
        /// printers are listed again for each port that matches.
        /// </summary>
        private static IList<string> GetPorts(string monitorName)
        {
            var ports = GetInstalledPorts();
            var filteredPorts = new List<string>();
            foreach (var port in ports)
            {
                if (port.pMonitorName.Equals(monitorName, StringComparison.OrdinalIgnoreCase))
                {
                    filteredPorts.Add(port.pPortName);
                }
            }
            return filteredPorts;
        }

        /// <summary>
        /// Uses the spooler's two-call pattern: a sizing call with no buffer, then a call with a
        /// buffer of the reported size. Entries lacking a monitor or port name are skipped.
        /// </summary>
        public static PORT_INFO_2[] GetInstalledPorts()
        {
            uint needed = 0, returned = 0;
            // With a zero-size buffer the call is expected to fail; success here is treated as an
            // error rather than as an empty list.
            if (EnumPorts(null, 2, IntPtr.Zero, 0, ref needed, ref returned))
                throw new Exception("EnumPorts should fail!");

            var error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            if (error != 122) // ERROR_INSUFFICIENT_BUFFER
                throw new System.ComponentModel.Win32Exception(error);

            // Allocated at the size the first call reported; the finally block frees it on every
            // path.
            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!EnumPorts(null, 2, buffer, needed, ref needed, ref returned))
                    throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());

                var ports = new List<PORT_INFO_2>();
                var ptr = buffer;
                // Records are laid out back to back, so each step advances by the managed size of
                // PORT_INFO_2.
                for (int i = 0; i < returned; ++i)
                {
                    var port = (PORT_INFO_2)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(PORT_INFO_2));
                    if (!string.IsNullOrEmpty(port.pMonitorName) && !string.IsNullOrEmpty(port.pPortName))
                        ports.Add(port);
                    ptr += System.Runtime.InteropServices.Marshal.SizeOf(typeof(PORT_INFO_2));
                }

                return ports.ToArray();
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Returns the names of local printers whose port name matches without regard to case. A
        /// spooler error yields an empty list rather than an exception.
        /// </summary>
        private static IList<string> GetPrinters(string portName)
        {
            try
            {
                var printerInfos = EnumPrinters(2); // PRINTER_ENUM_LOCAL
                return printerInfos.Where(pi => pi.pPortName.Equals(portName, System.StringComparison.OrdinalIgnoreCase)).Select(pi => pi.pPrinterName).ToList();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Same two-call pattern as GetInstalledPorts at level 5, but a first call that succeeds
        /// with no buffer is taken to mean there are no printers and returns an empty array.
        /// </summary>
        private static PRINTER_INFO_5[] EnumPrinters(int flags)
        {
            uint cbNeeded = 0, cbReturned = 0;
            var level = 5u;
            if (EnumPrinters(flags, null, level, IntPtr.Zero, 0, ref cbNeeded, ref cbReturned))
                return new PRINTER_INFO_5[0];

            int lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            // Any failure other than a too-small buffer is raised as a Win32Exception.
            if (lastWin32Error != 122) throw new System.ComponentModel.Win32Exception(lastWin32Error); // ERROR_INSUFFICIENT_BUFFER

            var buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)cbNeeded);
            try
            {
                // The size reported by the first call is passed back, so the buffer is expected to
                // be large enough this time; if not, the error is thrown from the else branch.
                if (EnumPrinters(flags, null, level, buffer, cbNeeded, ref cbNeeded, ref cbReturned))
                {
                    var printerInfo = new PRINTER_INFO_5[cbReturned];
                    var offset = buffer;
                    var type = typeof(PRINTER_INFO_5);
                    var increment = System.Runtime.InteropServices.Marshal.SizeOf(type);
                    // The loop walks cbReturned records, each one a fixed struct size past the
                    // last.
                    for (int i = 0; i < cbReturned; ++i)
                    {
                        printerInfo[i] = (PRINTER_INFO_5)System.Runtime.InteropServices.Marshal.PtrToStructure(offset, type);
                        offset = IntPtr.Add(offset, increment);
                    }

                    return printerInfo;
                }
                else
                {
                    lastWin32Error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    throw new System.ComponentModel.Win32Exception(lastWin32Error);
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
            }
        }
    }

    public enum FiscalStampingResultKind
    {
        Normal,
        Error,
        Abnormal
    }

    /// <summary>
    /// Mutable result of a stamping run. Kind tells which group of properties is meaningful.
    /// </summary>
    public class FiscalStampingResult
    {
        public FiscalStampingResultKind Kind { get; set; }
        /// <summary>
        /// ExceptionDispatchInfo lets a caller rethrow the captured exception with its original
        /// stack trace.
        /// </summary>
        public System.Runtime.ExceptionServices.ExceptionDispatchInfo AbnormalException { get; set; }

        public string StampedFileName { get; set; }
        public string PaperSize { get; set; }
        public string Error { get; set; }
        public int ErrorPhase { get; set; }
        public JObject ErrorDetails { get; set; }

        public bool UpdateAvailable { get; set; }
    }

    /// <summary>
    /// Appends timestamped lines to a single file. The static Current is settable and holds no
    /// instance until one is assigned.
    /// </summary>
    public class Log
    {
        public static Log Current { get; set; }
        
        /// <summary>
        /// Serializes appends from this instance; separate Log objects on the same file do not
        /// share the lock.
        /// </summary>
        readonly object _lock = new object();

        /// <summary>
        /// Trims an oversized log when opened, then writes a start marker.
        /// </summary>
        public Log(string fileName)
        {
            _fileName = fileName;
            if (File.Exists(_fileName))
            {
                var fileInfo = new FileInfo(_fileName);
                // At 15 MB or more, the log keeps only its last 10 MB. For example, a 16 MB file
                // is moved to a unique temporary name, its final 10 MB is copied into a new file
                // under the original name, and the temporary copy is deleted.
                if (fileInfo.Length >= 15728640) // 15MB
                {
                    var tempFileName = _fileName + ".tmp-" + System.Guid.NewGuid().ToString("N");
                    File.Move(_fileName, tempFileName);
                    using (var tempStream = new FileStream(tempFileName, FileMode.Open, FileAccess.Read))
                    using (var logStream = new FileStream(_fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                    {
                        // The cut is made by bytes from the end, not by lines.
                        tempStream.Seek(-10485760, SeekOrigin.End); // 10MB
                        tempStream.CopyTo(logStream);
                    }
                    File.Delete(tempFileName);
                }
            }

            LogMessage($"###### Program started. ######");
        }

        readonly string _fileName;

        /// <summary>
        /// The message is a composite format string filled from args.
        /// </summary>
        public void LogMessage(string message, params object[] args)
        {
            InternalLog("[MESSAGE] " + string.Format(message, args));
        }

        public void LogCall(string type, string request)
        {
            // Writes "[type] request", with "unknown" when type is null, and trims the result.
            InternalLog("[CALL] " + string.Format("[{0}] {1}", type ?? "unknown", request).Trim());
        }

        public void LogError(string error, params object[] args)
        {
            InternalLog("[ERROR] " + string.Format(error, args));
        }

        public void LogError(Exception exception)
        {
            // The exception text is passed as an argument rather than as the format, so braces in
            // a message or stack trace are not read as placeholders.
            LogError("{0}", exception.Message + exception.StackTrace);
        }

        private void InternalLog(string content)
        {
            // The timestamp is local time with milliseconds, and each entry ends with CRLF.
            var body = $"[{System.DateTime.Now.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff")}] {content}\r\n";

            lock (_lock)
            {
                File.AppendAllText(_fileName, body);
            }
        }
    }

    /// <summary>
    /// Holds at most one session cookie per kind, in memory and in "&lt;kind&gt;.cookie" files in a
    /// directory. All access to the dictionary goes through _lock.
    /// </summary>
    public class CookieStore
    {
        public const string SessionCookieName = "obnolix.e3.session";

        public class CookieInfo
        {
            public bool IsInteractive { get; set; }
            public string Username { get; set; }
            public string OrganizationTitle { get; set; }
            public DateTime? LastRequest { get; set; }
            public System.Net.Cookie Cookie { get; set; }
        }

        /// <summary>
        /// Shared instance used by AuthenticatedWorkHelper; it must be assigned before that helper
        /// runs.
        /// </summary>
        public static CookieStore Instance { get; set; }

        readonly string _dir;
        readonly object _lock = new object();
        /// <summary>
        /// Keyed by kind, "interactive" or "device", compared without regard to case.
        /// </summary>
        readonly Dictionary<string, CookieInfo> _cookiesByName = new Dictionary<string, CookieInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads every *.cookie file in the directory when one is given and exists; a null or
        /// missing directory gives an empty store.
        /// </summary>
        public CookieStore(string dir)
        {
            _dir = dir;

            if (_dir != null && Directory.Exists(_dir))
            {
                foreach (var cookieFile in Directory.GetFiles(_dir, "*.cookie"))
                {
                    var cookieInfo = JObject.Parse(File.ReadAllText(cookieFile));
                    string cookieName = (string)cookieInfo["name"];
                    string cookieValue = (string)cookieInfo["value"];
                    string cookiePath = (string)cookieInfo["path"];
                    string cookieDomain = (string)cookieInfo["domain"];
                    string cookieUsername = (string)cookieInfo["username"];
                    DateTime? cookieLastRequest = (DateTime?)cookieInfo["last-request"];
                    string cookieOrganizationTitle = (string)cookieInfo["organization.title"];
                    // The file name without extension, trimmed and lower-cased, becomes the kind.
                    // Only "interactive" marks a cookie as interactive, so any other name loads as
                    // a non-interactive cookie under its own key.
                    var cookieType = Path.GetFileNameWithoutExtension(cookieFile).Trim().ToLowerInvariant();
                    var cookieIsInteractive = string.Equals(cookieType, "interactive");
                    // Missing username or organization title falls back to the localized unknown
                    // text.
                    var cookie = new CookieInfo
                    {
                        IsInteractive = cookieIsInteractive,
                        Username = cookieUsername ?? (string)L10N.UiText_CookieDetailsUnknownInformation,
                        OrganizationTitle = cookieOrganizationTitle ?? (string)L10N.UiText_CookieDetailsUnknownInformation,
                        LastRequest = cookieLastRequest,
                        Cookie = new System.Net.Cookie(cookieName, cookieValue, cookiePath, cookieDomain)
                    };

                    _cookiesByName.Add(cookieType, cookie);
                }
            }
        }

        /// <summary>
        /// Must be called while holding _lock. Returns the cookie, or null after removing it from
        /// memory (the file is left) when its domain does not match the server.
        /// </summary>
        private CookieInfo ValidateLocked(CookieInfo info, string type)
        {
            // A leading dot is removed so that ".example.com" is compared as "example.com".
            var domain = info.Cookie.Domain?.TrimStart('.');
            if (!string.IsNullOrEmpty(domain))
            {
                var urlBase = Settings.Current.UrlBaseWithoutTrailingSlash;
                Uri uri;
                // A cookie without a domain, or a server URL that is empty or not absolute, skips
                // the check and keeps the cookie.
                if (!string.IsNullOrEmpty(urlBase) && Uri.TryCreate(urlBase, UriKind.Absolute, out uri))
                {
                    var urlDomain = uri.GetComponents(UriComponents.Host, UriFormat.Unescaped);
                    // A suffix test on the host: "app.example.com" passes for domain
                    // "example.com", while "example.org" fails.
                    if (!urlDomain.EndsWith(domain, StringComparison.OrdinalIgnoreCase))
                    {
                        _cookiesByName.Remove(type);
                        return null;
                    }
                }
            }
            return info;
        }

        /// <summary>
        /// Returns the stored interactive cookie after the domain check, or null.
        /// </summary>
        public CookieInfo FindInteractiveSessionCookie()
        {
            lock (_lock)
            {
                if (_cookiesByName.TryGetValue("interactive", out CookieInfo info))
                    return ValidateLocked(info, "interactive");
            }

            return null;
        }

        /// <summary>
        /// Returns the stored device cookie after the domain check, or null.
        /// </summary>
        public CookieInfo FindDeviceSessionCookie()
        {
            lock (_lock)
            {
                if (_cookiesByName.TryGetValue("device", out CookieInfo info))
                    return ValidateLocked(info, "device");
            }

            return null;
        }

        /// <summary>
        /// This method and SetDeviceSessionCookie do the same thing: the slot is chosen by
        /// info.IsInteractive, not by which method is called.
        /// </summary>
        public void SetInteractiveSessionCookie(CookieInfo info)
        {
            SetSessionCookie(info);
        }

        public void SetDeviceSessionCookie(CookieInfo info)
        {
            SetSessionCookie(info);
        }

        /// <summary>
        /// Clears the slot for the cookie's kind, and its file too when deletePhysically is true. A
        /// null info does nothing.
        /// </summary>
        public void RemoveSessionCookie(CookieInfo info, bool deletePhysically)
        {
            if (info == null)
                return;
            var cookieType = info.IsInteractive ? "interactive" : "device";
            var fileName = Path.Combine(_dir, cookieType + ".cookie");
            lock (_lock)
            {
                _cookiesByName.Remove(cookieType);
                if (deletePhysically & File.Exists(fileName))
                    File.Delete(fileName);
            }
        }

        /// <summary>
        /// Replaces the slot for the cookie's kind and writes it to its file. A null or expired
        /// cookie clears the slot and deletes the file instead.
        /// </summary>
        private void SetSessionCookie(CookieInfo info)
        {
            if (info.Cookie == null || info.Cookie.Expired)
            {
                RemoveSessionCookie(info, true);
                return;
            }
            var cookieType = info.IsInteractive ? "interactive" : "device";
            var fileName = Path.Combine(_dir, cookieType + ".cookie");
            lock (_lock)
            {
                _cookiesByName[cookieType] = info;

                // The in-memory slot is updated even when the directory is missing; only the file
                // write is skipped.
                if (Directory.Exists(_dir))
                {
                    var cookieToken = new JObject
                    {
                        ["name"] = info.Cookie.Name,
                        ["value"] = info.Cookie.Value,
                        ["path"] = info.Cookie.Path,
                        ["domain"] = info.Cookie.Domain,
                    };
                    // Empty username and title are left out of the file, so they come back as the
                    // unknown text on the next load.
                    if (!string.IsNullOrEmpty(info.Username))
                        cookieToken["username"] = info.Username;
                    if (!string.IsNullOrEmpty(info.OrganizationTitle))
                        cookieToken["organization.title"] = info.OrganizationTitle;
                    // Written with milliseconds and a Z suffix; the sign-in paths fill LastRequest
                    // from DateTime.UtcNow.
                    if (info.LastRequest != null)
                        cookieToken["last-request"] = info.LastRequest.Value.ToString(@"yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");
                    File.WriteAllText(fileName, cookieToken.ToString(Newtonsoft.Json.Formatting.Indented));
                }
            }
        }
    }
}
