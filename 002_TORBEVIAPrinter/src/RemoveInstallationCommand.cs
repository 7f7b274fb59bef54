using System;
using System.Collections.Generic;

namespace TORBEVIA.Printer
{
    public class RemoveInstallationCommand : CommandBase
    {
        private readonly Helpers _helpers = new Helpers();

        /// <summary>
        /// Each key is both a printer name and its port name; the values are not used.
        /// </summary>
        public Dictionary<string, string> Printers { get; set; }

        /// <summary>
        /// Deletes each printer and then its port. Returns 0 on success, -1 for an unsupported OS
        /// and -100 on any exception.
        /// </summary>
        public override int Execute()
        {
            try
            {
                if (_helpers.GetSupportedWindowsVersionStartingFromVista() == WindowsClientOsEdition.Unsupported)
                {
                    return -1;
                }

                if (!Test && Printers != null)
                {
                    foreach (var port in Printers.Keys)
                    {
                        _helpers.DeletePrinter(port);
                        _helpers.TryDeletePort(port);
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                return ReportException(ex);
            }
        }
    }
}
