/*
 * Asks the server over JSON-RPC to fiscalize and stamp a file, then downloads the stamped result
 * to a temporary .pdf path. The work runs synchronously on the calling thread. Every outcome,
 * including any exception, is wrapped in an already completed task. There are three result kinds:
 * Normal carries the local file name, Error carries the server's error, phase and details, and
 * Abnormal carries the captured exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using D3.Client;
using Newtonsoft.Json.Linq;

namespace FiscalPrinter
{
    public static class OptimisticFiscalStamping
    {
        public static Task<FiscalStampingResult> ExecuteAsync(JsonRpcClient client, Settings settings, string deviceId, string fileId, string templateId)
        {
            try
            {
                var result = (JObject) client.CallSingle("Extension.Execute", new Dictionary<string, object>
                {
                    ["extension"] = "FiskalizujOnline.FiscalizeInvoice",
                    ["args"] = new Dictionary<string, object>
                    {
                        ["FileId"] = fileId,
                        ["Stamp"] = true,
                        ["DeviceId"] = deviceId,
                        ["TemplateId"] = templateId,
                        ["OperationMode"] = settings.DeviceOperationMode,
                        ["ClientVersion"] = Assembly.GetExecutingAssembly().GetName().Version.ToString(3)
                    }
                });

                string ambient = (string) result["ambient"];
                // A missing or null flag counts as false.
                bool updateAvailable = (bool?) result["update-available"] ?? false;
                Log.Current.LogMessage("Server-side fiscalization ambient: {0}", ambient);

                if ((string) result["status"] == "ok")
                {
                    string stampedFileId = (string) result["result"];
                    string paperSizeId = (string) result["template.paper-size"];
                    
                    Cookie sessionCookie = client[CookieStore.SessionCookieName];
                    // The download reuses the RPC client's session cookie.
                    string filename = RestClient.DownloadFileToTemp(settings.UrlBaseWithoutTrailingSlash, sessionCookie, stampedFileId);
                    if (File.Exists(filename))
                    {
                        // The .pdf suffix is added by copying with overwrite and then deleting the
                        // original, so a leftover file with the new name is replaced.
                        string newFilename = $"{filename}.pdf"; 
                        File.Copy(filename, newFilename, true);
                        File.Delete(filename);
                        filename = newFilename;
                        
                        return Task.FromResult(new FiscalStampingResult
                        {
                            Kind = FiscalStampingResultKind.Normal,
                            StampedFileName = filename,
                            PaperSize = paperSizeId,
                            UpdateAvailable = updateAvailable
                        });
                    }
                    else
                    {
                        // Caught below and reported as an Abnormal result instead of escaping.
                        throw new Exception("File not found after successful download.");
                    }
                }
                else
                {
                    return Task.FromResult(new FiscalStampingResult
                    {
                        Kind = FiscalStampingResultKind.Error,
                        Error = (string) result["error"],
                        ErrorPhase = (int) result["phase"],
                        ErrorDetails = (JObject) result["details"],
                        UpdateAvailable = updateAvailable
                    });
                }
            }
            catch (Exception e)
            {
                return Task.FromResult(new FiscalStampingResult
                {
                    Kind = FiscalStampingResultKind.Abnormal,
                    AbnormalException = ExceptionDispatchInfo.Capture(e)
                });
            }
        }
    }
}
