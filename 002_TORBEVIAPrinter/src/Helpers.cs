/*
 * Installs and removes a local virtual printer on Windows through the print spooler API. Setup
 * runs monitor first, then port, then printer. TryAddMonitor registers the port monitor DLL,
 * TryAddPort asks that monitor for a port through CallMonitor, and AddPrinter creates a printer on
 * that port with the built-in PostScript driver; removal uses DeletePrinter and TryDeletePort.
 * Each step treats the already-done or already-gone case as success, so the steps can run again.
 * FileMapping and GetTargetPathByKey say where the package files go, and the OS check names the
 * running Windows edition.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TORBEVIA.Printer
{
    public class Helpers
    {
        public const string MonitorName = "TORBEVIA.PRO Printer Monitor";
        public const string MonitorDllName = "d3printr.dll";
        // A PostScript driver that ships with Windows, since the port hands on PostScript.
        public const string PrinterDriverName = "MS Publisher Imagesetter";

        /// <summary>
        /// Win32 error codes that the methods below accept as success, where they mean the object
        /// already exists or is already gone.
        /// </summary>
        private const int ErrorAlreadyExists = 183;
        private const int ErrorInvalidPrinterName = 1801;
        private const int ErrorPrinterAlreadyExists = 1802;
        private const int ErrorPrintMonitorAlreadyInstalled = 3006;
        private const int ErrorUnknownPort = 1796;
        /// <summary>
        /// SERVER_ACCESS_ADMINISTER is needed to open the monitor's Xcv interface, and
        /// PRINTER_ALL_ACCESS to delete a printer.
        /// </summary>
        private const uint ServerAccessAdminister = 0x1;
        private const uint PrinterAllAccess = 0xF000C;

        /// <summary>
        /// Without a manifest that declares Windows 8.1 and 10, Environment.OSVersion reports 6.2
        /// on those systems; app.manifest declares them.
        /// </summary>
        public WindowsClientOsEdition GetSupportedWindowsVersionStartingFromVista()
        {
            var os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
                return WindowsClientOsEdition.Unsupported;

            var v = os.Version;
            // Windows 11 still reports major version 10, so build 22000 and above is told apart
            // from Windows 10. For example, 10.0.19045 gives Win10, and 10.0.22631 gives
            // WinNewerThan10.
            if (v.Major > 10 || (v.Major == 10 && v.Build >= 22000))
                return WindowsClientOsEdition.WinNewerThan10;
            if (v.Major == 10)
                return WindowsClientOsEdition.Win10;
            if (v.Major == 6)
            {
                switch (v.Minor)
                {
                    case 0: return WindowsClientOsEdition.Vista;
                    case 1: return WindowsClientOsEdition.Win7;
                    case 2: return WindowsClientOsEdition.Win8;
                    // Minor 3 (8.1) and any higher minor of 6 fall here.
                    default: return WindowsClientOsEdition.Win8Point1;
                }
            }
            // Anything with a major version below 6, such as 5.1, is unsupported.
            return WindowsClientOsEdition.Unsupported;
        }

        /// <summary>
        /// The files of the driver package by name. The helper is not in the package: Execute
        /// writes it to Program\d3printr.exe after extraction.
        /// </summary>
        public Dictionary<string, FileMappingInfo> FileMapping { get; } = new Dictionary<string, FileMappingInfo>(StringComparer.OrdinalIgnoreCase)
        {
            ["DriverEntries.reg"] = new FileMappingInfo { SourcePathSteps = new List<string> { "DriverEntries.reg" } },
            [MonitorDllName] = new FileMappingInfo { SourcePathSteps = new List<string> { MonitorDllName }, TargetDirKey = "System32" },
            ["d3printr.exe"] = new FileMappingInfo { SourcePathSteps = new List<string> { "Program", "d3printr.exe" }, TargetDirKey = "System32" },
        };

        /// <summary>
        /// "System32" is the native system folder, also from a 32-bit process on 64-bit Windows.
        /// </summary>
        public string GetTargetPathByKey(string key)
        {
            // Only the System32 key is known, and the two FileMapping entries that set
            // TargetDirKey use it; any other value throws.
            if (!string.Equals(key, "System32", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Unknown target folder key: " + key, nameof(key));

            // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64, so it
            // must use the Sysnative alias to reach the 64-bit folder. On 32-bit Windows, or from
            // a 64-bit process, SystemDirectory is already the native folder.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative");
            return Environment.SystemDirectory;
        }

        /// <summary>
        /// Adds the port monitor; one already installed is fine.
        /// </summary>
        public bool TryAddMonitor()
        {
            // A null pEnvironment means the local machine's environment. The DLL is named without
            // a path, and FileMapping places it in System32.
            var info = new MONITOR_INFO_2 { pName = MonitorName, pEnvironment = null, pDLLName = MonitorDllName };
            // GetLastWin32Error is read only when AddMonitor returns false, and it depends on
            // SetLastError in the import.
            return AddMonitor(null, 2, ref info) || Marshal.GetLastWin32Error() == ErrorPrintMonitorAlreadyInstalled;
        }

        /// <summary>
        /// Adds the port through the monitor; one already there is fine.
        /// </summary>
        public bool TryAddPort(string portName)
        {
            // If the monitor is not installed, opening it fails and that error is returned, so the
            // port is not added; TryAddMonitor has to succeed first.
            var error = CallMonitor("AddPort", portName);
            return error == 0 || error == ErrorAlreadyExists;
        }

        public bool TryDeletePort(string portName)
        {
            var error = CallMonitor("DeletePort", portName);
            // A port the monitor doesn't know counts as already deleted.
            return error == 0 || error == ErrorUnknownPort;
        }

        public void AddPrinter(string printerName, string portName)
        {
            // The RAW datatype through WinPrint passes the spooled data to the port unchanged.
            var info = new PRINTER_INFO_2
            {
                pPrinterName = printerName,
                pPortName = portName,
                pDriverName = PrinterDriverName,
                pPrintProcessor = "WinPrint",
                pDatatype = "RAW",
                Attributes = 0x40 // PRINTER_ATTRIBUTE_LOCAL
            };
            var handle = AddPrinter(null, 2, ref info);
            if (handle == IntPtr.Zero)
            {
                var error = Marshal.GetLastWin32Error();
                // A printer that already exists is left unchanged, even if it uses another port or
                // driver; any other failure throws with its Win32 code.
                if (error != ErrorPrinterAlreadyExists)
                    throw new Win32Exception(error);
                return;
            }
            // The handle that AddPrinter returns must be closed, even though nothing else is done
            // with it.
            ClosePrinter(handle);
        }

        /// <summary>
        /// Deletes the printer; one that is not installed is fine.
        /// </summary>
        public void DeletePrinter(string printerName)
        {
            // DeletePrinter needs a handle opened with full printer access.
            var defaults = new PRINTER_DEFAULTS { DesiredAccess = PrinterAllAccess };
            if (!OpenPrinter(printerName, out var handle, ref defaults))
            {
                var error = Marshal.GetLastWin32Error();
                // ErrorInvalidPrinterName means no printer has that name, so there is nothing to
                // delete.
                if (error != ErrorInvalidPrinterName)
                    throw new Win32Exception(error);
                return;
            }
            try
            {
                if (!DeletePrinter(handle))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                ClosePrinter(handle);
            }
        }

        /// <summary>
        /// Sends a port command with the port name to the monitor's XcvData interface and returns
        /// the Win32 error code, 0 on success.
        /// </summary>
        private static int CallMonitor(string command, string portName)
        {
            // Opening ",XcvMonitor " plus the monitor name gives a handle to the monitor's Xcv
            // interface instead of to a printer, and this needs administer access on the server.
            var defaults = new PRINTER_DEFAULTS { DesiredAccess = ServerAccessAdminister };
            if (!OpenPrinter(",XcvMonitor " + MonitorName, out var handle, ref defaults))
                return Marshal.GetLastWin32Error();
            try
            {
                // The monitor gets a null-terminated UTF-16 string, and the byte count includes
                // the terminator: a port name of 3 characters gives 8 bytes.
                var input = Encoding.Unicode.GetBytes(portName + "\0");
                // A false return means the call itself failed. Otherwise the monitor's own result
                // is in status, and the Try methods compare it with 0 and their accepted codes. No
                // output buffer is passed.
                if (!XcvData(handle, command, input, (uint)input.Length, IntPtr.Zero, 0, out _, out var status))
                    return Marshal.GetLastWin32Error();
                return (int)status;
            }
            finally
            {
                ClosePrinter(handle);
            }
        }

        /// <summary>
        /// Field order and Unicode strings follow the Win32 structure, so the marshaller lays it
        /// out the way the spooler reads it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITOR_INFO_2
        {
            public string pName;
            public string pEnvironment;
            public string pDLLName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_DEFAULTS
        {
            /// <summary>
            /// These pointers stay IntPtr.Zero, so the default datatype and device mode are used.
            /// </summary>
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public uint DesiredAccess;
        }

        /// <summary>
        /// Every field of the Win32 PRINTER_INFO_2 must be present, in order, even if unused; unset
        /// strings are passed as null pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        /// <summary>
        /// SetLastError = true on each import is what makes Marshal.GetLastWin32Error report that
        /// call's own error; the explicit W entry points match CharSet.Unicode.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "AddMonitorW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool AddMonitor(string pName, uint level, ref MONITOR_INFO_2 pMonitors);

        [DllImport("winspool.drv", EntryPoint = "AddPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr AddPrinter(string pName, uint level, ref PRINTER_INFO_2 pPrinter);

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool DeletePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// With CharSet.Unicode and no exact spelling, this binds to XcvDataW.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool XcvData(IntPtr hXcv, string pszDataName, byte[] pInputData, uint cbInputData, IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);
    }
}
