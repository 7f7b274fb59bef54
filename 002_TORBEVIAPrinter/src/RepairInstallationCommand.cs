/*
 * Repairs a printer driver installation on Windows Vista or later. It writes the embedded driver
 * archive and the 7za.exe extractor to temporary files, extracts the archive into a new folder,
 * and adds the embedded d3printr.exe to that folder's Program subfolder. With the spooler stopped,
 * it copies mapped files into system folders, imports a .reg file with reg.exe, and writes monitor
 * and port values under the Print\Monitors key. After the spooler restarts, it registers the
 * monitor and then a port and a printer for each Printers entry. The result is 0 on success, a
 * negative code for a failed step, or ReportException's result for an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;

namespace TORBEVIA.Printer
{
    /// <summary>
    /// Runs the whole repair from Execute; set Printers before the call, because Execute reads it
    /// both while the spooler is stopped and after it restarts.
    /// </summary>
    public class RepairInstallationCommand : CommandBase
    {
        /// <summary>
        /// Supplies OS detection, the file mapping, target folder lookup and the monitor, port and
        /// printer calls that Execute uses; it is created once per command.
        /// </summary>
        private readonly Helpers _helpers;

        public RepairInstallationCommand()
        {
            _helpers = new Helpers();
        }

        /// <summary>
        /// Maps port names to program paths. Each key becomes a subkey of the monitor's Ports key,
        /// a port and a printer of the same name, and each value is stored as that printer's
        /// Program value. When it is null, all per-printer steps are skipped.
        /// </summary>
        public Dictionary<string, string> Printers { get; set; }

        /// <summary>
        /// Returns 0 on success, -1 for an unsupported OS, -2 when reg.exe is missing, -3 when the
        /// extracted .reg file is missing, -5 when a target folder is missing and -6 when reg.exe
        /// can't be started; any exception becomes ReportException's code.
        /// </summary>
        public override int Execute()
        {
            try
            {
                // Every named edition from Vista onward takes the same install path; Unsupported,
                // or any other value, reaches default and returns -1.
                switch (_helpers.GetSupportedWindowsVersionStartingFromVista())
                {
                    case WindowsClientOsEdition.Vista:
                    case WindowsClientOsEdition.Win7:
                    case WindowsClientOsEdition.Win8:
                    case WindowsClientOsEdition.Win8Point1:
                    case WindowsClientOsEdition.Win10:
                    case WindowsClientOsEdition.WinNewerThan10:
                    {
                        // Keyed by file name; each value gives a source path as steps relative to
                        // the extraction folder and, optionally, a key for the target folder.
                        Dictionary<string, FileMappingInfo> fileMapping = _helpers.FileMapping;

                        // reg.exe is checked before anything is written to disk, so the -2 return
                        // leaves no temporary files behind.
                        string regPath = Path.Combine(_helpers.GetTargetPathByKey("System32"), "reg.exe");
                        if (!File.Exists(regPath))
                        {
                            return -2;
                        }

                        // GetTempFileName creates an empty file, which the loop below overwrites
                        // with the embedded archive in 4096-byte chunks.
                        string driverZipPath = Path.GetTempFileName();
                        using (Stream driverRes = Assembly.GetExecutingAssembly().GetManifestResourceStream("Driver.zip"))
                        {
                            using (FileStream outputStream = new FileStream(driverZipPath, FileMode.Create, FileAccess.ReadWrite))
                            {
                                byte[] buffer = new byte[4096];
                                int count;
                                while ((count = driverRes.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    outputStream.Write(buffer, 0, count);
                                }
                                outputStream.Flush();
                            }
                        }

                        // The extractor gets its own temporary file, so it can be started directly
                        // as the process below.
                        string sevenZipPath = Path.GetTempFileName();
                        using (Stream sevenZipRes = Assembly.GetExecutingAssembly().GetManifestResourceStream("7za.exe"))
                        {
                            using (FileStream outputStream = new FileStream(sevenZipPath, FileMode.Create, FileAccess.ReadWrite))
                            {
                                byte[] buffer = new byte[4096];
                                int count;
                                while ((count = sevenZipRes.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    outputStream.Write(buffer, 0, count);
                                }
                                outputStream.Flush();
                            }
                        }

                        // A fresh GUID-named folder keeps each run's extraction separate; the
                        // finally at the end deletes it along with both temporary files.
                        string tempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                        try
                        {
                            Directory.CreateDirectory(tempPath);

                            // 7-Zip arguments: x extracts with folder paths, -y answers yes to
                            // every prompt, -bb0 keeps output minimal, and -o takes the output
                            // folder with no space after it. In the format string, index 1 is the
                            // folder and index 0 is the archive.
                            Process unzip = Process.Start(new ProcessStartInfo
                            {
                                FileName = sevenZipPath,
                                Arguments = string.Format("x -y -bb0 -o\"{1}\" \"{0}\"", driverZipPath, tempPath),
                                UseShellExecute = false,
                                CreateNoWindow = true
                            });
                            // Process.Start returns null when no process was started; the
                            // exception thrown in that case reaches the outer catch and becomes
                            // ReportException's result.
                            if (unzip != null)
                            {
                                unzip.WaitForExit();
                                unzip.Dispose();
                            }
                            else
                            {
                                throw new Exception("Unzipping failed.");
                            }

                            // CreateDirectory does nothing if the archive already supplied
                            // Program, so d3printr.exe can be written there either way.
                            string extractedProgramPath = Path.Combine(tempPath, @"Program");
                            string d3PrinterPath = Path.Combine(extractedProgramPath, "d3printr.exe");
                            Directory.CreateDirectory(extractedProgramPath);
                            using (Stream d3printerMonitorRes = Assembly.GetExecutingAssembly().GetManifestResourceStream("d3printr.exe"))
                            {
                                using (FileStream outputStream = new FileStream(d3PrinterPath, FileMode.Create, FileAccess.ReadWrite))
                                {
                                    byte[] buffer = new byte[4096];
                                    int count;
                                    while ((count = d3printerMonitorRes.Read(buffer, 0, buffer.Length)) != 0)
                                    {
                                        outputStream.Write(buffer, 0, count);
                                    }
                                    outputStream.Flush();
                                }
                            }

                            // The path is built by joining each step onto the extraction folder;
                            // steps such as Driver then DriverEntries.reg give
                            // tempPath\Driver\DriverEntries.reg. If the mapping has no
                            // DriverEntries.reg key, the lookup throws.
                            List<string> entriesFileSourcePathSteps = fileMapping["DriverEntries.reg"].SourcePathSteps;
                            string entriesFilePath = tempPath;
                            for (int i = 0; i < entriesFileSourcePathSteps.Count; i++)
                            {
                                entriesFilePath = Path.Combine(entriesFilePath, entriesFileSourcePathSteps[i]);
                            }
                            if (!File.Exists(entriesFilePath))
                            {
                                return -3;
                            }

                            // The same 6-second limit applies to the stop, to the stop wait in the
                            // finally, and to the restart.
                            TimeSpan timeout = TimeSpan.FromSeconds(6);
                            try
                            {
                                // The spooler is stopped before files are copied and registry
                                // entries are written, so files it holds open can be replaced and
                                // it reads the new entries when it starts again. If it has not
                                // stopped within 6 seconds, WaitForStatus throws and Execute
                                // returns -100, after the finally below has started it again.
                                using (ServiceController spoolerService = new ServiceController("spooler"))
                                {
                                    // When the service can't be stopped, the wait below still runs
                                    // and throws on timeout unless the spooler is already stopped.
                                    if (spoolerService.CanStop)
                                    {
                                        spoolerService.Stop();
                                    }
                                    spoolerService.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                                }

                                // In test mode the spooler is still stopped and restarted, but no
                                // files are copied and no registry values are written.
                                if (!Test)
                                {
                                    foreach (KeyValuePair<string, FileMappingInfo> kvp in fileMapping)
                                    {
                                        FileMappingInfo item = kvp.Value;
                                        // Entries with no target folder key serve only as sources
                                        // and are not copied.
                                        if (item.TargetDirKey == null)
                                        {
                                            continue;
                                        }

                                        List<string> sourcePathSteps = item.SourcePathSteps;
                                        string sourcePath = tempPath;
                                        for (int i = 0; i < sourcePathSteps.Count; i++)
                                        {
                                            sourcePath = Path.Combine(sourcePath, sourcePathSteps[i]);
                                        }
                                        string targetDir = _helpers.GetTargetPathByKey(item.TargetDirKey);
                                        // The target keeps the source's file name; only the folder
                                        // comes from the mapping key.
                                        string targetPath = Path.Combine(targetDir, Path.GetFileName(sourcePath));

                                        if (!Directory.Exists(targetDir))
                                        {
                                            // Files copied earlier in the loop stay in place; both
                                            // finally blocks still run, so the spooler restarts
                                            // and the temporary files are removed.
                                            return -5;
                                        }

                                        if (File.Exists(targetPath))
                                        {
                                            bool shouldOverrideExisting = false;
                                            if (!targetPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                                            {
                                                shouldOverrideExisting = true;
                                            }
                                            else
                                            {
                                                // A failure reading or parsing either version leaves
                                                // the flag false, so the existing DLL is kept.
                                                try
                                                {
                                                    FileVersionInfo driverVersionInfo = FileVersionInfo.GetVersionInfo(sourcePath);
                                                    FileVersionInfo targetVersionInfo = FileVersionInfo.GetVersionInfo(targetPath);
                                                    // The version is rebuilt from the numeric
                                                    // file-version parts, so the comparison goes part by
                                                    // part rather than by text.
                                                    Version driverVersion = new Version(string.Format("{0}.{1}.{2}.{3}", driverVersionInfo.FileMajorPart, driverVersionInfo.FileMinorPart, driverVersionInfo.FileBuildPart, driverVersionInfo.FilePrivatePart));
                                                    Version targetVersion = new Version(string.Format("{0}.{1}.{2}.{3}", targetVersionInfo.FileMajorPart, targetVersionInfo.FileMinorPart, targetVersionInfo.FileBuildPart, targetVersionInfo.FilePrivatePart));
                                                    if (driverVersion > targetVersion)
                                                    {
                                                        shouldOverrideExisting = true;
                                                    }
                                                }
                                                catch
                                                {
                                                    // ignored
                                                }
                                            }

                                            if (!shouldOverrideExisting)
                                            {
                                                continue;
                                            }
                                        }

                                        // A failed copy is swallowed and the loop moves on to the
                                        // next entry, so one file can't stop the rest of the
                                        // repair.
                                        try
                                        {
                                            File.Copy(sourcePath, targetPath, true);
                                        }
                                        catch
                                        {
                                            // ignored
                                        }
                                    }

                                    // Execute waits for reg.exe to exit before writing the monitor
                                    // values below, so those SetValue calls overwrite any values
                                    // of the same name that the imported file set.
                                    Process import = Process.Start(new ProcessStartInfo
                                    {
                                        FileName = regPath,
                                        Arguments = string.Format("import \"{0}\"", entriesFilePath),
                                        UseShellExecute = true
                                    });
                                    if (import == null)
                                    {
                                        return -6;
                                    }
                                    import.WaitForExit();
                                    import.Dispose();

                                    // Under this key, the subkey named Helpers.MonitorName is
                                    // opened or created, and its Driver value is set to
                                    // Helpers.MonitorDllName.
                                    RegistryKey monitorsKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors", true);
                                    try
                                    {
                                        RegistryKey monitorKey = monitorsKey.OpenSubKey(Helpers.MonitorName, true);
                                        try
                                        {
                                            if (monitorKey == null)
                                            {
                                                monitorKey = monitorsKey.CreateSubKey(Helpers.MonitorName, RegistryKeyPermissionCheck.ReadWriteSubTree);
                                            }

                                            monitorKey.SetValue("Driver", Helpers.MonitorDllName, RegistryValueKind.String);

                                            // The Ports key gets default Description, Program,
                                            // TempFolderName and Type values, and each Printers
                                            // key gets a subkey holding the same four values.
                                            RegistryKey portsKey = monitorKey.OpenSubKey("Ports", true);

                                            try
                                            {
                                                if (portsKey == null)
                                                {
                                                    portsKey = monitorKey.CreateSubKey("Ports", RegistryKeyPermissionCheck.ReadWriteSubTree);
                                                }

                                                // Every port's Program value points at d3printr.exe
                                                // under the System32 target path, not at the copy
                                                // extracted to the temporary folder.
                                                string printerPath = Path.Combine(_helpers.GetTargetPathByKey("System32"), "d3printr.exe");
                                                portsKey.SetValue("Description", "TORBEVIA.PRO Printer Port", RegistryValueKind.String);
                                                portsKey.SetValue("Program", printerPath, RegistryValueKind.String);
                                                portsKey.SetValue("TempFolderName", "D3PROPrinter", RegistryValueKind.String);
                                                portsKey.SetValue("Type", "PS", RegistryValueKind.String);

                                                if (Printers != null)
                                                {
                                                    foreach (KeyValuePair<string, string> portAndProgramPath in Printers)
                                                    {
                                                        string port = portAndProgramPath.Key;

                                                        // Delete subkey if it exists
                                                        portsKey.DeleteSubKey(port, false);

                                                        // The subkey was just deleted, so it is created
                                                        // empty and ends up holding only these four values.
                                                        RegistryKey portKey = portsKey.CreateSubKey(port, RegistryKeyPermissionCheck.ReadWriteSubTree);

                                                        try
                                                        {
                                                            portKey.SetValue("Description", "TORBEVIA.PRO Printer Port", RegistryValueKind.String);
                                                            portKey.SetValue("Program", printerPath, RegistryValueKind.String);
                                                            portKey.SetValue("TempFolderName", "D3PROPrinter", RegistryValueKind.String);
                                                            portKey.SetValue("Type", "PS", RegistryValueKind.String);
                                                        }
                                                        finally
                                                        {
                                                            // Each key opened in this block is closed in a
                                                            // finally, so its handle is released even when a
                                                            // SetValue throws.
                                                            portKey.Close();
                                                        }
                                                    }                                                    
                                                }
                                            }
                                            finally
                                            {
                                                portsKey.Close();
                                            }
                                        }
                                        finally
                                        {
                                            monitorKey.Close();
                                        }
                                    }
                                    finally
                                    {
                                        monitorsKey.Close();
                                    }
                                }
                            }
                            finally
                            {
                                // Runs after an early return or an exception in the try above as
                                // well, so the spooler is restarted whenever it was stopped here.
                                using (ServiceController spoolerService = new ServiceController("spooler"))
                                {
                                    // A spooler still stopping can't be started yet.
                                    spoolerService.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                                    spoolerService.Start();
                                    // If the spooler isn't running within 6 seconds, WaitForStatus
                                    // throws and Execute ends with ReportException's result.
                                    spoolerService.WaitForStatus(ServiceControllerStatus.Running, timeout);
                                }
                            }

                            // The monitor, ports and printers are added only after the spooler is
                            // running again.
                            _helpers.TryAddMonitor();

                            if (Printers != null)
                            {
                                foreach (KeyValuePair<string, string> item in Printers)
                                {
                                    string port = item.Key;
                                    string programPath = item.Value;

                                    // The key serves as the port name and as both arguments to
                                    // AddPrinter.
                                    _helpers.TryAddPort(port);
                                    _helpers.AddPrinter(port, port);

                                    // The printer key named after the port is opened after
                                    // AddPrinter. Program gets the entry's path, and ProgramArgs
                                    // gets the literal {0}, which is stored as-is and not
                                    // formatted here.
                                    RegistryKey printerKey = Registry.LocalMachine.OpenSubKey(string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}", port), true);
                                    try
                                    {
                                        printerKey.SetValue("Program", programPath);
                                        printerKey.SetValue("ProgramArgs", "{0}");
                                    }
                                    finally
                                    {
                                        printerKey.Close();
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Runs on every exit from the try above, including the -3, -5 and -6
                            // returns; the recursive delete removes the whole extraction folder.
                            File.Delete(sevenZipPath);
                            File.Delete(driverZipPath);
                            Directory.Delete(tempPath, true);
                        }

                        // Leaving the switch this way reaches the return of 0 below.
                        break;
                    }

                    default:
                        return -1;
                }

                return 0;
            }
            catch (Exception ex)
            {
                // Every exception from the steps above, including timeouts, a missing mapping key
                // and a process that didn't start, becomes ReportException's code.
                return ReportException(ex);
            }
        }
    }
}
