using System;
using System.Collections.Generic;

namespace TORBEVIA.Printer
{
    /// <summary>
    /// PrinterInstallUtil.exe --repair="&lt;printer name&gt;=&lt;program path&gt;" installs the virtual
    /// printer, --remove="..." removes it; --errorlog="&lt;file&gt;" receives the error, and --test
    /// and --debug set the command's switches. The exit code is the command's result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var printers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CommandBase command = null;
            string errorLogFileName = null;
            bool test = false, debug = false;
            foreach (var arg in args)
            {
                if (TryGetValue(arg, "--repair=", out var value))
                {
                    command = new RepairInstallationCommand { Printers = printers };
                    AddPrinter(printers, value);
                }
                else if (TryGetValue(arg, "--remove=", out value))
                {
                    command = new RemoveInstallationCommand { Printers = printers };
                    AddPrinter(printers, value);
                }
                else if (TryGetValue(arg, "--errorlog=", out value))
                    errorLogFileName = value;
                else if (string.Equals(arg, "--test", StringComparison.OrdinalIgnoreCase))
                    test = true;
                else if (string.Equals(arg, "--debug", StringComparison.OrdinalIgnoreCase))
                    debug = true;
            }

            if (command == null)
            {
                Console.Error.WriteLine("Usage: PrinterInstallUtil.exe --repair=\"<printer name>=<program path>\" | --remove=\"<printer name>=<program path>\" [--errorlog=\"<file>\"] [--test] [--debug]");
                return 1;
            }

            command.ErrorLogFileName = errorLogFileName;
            command.Test = test;
            command.Debug = debug;
            return command.Execute();
        }

        private static bool TryGetValue(string arg, string prefix, out string value)
        {
            value = arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? arg.Substring(prefix.Length).Trim('"') : null;
            return value != null;
        }

        /// <summary>
        /// The value splits at its first '=' into the printer name, which is also the port name,
        /// and the program path.
        /// </summary>
        private static void AddPrinter(Dictionary<string, string> printers, string value)
        {
            var idx = value.IndexOf('=');
            if (idx < 0)
                printers[value] = null;
            else
                printers[value.Substring(0, idx)] = value.Substring(idx + 1);
        }
    }
}
