// Stand-in for the fiscalization web service: JSON-RPC at <url>/json.rpc (Auth.*,
// Extension.Execute with the FiskalizujOnline.* extensions, AutoUpdate.GetNewestVersion), file
// upload at <url>/upload, download at <url>/download/<id> and update packages at
// <url>/updates/<app id>.zip. Its data is kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using D3.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace ReceiptService
{
    public class Service : IDisposable
    {
        public const string SessionCookieName = "obnolix.e3.session";
        // The application id whose newest version FiscalizeInvoice reports as update-available.
        private const string ClientAppId = "fpme";

        private class Session
        {
            public string Username;
            public string OrganizationId;
            public string DeviceId;
        }

        private class Device
        {
            public string Id;
            public string OrganizationId;
            public string Imei;
        }

        private class Template
        {
            public string Id;
            public string Title;
            public string PaperSize;
            public string OrganizationId;
        }

        private class StoredFile
        {
            public string Name;
            public byte[] Content;
        }

        private class RpcError : Exception
        {
            public RpcError(int code, string message) : base(message) { Code = code; }
            public int Code { get; }
        }

        private readonly ServiceSettings _settings;
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _challenges = new Dictionary<string, string>();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, Device> _devices = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Template> _templates = new List<Template>();
        private readonly Dictionary<string, StoredFile> _files = new Dictionary<string, StoredFile>();
        private readonly HashSet<string> _organizationsWithCertificate = new HashSet<string>();
        private int _stampCounter;
        private int _deviceCounter;

        public Service(ServiceSettings settings)
        {
            _settings = settings;
            _listener.Prefixes.Add(settings.Url.TrimEnd('/') + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Handle(context));
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                if (path.EndsWith("/json.rpc"))
                    HandleJsonRpc(context);
                else if (path.EndsWith("/upload") && context.Request.HttpMethod == "POST")
                    HandleUpload(context);
                else if (path.Contains("/download/"))
                    HandleDownload(context, Uri.UnescapeDataString(path.Substring(path.LastIndexOf('/') + 1)));
                else if (path.Contains("/updates/") && path.EndsWith(".zip"))
                    HandleUpdateDownload(context, Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(path)));
                else
                    response.StatusCode = 404;
            }
            catch (Exception ex)
            {
                response.StatusCode = 500;
                Console.Error.WriteLine(ex);
            }
            finally
            {
                response.Close();
            }
        }

        private Session FindSession(HttpListenerRequest request)
        {
            var token = request.Cookies[SessionCookieName]?.Value;
            lock (_lock)
                return token != null && _sessions.TryGetValue(token, out var session) ? session : null;
        }

        private static void Write(HttpListenerResponse response, string contentType, byte[] content)
        {
            response.ContentType = contentType;
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
        }

        #region Files

        private void HandleUpload(HttpListenerContext context)
        {
            if (FindSession(context.Request) == null)
            {
                context.Response.StatusCode = 401;
                return;
            }
            byte[] body;
            using (var memory = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            var file = ReadMultipartFile(context.Request.ContentType, body);
            var id = StoreFile(file.Name, file.Content);
            Write(context.Response, "application/json", Encoding.UTF8.GetBytes(new JObject { ["id"] = id }.ToString()));
        }

        /// <summary>
        /// The first part of a multipart/form-data body: its file name and its bytes.
        /// </summary>
        private static StoredFile ReadMultipartFile(string contentType, byte[] body)
        {
            var boundary = Encoding.ASCII.GetBytes("--" + contentType.Split(';').Select(p => p.Trim()).First(p => p.StartsWith("boundary=")).Substring("boundary=".Length).Trim('"'));
            var partStart = IndexOf(body, boundary, 0) + boundary.Length + 2;
            var headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), partStart);
            var headers = Encoding.UTF8.GetString(body, partStart, headersEnd - partStart);
            var contentStart = headersEnd + 4;
            var contentEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n").Concat(boundary).ToArray(), contentStart);
            var nameMatch = System.Text.RegularExpressions.Regex.Match(headers, "filename=\"([^\"]*)\"");
            return new StoredFile
            {
                Name = nameMatch.Success ? nameMatch.Groups[1].Value : "upload",
                Content = body.Skip(contentStart).Take(contentEnd - contentStart).ToArray()
            };
        }

        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            for (int i = start; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            throw new InvalidDataException("Malformed multipart body.");
        }

        private string StoreFile(string name, byte[] content)
        {
            var id = Guid.NewGuid().ToString("N");
            lock (_lock)
                _files[id] = new StoredFile { Name = name, Content = content };
            return id;
        }

        private StoredFile GetFile(string id)
        {
            lock (_lock)
            {
                if (id == null || !_files.TryGetValue(id, out var file))
                    throw new RpcError(-32020, "File not found.");
                return file;
            }
        }

        private void HandleDownload(HttpListenerContext context, string fileId)
        {
            StoredFile file;
            lock (_lock)
                _files.TryGetValue(fileId, out file);
            if (FindSession(context.Request) == null)
                context.Response.StatusCode = 401;
            else if (file == null)
                context.Response.StatusCode = 404;
            else
                Write(context.Response, "application/octet-stream", file.Content);
        }

        private void HandleUpdateDownload(HttpListenerContext context, string appId)
        {
            if (_settings.Updates.TryGetValue(appId, out var package) && File.Exists(package.Package))
                Write(context.Response, "application/zip", File.ReadAllBytes(package.Package));
            else
                context.Response.StatusCode = 404;
        }

        #endregion

        #region JSON-RPC

        private void HandleJsonRpc(HttpListenerContext context)
        {
            JObject request;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                request = JObject.Parse(reader.ReadToEnd());
            var method = (string)request["method"];
            var args = request["params"] as JObject ?? new JObject();
            var answer = new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"] };
            try
            {
                answer["result"] = Call(context, method, args);
            }
            catch (RpcError error)
            {
                answer["error"] = new JObject { ["code"] = error.Code, ["message"] = error.Message };
            }
            context.Response.AppendHeader(JsonRpcClient.AmbientHeader, _settings.Ambient);
            Write(context.Response, "application/json", Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)));
        }

        private JToken Call(HttpListenerContext context, string method, JObject args)
        {
            switch (method)
            {
                case "Auth.IdentifyUsername":
                    var challenge = Guid.NewGuid().ToString("N");
                    lock (_lock)
                        _challenges[challenge] = (string)args["username"];
                    return challenge;
                case "Auth.AuthenticateUsername":
                    return Authenticate(context.Response, args);
                case "AutoUpdate.GetNewestVersion":
                    return _settings.Updates.TryGetValue((string)args["appId"] ?? string.Empty, out var package) ? package.Version : null;
                case "Extension.Execute":
                    var session = FindSession(context.Request);
                    if (session == null)
                    {
                        // The client drops the cookie, which tells it to sign in again.
                        context.Response.AppendHeader("Set-Cookie", SessionCookieName + "=; Path=/; Max-Age=0");
                        throw new RpcError(-32001, "The session is not valid or has ended.");
                    }
                    return Execute(session, (string)args["extension"], args["args"] as JObject ?? new JObject());
                default:
                    throw new RpcError(-32601, "Method not found: " + method);
            }
        }

        private JToken Authenticate(HttpListenerResponse response, JObject args)
        {
            string username;
            lock (_lock)
            {
                var challenge = (string)args["challenge"] ?? string.Empty;
                if (!_challenges.TryGetValue(challenge, out username))
                    throw new RpcError(-32010, "Invalid username or password.");
                _challenges.Remove(challenge);
            }
            var orgId = (string)args["orgid"];
            var session = new Session { Username = username };
            string organizationTitle;
            var colon = username.IndexOf(':');
            if (colon > -1)
            {
                // A device account "<device id>:<service name>". Its proof is keyed by a nonce
                // that the client keeps, so only the device's registration is checked.
                Device device;
                lock (_lock)
                    _devices.TryGetValue(username.Substring(0, colon), out device);
                if (device == null || (!string.IsNullOrEmpty(orgId) && orgId != device.OrganizationId))
                    throw new RpcError(-32010, "Invalid username or password.");
                session.DeviceId = device.Id;
                session.OrganizationId = device.OrganizationId;
                organizationTitle = _settings.Users.First(u => u.OrganizationId == device.OrganizationId).OrganizationTitle;
            }
            else
            {
                var user = _settings.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
                if (user == null || (string)args["proof"] != Auth.ComputeProof(username, user.Password, (string)args["challenge"]) || (!string.IsNullOrEmpty(orgId) && orgId != user.OrganizationId))
                    throw new RpcError(-32010, "Invalid username or password.");
                session.Username = user.Username;
                session.OrganizationId = user.OrganizationId;
                organizationTitle = user.OrganizationTitle;
            }

            var token = Guid.NewGuid().ToString("N");
            lock (_lock)
                _sessions[token] = session;
            var cookie = SessionCookieName + "=" + token + "; Path=/";
            if ((bool?)args["persist"] == true)
                cookie += "; Max-Age=" + 30 * 24 * 3600;
            response.AppendHeader("Set-Cookie", cookie);
            return new JObject
            {
                ["identity.username"] = session.Username,
                ["organization.id"] = session.OrganizationId,
                ["organization.title"] = organizationTitle
            };
        }

        private JToken Execute(Session session, string extension, JObject args)
        {
            lock (_lock)
            {
                switch (extension)
                {
                    case "FiskalizujOnline.RegisterNewDevice":
                        var device = new Device { Id = "DEV-" + (++_deviceCounter).ToString("D6"), OrganizationId = session.OrganizationId, Imei = (string)args["IMEI"] };
                        _devices[device.Id] = device;
                        return device.Id;
                    case "FiskalizujOnline.VerifyDevice":
                        return new JObject { ["DeviceIMEI"] = FindDevice(session, (string)args["DeviceId"]).Imei };
                    case "FiskalizujOnline.RegisterDeviceIMEI":
                        if (session.DeviceId == null)
                            throw new RpcError(-32030, "A device session is required.");
                        FindDevice(session, session.DeviceId).Imei = (string)args["IMEI"];
                        return null;
                    case "FiskalizujOnline.FreeAllocatedDevice":
                        _devices.Remove(FindDevice(session, (string)args["DeviceId"]).Id);
                        return null;
                    case "FiskalizujOnline.RegisterCertificate":
                        RegisterCertificate(session, args);
                        return null;
                    case "FiskalizujOnline.RegisterTemplate":
                        return RegisterTemplate(session, GetFile((string)args["FileId"]));
                    case "FiskalizujOnline.FiscalizeInvoice":
                        return FiscalizeInvoice(session, args);
                    default:
                        throw new RpcError(-32602, "Unknown extension: " + extension);
                }
            }
        }

        private Device FindDevice(Session session, string deviceId)
        {
            if (deviceId == null || !_devices.TryGetValue(deviceId, out var device) || device.OrganizationId != session.OrganizationId)
                throw new RpcError(-32031, "Payment device is not known.");
            return device;
        }

        private void RegisterCertificate(Session session, JObject args)
        {
            var passwordBase64 = (string)args["PasswordBase64"];
            var password = passwordBase64 == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(passwordBase64));
            try
            {
                using (var certificate = new X509Certificate2(GetFile((string)args["FileId"]).Content, password))
                {
                    if (!certificate.HasPrivateKey)
                        throw new RpcError(-32040, "Certificate file does not contain the private key.");
                }
            }
            catch (CryptographicException)
            {
                throw new RpcError(-32041, "Invalid certificate password.");
            }
            _organizationsWithCertificate.Add(session.OrganizationId);
        }

        private JToken RegisterTemplate(Session session, StoredFile file)
        {
            string paperSize;
            using (var pdf = PigDocument.Open(file.Content))
                paperSize = pdf.GetPage(1).Size.ToString();
            var template = new Template { Id = Guid.NewGuid().ToString("N"), Title = Path.GetFileNameWithoutExtension(file.Name), PaperSize = paperSize, OrganizationId = session.OrganizationId };
            _templates.Add(template);
            return new JObject { ["Id"] = template.Id, ["Title"] = template.Title, ["PaperSize"] = template.PaperSize };
        }

        private JToken FiscalizeInvoice(Session session, JObject args)
        {
            var deviceId = (string)args["DeviceId"] ?? session.DeviceId;
            var mode = ((string)args["OperationMode"])?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(mode) || mode == "auto")
                mode = _organizationsWithCertificate.Contains(session.OrganizationId) ? "prod" : "test";
            var clientVersion = Version.TryParse((string)args["ClientVersion"], out var v) ? v : null;
            var answer = new JObject
            {
                ["ambient"] = _settings.Ambient,
                ["update-available"] = _settings.Updates.TryGetValue(ClientAppId, out var package) && clientVersion != null && new Version(package.Version) > clientVersion
            };

            var templateId = (string)args["TemplateId"];
            var templates = _templates.Where(t => t.OrganizationId == session.OrganizationId).ToList();
            var template = templateId == null ? (templates.Count == 1 ? templates[0] : null) : templates.FirstOrDefault(t => t.Id == templateId);
            if (!string.IsNullOrEmpty(deviceId) && !_devices.ContainsKey(deviceId))
                return Error(answer, 1, "Payment device is not known.", null);
            if (templates.Count == 0 || (templateId != null && template == null))
                return Error(answer, 1, "No active template is registered.", new JObject { ["Organization.RegisteredActiveTemplatesCount"] = templates.Count, ["Device.OperationMode"] = mode });
            if (template == null)
            {
                return Error(answer, 2, "Several active templates are registered; choose one.", new JObject
                {
                    ["Organization.RegisteredActiveTemplatesCount"] = templates.Count,
                    ["Organization.RegisteredActiveTemplatesDetails"] = new JArray(templates.Select(t => new JObject { ["Id"] = t.Id, ["Title"] = t.Title })),
                    ["Device.OperationMode"] = mode
                });
            }

            var stamp = $"FISCAL STAMP No. {++_stampCounter:D8} | Device: {(string.IsNullOrEmpty(deviceId) ? "-" : deviceId)} | Mode: {mode.ToUpperInvariant()}";
            answer["status"] = "ok";
            answer["result"] = StoreFile("stamped.pdf", Stamp(GetFile((string)args["FileId"]).Content, stamp));
            answer["template.paper-size"] = template.PaperSize;
            return answer;
        }

        private static JObject Error(JObject answer, int phase, string error, JObject details)
        {
            answer["status"] = "error";
            answer["phase"] = phase;
            answer["error"] = error;
            answer["details"] = details ?? new JObject();
            return answer;
        }

        /// <summary>
        /// A new PDF with the uploaded pages and the stamp text at the foot of each page.
        /// </summary>
        private static byte[] Stamp(byte[] pdf, string stamp)
        {
            using (var source = PigDocument.Open(pdf))
            using (var builder = new PdfDocumentBuilder())
            {
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                for (int page = 1; page <= source.NumberOfPages; page++)
                    builder.AddPage(source, page).AddText(stamp, 8, new PdfPoint(20, 12), font);
                return builder.Build();
            }
        }

        #endregion
    }
}
