// Stand-in for the embedded pdfprinter.exe of FiscalPrinter's alternative printing:
// pdfprinter.exe "<pdf>" "<printer>" prints the PDF on that printer through the system's
// "printto" verb for PDF files, and returns 0 once the printing program has ended.
using System;
using System.Diagnostics;

namespace PdfPrinter
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: pdfprinter.exe \"<pdf file>\" \"<printer name>\"");
                return 2;
            }
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(args[0])
                {
                    Verb = "printto",
                    Arguments = "\"" + args[1] + "\"",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }))
                {
                    process?.WaitForExit();
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
