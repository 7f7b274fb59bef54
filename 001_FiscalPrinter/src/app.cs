/*
 * Runs the application's startup: it reads command-line parameters, seeds a per-user JSON config
 * from an embedded default on first run, and sets up logging, localization, cookies and an
 * auto-updater. It then either opens the settings window or, for an existing PDF or PS input file,
 * processes that file. Processing converts PostScript to a temporary PDF, uploads it over an
 * authenticated session, and asks the web service to fiscally stamp it. It loops through template
 * choice, preparation dialogs and re-authentication until a stamped file can be printed or the
 * user gives up. The process exit code is 0 on success, -1 on failure or cancel, and 9 when a
 * local update package is being installed.
 */
using D3.Client;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using PdfiumViewer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace FiscalPrinter
{
    public partial class App : Application
    {
        /// <summary>
        /// Server ambients that have already been logged, compared case-insensitively, so each
        /// distinct ambient is logged at most once per run.
        /// </summary>
        private readonly HashSet<string> _loggedServerAmbients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        
        public App()
        {
        }

        /// <summary>
        /// Startup event handler; being async void, nothing can await it, so the whole body sits in
        /// one try/catch that reports the error and shuts down with -1.
        /// </summary>
        private async void HandleStartup(object sender, StartupEventArgs e)
        {
            // Declared outside the try so the catch block can still wait for and dispose an
            // updater that was created.
            AutoUpdater updater = null;
            // With explicit shutdown, closing a dialog does not end the application while awaited
            // work is still pending; the process ends only through the Current.Shutdown calls
            // below.
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                // The logging hooks are attached before any JSON-RPC client is created, so every
                // request made later is seen by them.
                JsonRpcClient.LogOutgoingRequestsToDebugConsole = true;
                JsonRpcClient.OnOutgoingRequest += OnOutgoingJsonRpcRequest;
                JsonRpcClient.OnRequestProgress += OnJsonRpcRequestProgress;
                
                // Skip(1) drops the executable path, which GetCommandLineArgs returns as the first
                // element.
                var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
                var parameters = Parameters.Load(args);

                var configDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELLATOR Solutions", "FiscalPrinter");
                var configFileName = Path.Combine(configDir, "app-config.json");
                if (!Directory.Exists(configDir))
                    Directory.CreateDirectory(configDir);
                // Only on first run is the embedded default config copied out; an existing config
                // file is never overwritten.
                if (!File.Exists(configFileName))
                {
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("default-app-config.json"))
                    {
                        using (var file = new FileStream(configFileName, FileMode.Create))
                        {
                            stream.CopyTo(file);
                        }
                    }
                }
                Settings.Load(configFileName);
                var settings = Settings.Current;
                // The log is created after Settings.Load, so a failure while loading settings
                // reaches only the message box in the catch block.
                Log.Current = new Log(System.IO.Path.Combine(configDir, "log.txt"));
                L10N.Current = new L10N(settings.LocalizationCulture, configDir);
                CookieStore.Instance = new CookieStore(Path.GetDirectoryName(settings.ConfigFileName));
                updater = AutoUpdater.Create("fpme", Assembly.GetExecutingAssembly().GetName().Version.ToString(3), settings.UrlBaseWithoutTrailingSlash + "/json.rpc");

                // A package already downloaded locally takes priority over a new background check.
                var latestPackage = updater.FindNewestLocalUpdatePackageDir();
                if (latestPackage.Dir != null)
                {
                    // On success the updater relaunches the app after updating, so this instance
                    // exits at once with code 9. If TryUpdate fails, startup continues without a
                    // background check.
                    if (updater.TryUpdate(latestPackage.Dir, new UpdateOptions { AutoExitCurrentProcess = false, WaitForCompletion = false, RerunAfterUpdate = true }))
                    {
                        Current.Shutdown(9);
                        return;
                    }
                }
                else if (!settings.UpdatesDisabled && settings.LastUpdateCheck < DateTime.UtcNow.AddHours(-settings.UpdateCheckIntervalHours))
                {
                    // The background check runs only when updates are enabled and the last check
                    // is older than the interval, e.g. a 24-hour interval and a check 30 hours
                    // ago. The timestamp is stored before the check starts, so a launch within the
                    // interval skips it even if this check fails.
                    settings.LastUpdateCheck = DateTime.UtcNow;
                    settings.SaveToFile(settings.GetKey("LastUpdateCheck"));
                    updater.StartBackgroundCheckForNewestVersion(true);
                }

                int code;
                using (UIFlow.Begin())
                {
                    bool isPdfOrPs = false;
                    // Only an existing file ending in .pdf or .ps, in any letter case, triggers
                    // processing; a missing file or any other extension just opens the settings
                    // window.
                    if (!string.IsNullOrEmpty(parameters.InputFileName) && File.Exists(parameters.InputFileName))
                    {
                        string ext = Path.GetExtension(parameters.InputFileName);
                        isPdfOrPs = string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase) || string.Equals(ext, ".ps", StringComparison.OrdinalIgnoreCase);
                    }
                    if (isPdfOrPs)
                    {
                        // Settings are shown only when a prerequisite is invalid; cancelling that
                        // window aborts with a localized error.
                        if (await ShowSettingsAsync(null, null, validatePrerequisites: true, openOnlyIfInvalid: true) == -1)
                            throw new Exception(L10N.Error_SettingsAreNotProperlyConfigured);
                        code = await ProcessInputFileAsync(parameters, updater);
                    }
                    else
                    {
                        // With no usable input file the settings window is always shown, and its
                        // result (0 for OK, -1 otherwise) becomes the exit code.
                        code = await ShowSettingsAsync(null, null, validatePrerequisites: false, openOnlyIfInvalid: false);
                    }
                    // The updater must finish any background check before it is disposed, on both
                    // the normal and the error path.
                    updater.WaitUntilCheckFinished();
                    updater.Dispose();
                }

                if (Current != null)
                    Current.Shutdown(code);
            }
            catch (Exception ex)
            {
                // Message and stack trace are joined directly into one text.
                MessageBox.Show(ex.Message + ex.StackTrace, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                if (updater != null)
                {
                    updater.WaitUntilCheckFinished();
                    updater.Dispose();
                }
                if (Current != null)
                    Current.Shutdown(-1);
            }
        }

        private void OnJsonRpcRequestProgress(object sender, RequestProgressEventArgs args)
        {
            // Add returns false for an ambient already in the set, so repeated progress events for
            // the same ambient are not logged again.
            if (!string.IsNullOrEmpty(args.Ambient) && _loggedServerAmbients.Add(args.Ambient))
            {
                Log.Current.LogMessage("JSON-RPC call preempted. Server ambient: {0}.", args.Ambient);
            }
        }

        private void OnOutgoingJsonRpcRequest(object sender, RequestTrailEventArgs e)
        {
            // Requests starting with "$.Query" are left out of the log; every other outgoing
            // request is logged.
            if (e.Request.StartsWith("$.Query", StringComparison.OrdinalIgnoreCase))
                return;

            Log.Current.LogCall("JSON-RPC", e.Request);
        }

        /// <summary>
        /// Returns the process exit code. After the upload, an outer loop requests stamping, and an
        /// inner loop handles each result until printing, exit, a template choice, or a
        /// re-authentication that restarts stamping.
        /// </summary>
        private static async Task<int> ProcessInputFileAsync(Parameters parameters, AutoUpdater updater)
        {
            var settings = Settings.Current;
            var inputFileName = parameters.InputFileName;
            if (inputFileName.EndsWith(".ps", StringComparison.OrdinalIgnoreCase))
            {
                // From here on inputFileName names the temporary PDF, which is not deleted here.
                inputFileName = ConvertToTempPdf(inputFileName);
            }

            // Direct printing skips upload and stamping; a null paper size makes the native print
            // path fall back to A4.
            if (parameters.PrintDirectly)
                return await PrintFileAsync(inputFileName, null);

            var deviceId = settings.DeviceId;
            var infoHeader = settings.GetLocalizedInfoHeader();
            var uploadResult = await AuthenticatedWorkHelper.TryAuthenticatedWorkAsync(
                null,
                async (cookieInfo) =>
                {
                    return await BackgroundWork.ExecuteAsync(
                        null,
                        L10N.UiText_UploadFileOperationTitle,
                        L10N.UiText_UploadFileOperationMessage,
                        infoHeader,
                        async () =>
                        {
                            // LastRequest is refreshed before the session cookie is used for the
                            // upload.
                            cookieInfo.LastRequest = DateTime.UtcNow;
                            // The content type is always PDF because PostScript input was already
                            // converted.
                            return RestClient.UploadFileAsMultipartFormData(settings.UrlBaseWithoutTrailingSlash, cookieInfo.Cookie, inputFileName, "application/pdf");
                        }
                    );
                },
                null,
                RequiredSessionType.Any
            );
            // A failed or cancelled upload ends processing with -1 before any stamping is tried.
            if (!uploadResult.Succeeded)
                return -1;
            Log.Current.LogMessage("Successfully uploaded file under FileId = '{0}'.", uploadResult.Value.Id);

            // No template is sent on the first attempt; it is set only after the user picks one,
            // and stamping is then requested again.
            string templateId = null;
            while (true)
            {
                var stampingResult = await AuthenticatedWorkHelper.TryAuthenticatedWorkAsync(
                    null,
                    async (cookieInfo) =>
                    {
                        return await BackgroundWork.ExecuteAsync(
                            null,
                            L10N.UiText_ContactingWebServiceTitle,
                            L10N.UiText_PleaseWaitAMoment,
                            infoHeader,
                            async () =>
                            {
                                cookieInfo.LastRequest = DateTime.UtcNow;
                                var client = new JsonRpcClient(settings.UrlBaseWithoutTrailingSlash + "/json.rpc");
                                // The session cookie is attached to the client under its own name.
                                client[cookieInfo.Cookie.Name] = cookieInfo.Cookie;
                                var info = await OptimisticFiscalStamping.ExecuteAsync(client, settings, deviceId, uploadResult.Value.Id, templateId);
                                // When an abnormal result comes with the client no longer holding
                                // the session cookie, the captured exception is rethrown inside
                                // the authenticated work; other abnormal results are returned and
                                // handled below.
                                if (info.Kind == FiscalStampingResultKind.Abnormal && client[cookieInfo.Cookie.Name] == null)
                                {
                                    info.AbnormalException.Throw();
                                }
                                return info;
                            }
                        );
                    },
                    null,
                    RequiredSessionType.Any
                );
                if (!stampingResult.Succeeded)
                    return -1;

                PreparationWindow preparationWindow = null;
                bool templateChosen = false;
                // Each pass handles one stamping result; a test stamping from the preparation
                // window replaces the result and is handled again in the same loop.
                while (true)
                {
                    // The server can report a newer version; the check time is recorded and a
                    // background check starts, as at startup.
                    if (stampingResult.Value.UpdateAvailable)
                    {
                        settings.LastUpdateCheck = DateTime.UtcNow;
                        settings.SaveToFile(settings.GetKey("LastUpdateCheck"));
                        updater.StartBackgroundCheckForNewestVersion(true);
                    }
                    if (stampingResult.Value.Kind == FiscalStampingResultKind.Normal)
                    {
                        // A normal result prints the stamped file using the paper size the server
                        // returned.
                        return await PrintFileAsync(stampingResult.Value.StampedFileName, stampingResult.Value.PaperSize);
                    }
                    else if (stampingResult.Value.Kind == FiscalStampingResultKind.Abnormal)
                    {
                        Log.Current.LogError(stampingResult.Value.AbnormalException.SourceException);
                        MessageBox.Show(stampingResult.Value.AbnormalException.SourceException.Message, "Unexpected error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return -1;
                    }

                    // A missing count is read as 0, e.g. no
                    // "Organization.RegisteredActiveTemplatesCount" entry gives 0 and the template
                    // picker is skipped.
                    var templatesCount = (int?)stampingResult.Value.ErrorDetails["Organization.RegisteredActiveTemplatesCount"] ?? 0;
                    // Phase 2 with more than one active template needs a user choice; a chosen
                    // template leaves the inner loop to stamp again, and a cancel falls through to
                    // the preparation window.
                    if (stampingResult.Value.ErrorPhase == 2 && templatesCount > 1)
                    {
                        Log.Current.LogMessage("Fiscalization requires the user to choose a single template.");
                        var availableTemplates = (JArray)stampingResult.Value.ErrorDetails["Organization.RegisteredActiveTemplatesDetails"];
                        var templateChoiceWindow = new TemplateSelectionWindow(availableTemplates);
                        var template = templateChoiceWindow.ChooseTemplate(null);
                        if (template != null)
                        {
                            templateId = template.Id;
                            templateChosen = true;
                            break;
                        }
                        Log.Current.LogMessage("User canceled template choice.");
                    }

                    var deviceMoniker = deviceId;
                    // Without a configured device id, the window labels the device as the local
                    // computer.
                    if (string.IsNullOrEmpty(deviceMoniker))
                        deviceMoniker = L10N.UiText_PreparationLocalComputerLabel;
                    var error = new Exception(stampingResult.Value.Error ?? "Unknown error.");
                    // The server's mode is trimmed and lowercased; without it, the configured mode
                    // is used only when a device id is set, and "demo" is the last fallback before
                    // translation.
                    var deviceOperationMode = ((string)stampingResult.Value.ErrorDetails["Device.OperationMode"])?.Trim().ToLowerInvariant();
                    if (deviceOperationMode == null)
                    {
                        if (!string.IsNullOrEmpty(deviceId))
                            deviceOperationMode = settings.DeviceOperationMode;
                        if (string.IsNullOrEmpty(deviceOperationMode))
                            deviceOperationMode = "demo";
                    }
                    deviceOperationMode = L10N.TranslateString(deviceOperationMode, StringComparison.OrdinalIgnoreCase);
                    var fileId = uploadResult.Value.Id;
                    preparationWindow = new PreparationWindow(deviceMoniker, deviceOperationMode, templatesCount, templateId, fileId, settings.UrlBaseWithoutTrailingSlash, error);
                    // Closing the window without OK leaves the inner loop, and the
                    // re-authentication check below decides the outcome.
                    if (preparationWindow.ShowDialog() != true)
                        break;
                    // OK without a test stamping ends with 0 and nothing printed.
                    if (!preparationWindow.TestedStamping)
                        return 0;
                    // The test result is wrapped as a succeeded result so the next pass prints it
                    // if it is normal or handles its error again.
                    stampingResult = new AuthenticatedWorkResult<FiscalStampingResult>(true, preparationWindow.TestStampingResult);
                }

                // The template choice restarts the outer loop, which requests stamping again with
                // templateId set.
                if (templateChosen)
                    continue;

                // Re-authentication runs with no work attached; on success stamping is requested
                // again, otherwise processing ends with -1.
                if (preparationWindow.MustReAuthenticateDevice)
                {
                    var authenticationResult = await AuthenticatedWorkHelper.TryAuthenticatedWorkAsync<object>(null, null, null, RequiredSessionType.Any);
                    if (authenticationResult.Succeeded)
                        continue;
                }
                return -1;
            }
        }

        private static async Task<int> PrintFileAsync(string fileName, string paperSize)
        {
            var settings = Settings.Current;
            // Without a printer name, settings open only if prerequisites are invalid; the config
            // file is then re-read so that values saved there are used.
            if (string.IsNullOrEmpty(settings.PrinterName))
            {
                if (await ShowSettingsAsync(null, null, validatePrerequisites: true, openOnlyIfInvalid: true) == -1)
                {
                    return -1;
                }
                Settings.Load(settings.ConfigFileName);
                settings = Settings.Current;
            }

            if (settings.UseAlternativePrintingWay)
            {
                // A GUID-based name keeps each extracted printer executable unique in the temp
                // folder.
                var tempExeFilename = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
                try
                {
                    using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("pdfprinter.exe"))
                    {
                        using (var file = new FileStream(tempExeFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
                        {
                            stream.CopyTo(file);
                        }
                    }

                    Log.Current.LogMessage("Printing file '{0}' using alternative printing method.", fileName);
                    // Only the full file path and the printer name are passed, each quoted; the
                    // paper size is not used on this path.
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = tempExeFilename,
                        Arguments = $"\"{Path.GetFullPath(fileName)}\" \"{settings.PrinterName}\"",
                        WorkingDirectory = Path.GetTempPath(),
                        UseShellExecute = false,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    };
                    using (var process = Process.Start(startInfo))
                    {
                        // Process.Start can return null, in which case there is nothing to wait
                        // for.
                        process?.WaitForExit();
                    }
                }
                finally
                {
                    // The extracted executable is deleted after the process exits or if any step
                    // fails.
                    File.Delete(tempExeFilename);
                }
            }
            else
            {
                var printerSettings = new System.Drawing.Printing.PrinterSettings()
                {
                    PrinterName = settings.PrinterName,
                    Copies = 1
                };
                // The server's paper name, trimmed, is used only if the printer lists it
                // case-insensitively; otherwise A4. For example, "letter " becomes "letter" and
                // matches a listed "Letter".
                string paperName = paperSize?.Trim();
                if (string.IsNullOrEmpty(paperName))
                {
                    paperName = "A4";
                }
                else
                {
                    bool found = false;
                    for (int i = 0; i < printerSettings.PaperSizes.Count; i++)
                    {
                        var size = printerSettings.PaperSizes[i];
                        if (string.Equals(size.PaperName, paperName, StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        paperName = "A4";
                }
                // Zero margins leave page placement to the PDF content.
                var pageSettings = new System.Drawing.Printing.PageSettings(printerSettings)
                {
                    Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0)
                };
                // If the printer lists no size with the chosen name, not even A4, the page
                // settings keep the printer's default paper size.
                foreach (System.Drawing.Printing.PaperSize size in printerSettings.PaperSizes)
                {
                    if (string.Equals(size.PaperName, paperName, StringComparison.OrdinalIgnoreCase))
                    {
                        pageSettings.PaperSize = size;
                        break;
                    }
                }
                using (var document = PdfDocument.Load(fileName))
                {
                    using (var printDocument = document.CreatePrintDocument())
                    {
                        printDocument.PrinterSettings = printerSettings;
                        printDocument.DefaultPageSettings = pageSettings;
                        // StandardPrintController prints without a progress dialog.
                        printDocument.PrintController = new System.Drawing.Printing.StandardPrintController();

                        // EndPrint sets the signal; waiting on a thread-pool thread keeps the UI
                        // thread free, and the documents are disposed only after printing has
                        // ended.
                        var signal = new ManualResetEventSlim(false);
                        printDocument.EndPrint += new System.Drawing.Printing.PrintEventHandler((s, e) => { signal.Set(); });

                        printDocument.Print();

                        await Task.Run(() => signal.Wait());
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Extracts the embedded converter archive into a unique temp folder, runs its console
        /// executable in quiet batch mode with the pdfwrite device, and returns the path of a new
        /// temp PDF that the caller must remove.
        /// </summary>
        private static string ConvertToTempPdf(string psFileName)
        {
            var pdfFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("GsDeps.zip"))
            {
                using (var z = ZipFile.Read(s))
                {
                    var extractDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                    Directory.CreateDirectory(extractDir);
                    try
                    {
                        z.ExtractAll(extractDir);
                        var ghostScriptFileName = Path.Combine(extractDir, "gswin32c.exe");
                        using (var p = Process.Start(new ProcessStartInfo()
                        {
                            FileName = ghostScriptFileName,
                            Arguments = $"-q -dNOPAUSE -dBATCH -sDEVICE=pdfwrite -sOutputFile=\"{pdfFileName}\" \"{psFileName}\"",
                            WorkingDirectory = extractDir,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                        }))
                        {
                            // Process.Start can return null when no process is started.
                            if (p == null)
                                throw new Exception("Unable to start PS->PDF conversion process.");
                            p.WaitForExit();
                            p.Close();
                        }
                        // The converter's exit code is not read; success is judged only by whether
                        // the output file exists.
                        if (!File.Exists(pdfFileName))
                        {
                            throw new Exception("PS->PDF conversion process failed to produce result.");
                        }
                    }
                    finally
                    {
                        // The extracted converter files are removed even when conversion fails;
                        // the produced PDF is kept.
                        Directory.Delete(extractDir, true);
                    }
                }
            }
            return pdfFileName;
        }

        /// <summary>
        /// Returns 0 when prerequisites are valid and openOnlyIfInvalid is set, without showing the
        /// window; otherwise it shows the dialog and returns 0 for OK and -1 for any other close.
        /// </summary>
        public static async Task<int> ShowSettingsAsync(Window owner, Exception error, bool validatePrerequisites, bool openOnlyIfInvalid)
        {
            while (true)
            {
                var settingsWindow = new SettingsWindow(error, validatePrerequisites);
                // A null FirstInvalidPrerequisiteError means every checked prerequisite is valid.
                if (settingsWindow.FirstInvalidPrerequisiteError == null && openOnlyIfInvalid)
                {
                    settingsWindow.Close();
                    return 0;
                }
                settingsWindow.ShowActivated = true;
                // While the dialog is open the owner window is disabled and made non-focusable;
                // the finally block below restores it however the dialog ends.
                if (owner != null)
                {
                    settingsWindow.Owner = owner;
                    settingsWindow.ShowInTaskbar = false;
                    owner.IsHitTestVisible = false;
                    owner.Focusable = false;
                    owner.IsEnabled = false;
                }
                try
                {
                    if (settingsWindow.ShowDialog() == true)
                        return 0;
                    else
                        return -1;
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
            }
        }
    }
}
