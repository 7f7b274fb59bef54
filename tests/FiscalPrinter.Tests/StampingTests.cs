/*
 * Runs the fiscal stamping flow end to end against an in-process Service on a loopback port.
 * ServiceFixture starts that Service once for every test in StampingTests and gives each of its
 * two users its own organization. Because "normal" and "several" are used by different tests,
 * templates registered in one test never reach the other. Each test signs in, builds one-page PDFs
 * with PdfPig and uploads them with the session cookie. It then registers templates through an
 * extension call, runs OptimisticFiscalStamping.ExecuteAsync and checks the result kind, the error
 * phase and details, and the text of the stamped PDF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using D3.Client;
using Newtonsoft.Json.Linq;
using ReceiptService;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace FiscalPrinter.Tests
{
    /// <summary>The service replacement on a free loopback port, one organization a user.</summary>
    public sealed class ServiceFixture : IDisposable
    {
        private readonly Service _service;

        public ServiceFixture()
        {
            // Binding port 0 lets the OS pick a free port; the listener is stopped again so that
            // the Service can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            UrlBase = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var settings = new ServiceSettings { Url = UrlBase + "/" };
            // Each password is the name plus "-pw", which SignIn repeats when it computes the
            // proof.
            foreach (var name in new[] { "normal", "several" })
                settings.Users.Add(new ServiceUser { Username = name, Password = name + "-pw", OrganizationId = "org-" + name, OrganizationTitle = "Org " + name });
            _service = new Service(settings);
            _service.Start();
        }

        public string UrlBase { get; }

        /// <summary>Signs in the way AuthWindow does.</summary>
        public JsonRpcClient SignIn(string username)
        {
            var client = new JsonRpcClient(UrlBase + "/json.rpc");
            // The challenge returned here feeds Auth.ComputeProof below, so the two calls must run
            // in this order on the same client.
            var challenge = (string)client.CallSingle("Auth.IdentifyUsername", new Dictionary<string, object> { ["username"] = username });
            client.CallSingle("Auth.AuthenticateUsername", new Dictionary<string, object>
            {
                ["challenge"] = challenge,
                ["proof"] = Auth.ComputeProof(username, username + "-pw", challenge),
                ["orgid"] = null,
                ["persist"] = true,
                ["returnSessionInfo"] = true
            });
            return client;
        }

        public string UploadPdf(JsonRpcClient client, TestFolder folder, string name, string text)
        {
            var fileName = folder.File(name + ".pdf");
            using (var builder = new PdfDocumentBuilder())
            {
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                builder.AddPage(PageSize.A4).AddText(text, 12, new PdfPoint(50, 700), font);
                File.WriteAllBytes(fileName, builder.Build());
            }
            // The upload is authorized by the session cookie left on the client by SignIn, and the
            // returned Id is what RegisterTemplate and ExecuteAsync take as a file id.
            return RestClient.UploadFileAsMultipartFormData(UrlBase, client[CookieStore.SessionCookieName], fileName, "application/pdf").Id;
        }

        public void RegisterTemplate(JsonRpcClient client, string fileId)
        {
            client.CallSingle("Extension.Execute", new Dictionary<string, object>
            {
                ["extension"] = "FiskalizujOnline.RegisterTemplate",
                ["args"] = new Dictionary<string, object> { ["FileId"] = fileId }
            });
        }

        public Settings LoadSettings(TestFolder folder, string deviceId = null)
        {
            // Points the global log at the test folder so a test can read back log.txt after
            // stamping.
            Log.Current = new Log(folder.File("log.txt"));
            // device.id stays null unless a caller passes one.
            return folder.LoadSettings(new JObject { ["url.base"] = UrlBase, ["device.id"] = deviceId }.ToString());
        }

        public void Dispose()
        {
            _service.Dispose();
        }
    }

    public class StampingTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public StampingTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Joins the text of all pages with newlines, so Contains checks see text from any page.
        /// </summary>
        private static string PdfText(string fileName)
        {
            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(fileName))
                return string.Join("\n", pdf.GetPages().Select(p => p.Text));
        }

        [Fact]
        public async Task InvoiceIsStampedAndDownloadedWithTheTemplatePaperSize()
        {
            using (var folder = new TestFolder())
            {
                var client = _service.SignIn("normal");
                // The template is registered before stamping, so "normal" has exactly one template
                // and no choice is asked for.
                _service.RegisterTemplate(client, _service.UploadPdf(client, folder, "template", "Template"));
                var invoiceId = _service.UploadPdf(client, folder, "invoice", "Invoice 42");
                var settings = _service.LoadSettings(folder);

                // The last argument is the chosen template id; null leaves the choice to the
                // service.
                var result = await OptimisticFiscalStamping.ExecuteAsync(client, settings, null, invoiceId, null);

                Assert.Equal(FiscalStampingResultKind.Normal, result.Kind);
                // "A4" matches the PageSize.A4 used when UploadPdf built the template.
                Assert.Equal("A4", result.PaperSize);
                Assert.EndsWith(".pdf", result.StampedFileName);
                var text = PdfText(result.StampedFileName);
                Assert.Contains("Invoice 42", text);
                Assert.Contains("FISCAL STAMP", text);
                Assert.Contains("[MESSAGE] Server-side fiscalization ambient: sandbox", File.ReadAllText(folder.File("log.txt")));
            }
        }

        [Fact]
        public async Task SeveralTemplatesAskForAChoiceAndTheChosenOneStamps()
        {
            using (var folder = new TestFolder())
            {
                var client = _service.SignIn("several");
                var invoiceId = _service.UploadPdf(client, folder, "invoice", "Invoice 7");
                var settings = _service.LoadSettings(folder);

                // "several" has no template yet, so stamping stops with error phase 1.
                var noTemplate = await OptimisticFiscalStamping.ExecuteAsync(client, settings, null, invoiceId, null);
                Assert.Equal(FiscalStampingResultKind.Error, noTemplate.Kind);
                Assert.Equal(1, noTemplate.ErrorPhase);

                _service.RegisterTemplate(client, _service.UploadPdf(client, folder, "first", "First"));
                _service.RegisterTemplate(client, _service.UploadPdf(client, folder, "second", "Second"));
                // With two active templates and none chosen, stamping stops at phase 2 and returns
                // the candidates in ErrorDetails.
                var choice = await OptimisticFiscalStamping.ExecuteAsync(client, settings, null, invoiceId, null);

                Assert.Equal(FiscalStampingResultKind.Error, choice.Kind);
                Assert.Equal(2, choice.ErrorPhase);
                Assert.Equal(2, (int)choice.ErrorDetails["Organization.RegisteredActiveTemplatesCount"]);
                Assert.Equal("test", (string)choice.ErrorDetails["Device.OperationMode"]);
                var templates = (JArray)choice.ErrorDetails["Organization.RegisteredActiveTemplatesDetails"];
                // Template titles follow the names given to UploadPdf, not the text printed on the
                // page.
                Assert.Equal(new[] { "first", "second" }, templates.Select(t => (string)t["Title"]));

                // Passing the Id of the second listed template resolves the choice, and stamping
                // completes normally.
                var chosen = await OptimisticFiscalStamping.ExecuteAsync(client, settings, null, invoiceId, (string)templates[1]["Id"]);
                Assert.Equal(FiscalStampingResultKind.Normal, chosen.Kind);
            }
        }

        [Fact]
        public async Task UnknownSessionIsAbnormalAndTheClientDropsItsCookie()
        {
            using (var folder = new TestFolder())
            {
                var settings = _service.LoadSettings(folder);
                var client = new JsonRpcClient(_service.UrlBase + "/json.rpc");
                // The cookie names a session the service never issued, so any authenticated call
                // fails.
                client[CookieStore.SessionCookieName] = new Cookie(CookieStore.SessionCookieName, "ended-session");

                var result = await OptimisticFiscalStamping.ExecuteAsync(client, settings, null, "any-file", null);

                Assert.Equal(FiscalStampingResultKind.Abnormal, result.Kind);
                Assert.IsType<JsonRpcException>(result.AbnormalException.SourceException);
                // After the failed call the client no longer holds a session cookie.
                Assert.Null(client[CookieStore.SessionCookieName]);
            }
        }
    }
}
