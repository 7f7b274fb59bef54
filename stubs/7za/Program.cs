// Stand-in for 7-Zip's 7za.exe that PrinterInstallUtil embeds: only what it asks,
// 7za x -y -bb0 -o"<folder>" "<archive>", for zip archives. x extracts with folder paths, -y
// overwrites without asking, -o names the output folder; other switches are ignored.
using System;
using System.IO;
using System.IO.Compression;

namespace SevenZa
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string outputDir = Directory.GetCurrentDirectory(), archive = null;
            bool overwrite = false;
            // Any command but x gives code 7 here; 7-Zip also takes a, e, l, t and others.
            if (args.Length == 0 || args[0] != "x")
            {
                Console.Error.WriteLine("Usage: 7za x [-y] [-o<folder>] <archive.zip>");
                return 7;
            }
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i].StartsWith("-o"))
                    outputDir = args[i].Substring(2).Trim('"');
                else if (args[i] == "-y")
                    overwrite = true;
                else if (!args[i].StartsWith("-"))
                    archive = args[i];
            }
            try
            {
                using (var zip = ZipFile.OpenRead(archive))
                {
                    foreach (var entry in zip.Entries)
                    {
                        var target = Path.GetFullPath(Path.Combine(outputDir, entry.FullName));
                        if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Without -y an existing file is kept silently; 7-Zip would ask whether to
                        // replace it.
                        if (File.Exists(target) && !overwrite)
                            continue;
                        entry.ExtractToFile(target, true);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }
        }
    }
}
