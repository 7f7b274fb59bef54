// Stand-in for the maker's D3.Client library: file upload and download beside the JSON-RPC
// endpoint, at <url base>/upload (multipart form data) and <url base>/download/<file id>.
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace D3.Client
{
    public class UploadedFile
    {
        public string Id { get; set; }
    }

    public static class RestClient
    {
        public static UploadedFile UploadFileAsMultipartFormData(string urlBase, Cookie cookie, string fileName, string contentType = "application/octet-stream")
        {
            var boundary = "----D3Boundary" + Guid.NewGuid().ToString("N");
            var request = CreateRequest(urlBase + "/upload", cookie);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            var head = Encoding.UTF8.GetBytes($"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{Path.GetFileName(fileName)}\"\r\nContent-Type: {contentType}\r\n\r\n");
            var tail = Encoding.UTF8.GetBytes($"\r\n--{boundary}--\r\n");
            using (var stream = request.GetRequestStream())
            {
                stream.Write(head, 0, head.Length);
                using (var file = File.OpenRead(fileName))
                    file.CopyTo(stream);
                stream.Write(tail, 0, tail.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return new UploadedFile { Id = (string)JObject.Parse(reader.ReadToEnd())["id"] };
            }
        }

        /// <summary>Returns the path of a new temporary file holding the download.</summary>
        public static string DownloadFileToTemp(string urlBase, Cookie cookie, string fileId)
        {
            var request = CreateRequest(urlBase + "/download/" + Uri.EscapeDataString(fileId), cookie);
            var fileName = Path.GetTempFileName();
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var file = File.Create(fileName))
            {
                stream.CopyTo(file);
            }
            return fileName;
        }

        private static HttpWebRequest CreateRequest(string url, Cookie cookie)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            if (cookie != null)
                request.Headers[HttpRequestHeader.Cookie] = cookie.Name + "=" + cookie.Value;
            return request;
        }
    }
}
