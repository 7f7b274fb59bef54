// Stand-in for the maker's D3.Client library, which can't be had: a JSON-RPC 2.0 client over
// HTTP with only the members that FiscalPrinter calls. It keeps the cookies that the server sets.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace D3.Client
{
    public class RequestTrailEventArgs : EventArgs
    {
        public RequestTrailEventArgs(string request)
        {
            Request = request;
        }

        /// <summary>The method name followed by its arguments as JSON.</summary>
        public string Request { get; }
    }

    public class RequestProgressEventArgs : EventArgs
    {
        public RequestProgressEventArgs(string ambient)
        {
            Ambient = ambient;
        }

        public string Ambient { get; }
    }

    public class JsonRpcError
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public JToken Data { get; set; }
    }

    public class JsonRpcException : Exception
    {
        public JsonRpcException(JsonRpcError error)
            : base(error.Message)
        {
            Error = error;
        }

        public JsonRpcError Error { get; }
    }

    public class JsonRpcClient
    {
        /// <summary>The response header that carries the server's ambient.</summary>
        public const string AmbientHeader = "X-Server-Ambient";

        public static bool LogOutgoingRequestsToDebugConsole { get; set; }

        public static event EventHandler<RequestTrailEventArgs> OnOutgoingRequest;

        public static event EventHandler<RequestProgressEventArgs> OnRequestProgress;

        private readonly Uri _url;
        private readonly Dictionary<string, Cookie> _cookies = new Dictionary<string, Cookie>();
        private int _nextId;

        public JsonRpcClient(string url)
        {
            _url = new Uri(url);
        }

        /// <summary>
        /// Gets a cookie that the server set (null when there is none or it has expired), or sets
        /// one for this client's URL.
        /// </summary>
        public Cookie this[string name]
        {
            get
            {
                lock (_cookies)
                    return _cookies.TryGetValue(name, out var cookie) && !cookie.Expired ? cookie : null;
            }
            set
            {
                lock (_cookies)
                    _cookies[name] = new Cookie(name, value.Value, "/", _url.Host) { Expires = value.Expires };
            }
        }

        /// <summary>
        /// Keeps a cookie from a Set-Cookie header; a Max-Age of 0 ends the cookie.
        /// </summary>
        private void StoreCookie(string header)
        {
            var parts = header.Split(';');
            var nameAndValue = parts[0].Split(new[] { '=' }, 2);
            var cookie = new Cookie(nameAndValue[0].Trim(), nameAndValue.Length > 1 ? nameAndValue[1].Trim() : string.Empty, "/", _url.Host);
            foreach (var attribute in parts.Skip(1).Select(p => p.Split(new[] { '=' }, 2)))
            {
                if (attribute.Length == 2 && attribute[0].Trim().Equals("max-age", StringComparison.OrdinalIgnoreCase) && int.TryParse(attribute[1].Trim(), out var seconds))
                    cookie.Expires = DateTime.Now.AddSeconds(seconds);
            }
            lock (_cookies)
                _cookies[cookie.Name] = cookie;
        }

        public JToken CallSingle(string method, Dictionary<string, object> args)
        {
            var arguments = JsonConvert.SerializeObject(args);
            var trail = method + " " + arguments;
            if (LogOutgoingRequestsToDebugConsole)
                Debug.WriteLine(trail);
            OnOutgoingRequest?.Invoke(this, new RequestTrailEventArgs(trail));

            var body = new JObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = method,
                ["params"] = JToken.Parse(arguments),
                ["id"] = ++_nextId
            };
            var request = (HttpWebRequest)WebRequest.Create(_url);
            request.Method = "POST";
            request.ContentType = "application/json";
            lock (_cookies)
                request.Headers[HttpRequestHeader.Cookie] = string.Join("; ", _cookies.Values.Where(c => !c.Expired).Select(c => c.Name + "=" + c.Value));
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            using (var stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);

            JObject response;
            using (var webResponse = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(webResponse.GetResponseStream(), Encoding.UTF8))
            {
                foreach (var header in webResponse.Headers.GetValues("Set-Cookie") ?? new string[0])
                    StoreCookie(header);
                var ambient = webResponse.Headers[AmbientHeader];
                if (!string.IsNullOrEmpty(ambient))
                    OnRequestProgress?.Invoke(this, new RequestProgressEventArgs(ambient));
                response = JObject.Parse(reader.ReadToEnd());
            }

            if (response["error"] is JObject error)
            {
                throw new JsonRpcException(new JsonRpcError
                {
                    Code = (int?)error["code"] ?? 0,
                    Message = (string)error["message"],
                    Data = error["data"]
                });
            }
            return response["result"];
        }
    }

    public static class Auth
    {
        /// <summary>
        /// Proves knowledge of the password without sending it: HMAC-SHA256 keyed by the password
        /// over the lower-cased username and the server's challenge, as hex.
        /// </summary>
        public static string ComputeProof(string username, string password, string challenge)
        {
            using (var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(password ?? string.Empty)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes((username ?? string.Empty).ToLowerInvariant() + ":" + challenge));
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
