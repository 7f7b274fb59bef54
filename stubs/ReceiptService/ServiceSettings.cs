// Part of the stand-in for the fiscalization web service: its settings file.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ReceiptService
{
    /// <summary>
    /// Settings read by Load from a JSON file; fields the file omits keep the defaults set here.
    /// </summary>
    public class ServiceUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string OrganizationId { get; set; }
        public string OrganizationTitle { get; set; }
    }

    public class UpdatePackage
    {
        public string Version { get; set; }

        /// <summary>Path of the zip file served at /updates/&lt;app id&gt;.zip.</summary>
        public string Package { get; set; }
    }

    public class ServiceSettings
    {
        public string Url { get; set; } = "http://127.0.0.1:8765/";
        public string Ambient { get; set; } = "sandbox";
        public List<ServiceUser> Users { get; set; } = new List<ServiceUser>();
        public Dictionary<string, UpdatePackage> Updates { get; set; } = new Dictionary<string, UpdatePackage>();

        public static ServiceSettings Load(string fileName)
        {
            return JsonConvert.DeserializeObject<ServiceSettings>(File.ReadAllText(fileName));
        }
    }
}
