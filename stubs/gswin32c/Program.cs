// Plain stand-in for Ghostscript's gswin32c.exe, which can't be had here: it passes its arguments
// unchanged to a Ghostscript installed on this machine and found on PATH (gswin64c.exe or
// gswin32c.exe on Windows, gs elsewhere), never to itself, and returns its exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GsWin32C
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var names = Environment.OSVersion.Platform == PlatformID.Win32NT ? new[] { "gswin64c.exe", "gswin32c.exe" } : new[] { "gs" };
            var self = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
            var ghostscript = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                .Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(dir => names.Select(name => Path.Combine(dir.Trim('"'), name)))
                .FirstOrDefault(path => File.Exists(path) && !string.Equals(Path.GetFullPath(path), self, StringComparison.OrdinalIgnoreCase));
            if (ghostscript == null)
            {
                Console.Error.WriteLine("Ghostscript was not found on PATH.");
                return 1;
            }
            using (var process = Process.Start(new ProcessStartInfo(ghostscript, string.Join(" ", args.Select(Quote))) { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string Quote(string arg)
        {
            return arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
        }
    }
}
