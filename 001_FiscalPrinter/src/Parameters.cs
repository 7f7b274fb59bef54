using System;
using System.IO;

namespace FiscalPrinter
{
    /// <summary>
    /// The command line. The virtual printer passes the spooled file as the only argument;
    /// "--print-directly" asks to print the file without upload and stamping. An existing file is
    /// kept by its full path, so that tools started in other folders find it.
    /// </summary>
    public class Parameters
    {
        public const string PrintDirectlySwitch = "--print-directly";

        public string InputFileName { get; private set; }

        public bool PrintDirectly { get; private set; }

        public static Parameters Load(string[] args)
        {
            var parameters = new Parameters();
            foreach (var arg in args)
            {
                if (string.Equals(arg, PrintDirectlySwitch, StringComparison.OrdinalIgnoreCase))
                    parameters.PrintDirectly = true;
                else if (parameters.InputFileName == null)
                    parameters.InputFileName = File.Exists(arg) ? Path.GetFullPath(arg) : arg;
            }
            return parameters;
        }
    }
}
