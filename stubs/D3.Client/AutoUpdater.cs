// Stand-in for the maker's D3.Client library: the automatic updater. It asks the service for the
// newest version of an application (AutoUpdate.GetNewestVersion), downloads that package from
// <url base>/updates/<app id>.zip into a local updates folder, and applies a downloaded package
// after the running program has ended.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace D3.Client
{
    public class UpdateOptions
    {
        public bool AutoExitCurrentProcess { get; set; }
        public bool WaitForCompletion { get; set; }
        public bool RerunAfterUpdate { get; set; }
    }

    public class AutoUpdater : IDisposable
    {
        private readonly string _appId;
        private readonly Version _currentVersion;
        private readonly string _jsonRpcUrl;
        private readonly string _updatesDir;
        private Task<Tuple<bool, int, string>> _check = Task.FromResult(Tuple.Create(false, 0, (string)null));

        private AutoUpdater(string appId, string currentVersion, string jsonRpcUrl)
        {
            _appId = appId;
            _currentVersion = new Version(currentVersion);
            _jsonRpcUrl = jsonRpcUrl;
            _updatesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3.Client", "updates", appId);
        }

        public static AutoUpdater Instance { get; private set; }

        public static AutoUpdater Create(string appId, string currentVersion, string jsonRpcUrl)
        {
            return Instance = new AutoUpdater(appId, currentVersion, jsonRpcUrl);
        }

        /// <summary>
        /// Starts asking for the newest version unless a check is running; with download set, a
        /// newer package is downloaded and unpacked into the updates folder.
        /// </summary>
        public void StartBackgroundCheckForNewestVersion(bool download)
        {
            lock (this)
            {
                if (_check.IsCompleted)
                    _check = Task.Run(() => Check(download));
            }
        }

        private Tuple<bool, int, string> Check(bool download)
        {
            try
            {
                var newest = new JsonRpcClient(_jsonRpcUrl).CallSingle("AutoUpdate.GetNewestVersion", new Dictionary<string, object> { ["appId"] = _appId });
                var version = newest?.Type == Newtonsoft.Json.Linq.JTokenType.String ? new Version((string)newest) : null;
                if (version == null || version <= _currentVersion || !download || Directory.Exists(Path.Combine(_updatesDir, version.ToString())))
                    return Tuple.Create(false, 0, (string)null);

                var urlBase = _jsonRpcUrl.Substring(0, _jsonRpcUrl.LastIndexOf('/'));
                var zipFileName = Path.GetTempFileName();
                var unpackDir = Path.Combine(_updatesDir, version + ".part");
                try
                {
                    using (var web = new WebClient())
                        web.DownloadFile(urlBase + "/updates/" + Uri.EscapeDataString(_appId) + ".zip", zipFileName);
                    if (Directory.Exists(unpackDir))
                        Directory.Delete(unpackDir, true);
                    ZipFile.ExtractToDirectory(zipFileName, unpackDir);
                    // The folder gets its version name only once it is complete.
                    Directory.Move(unpackDir, Path.Combine(_updatesDir, version.ToString()));
                }
                finally
                {
                    File.Delete(zipFileName);
                }
                return Tuple.Create(true, 0, (string)null);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                return Tuple.Create(false, (int)response.StatusCode, ex.Message);
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, -1, ex.Message);
            }
        }

        public void WaitUntilCheckFinished()
        {
            _check.Wait();
        }

        /// <summary>
        /// True when a package was downloaded; false with code 0 and no message when there was
        /// nothing to download.
        /// </summary>
        public bool WaitUntilDownloadFinished(out int resultCode, out string errorMessage)
        {
            var result = _check.Result;
            resultCode = result.Item2;
            errorMessage = result.Item3;
            return result.Item1;
        }

        /// <summary>The newest downloaded package newer than the running version, or nulls.</summary>
        public (string Dir, string Version) FindNewestLocalUpdatePackageDir()
        {
            var newest = Directory.Exists(_updatesDir)
                ? Directory.GetDirectories(_updatesDir)
                    .Select(dir => Version.TryParse(Path.GetFileName(dir), out var version) ? Tuple.Create(dir, version) : null)
                    .Where(package => package != null && package.Item2 > _currentVersion)
                    .OrderByDescending(package => package.Item2)
                    .FirstOrDefault()
                : null;
            return newest == null ? (null, null) : (newest.Item1, newest.Item2.ToString());
        }

        /// <summary>
        /// Starts a script that waits for this process to end, copies the package over the
        /// program's folder, removes the package and, when asked, starts the program again.
        /// </summary>
        public bool TryUpdate(string dir, UpdateOptions options)
        {
            try
            {
                var exe = Process.GetCurrentProcess().MainModule.FileName;
                var script = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cmd");
                File.WriteAllLines(script, new[]
                {
                    "@echo off",
                    ":wait",
                    $"tasklist /FI \"PID eq {Process.GetCurrentProcess().Id}\" | find \"{Process.GetCurrentProcess().Id}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
                    // The package is removed even when the copy fails, so the rerun starts the old
                    // version instead of applying the same package again and again.
                    $"xcopy /E /Y /Q \"{dir}\\*\" \"{Path.GetDirectoryName(exe)}\\\" >nul & rmdir /S /Q \"{dir}\"",
                    options.RerunAfterUpdate ? $"start \"\" \"{exe}\"{RerunArguments()}" : "rem",
                    "del \"%~f0\""
                });
                var process = Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { UseShellExecute = false, CreateNoWindow = true });
                if (process == null)
                    return false;
                if (options.AutoExitCurrentProcess)
                    Environment.Exit(9);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This process's own arguments for the rerun, with '%' doubled for the batch file.
        /// </summary>
        private static string RerunArguments()
        {
            return string.Concat(Environment.GetCommandLineArgs().Skip(1).Select(arg => " " + Quote(arg).Replace("%", "%%")));
        }

        /// <summary>
        /// The argument in quotes when it needs them, escaped as Windows programs parse it.
        /// </summary>
        private static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"', '&', '|', '<', '>', '^' }) < 0)
                return arg;
            return "\"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
        }

        public void Dispose()
        {
            if (Instance == this)
                Instance = null;
        }
    }
}
