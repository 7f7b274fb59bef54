// Plain stand-in for the maker's port helper d3printr.exe, which the virtual printer's port
// monitor runs with the spooled file; the real helper and its monitor DLL (a device driver) can't
// be had. It hands the spooled file to the program given after it:
// d3printr.exe "<spooled file>" "<program>".
using System;
using System.Diagnostics;

namespace D3Printr
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: d3printr.exe \"<spooled file>\" \"<program>\"");
                return 1;
            }
            using (var process = Process.Start(new ProcessStartInfo(args[1], "\"" + args[0] + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
