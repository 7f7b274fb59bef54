// Stand-in for the fiscalization web service, which can't be had: a small working replacement on
// HttpListener. Start it with: mono ReceiptService.exe [listen URL] [settings file]; the settings
// file (ReceiptService.json beside the program by default) holds the URL, the users and the
// update packages.
using System;
using System.IO;
using System.Threading;

namespace ReceiptService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var settingsFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReceiptService.json");
            var settings = ServiceSettings.Load(settingsFile);
            if (args.Length > 0)
                settings.Url = args[0];
            using (var service = new Service(settings))
            {
                service.Start();
                Console.WriteLine("ReceiptService listening on {0}", settings.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
