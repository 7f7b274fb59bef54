/*
 * Checks how Settings and SettingsBase map a JSON config file onto properties. This covers the
 * embedded default config, trimming and normalizing values, the device id list rules, saving only
 * chosen keys with the password encrypted, cloning, and refusing bad values. Settings.Load sets
 * the static Settings.Current, which these tests share, and the assembly-level attribute turns off
 * parallel test runs.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FiscalPrinter.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void DefaultConfigLoadsAsShipped()
        {
            // The shipped default config is an embedded resource. It is copied to a file because
            // Settings.Load reads from a path.
            using (var folder = new TestFolder())
            using (var stream = typeof(Settings).Assembly.GetManifestResourceStream("default-app-config.json"))
            using (var file = System.IO.File.Create(folder.File("app-config.json")))
            {
                stream.CopyTo(file);
                // Closing the file before Load flushes the copy and releases the file.
                file.Close();
                Settings.Load(folder.File("app-config.json"));
                var settings = Settings.Current;

                Assert.Equal("https://receipt-service.example", settings.UrlBaseWithoutTrailingSlash);
                Assert.Equal("auto", settings.DeviceOperationMode);
                Assert.Empty(settings.AvailableDeviceIds);
                Assert.Equal(24, settings.UpdateCheckIntervalHours);
            }
        }

        [Fact]
        public void LoadingTrimsUrlAndAppliesModeAndDeviceRules()
        {
            using (var folder = new TestFolder())
            {
                // This input covers several rules at once. Spaces and trailing slashes are removed
                // from the URL, and the unknown mode Development falls back to auto. The blank id
                // is dropped and the others are trimmed, and the first remaining id becomes
                // DeviceId. An interval of 0 is replaced by 24.
                var settings = folder.LoadSettings(@"{
                    ""url.base"": ""  https://service.example/// "",
                    ""device.operation-mode"": ""Development"",
                    ""device.available-ids"": [ "" "", "" DEV-1 "", ""DEV-2"" ],
                    ""auto-update.auto-interval-hours"": 0
                }");

                Assert.Equal("https://service.example", settings.UrlBaseWithoutTrailingSlash);
                Assert.Equal("auto", settings.DeviceOperationMode);
                Assert.Equal(new List<string> { "DEV-1", "DEV-2" }, settings.AvailableDeviceIds);
                Assert.Equal("DEV-1", settings.DeviceId);
                Assert.Equal(24, settings.UpdateCheckIntervalHours);
            }
        }

        [Fact]
        public void StoredDeviceIdMissingFromTheListIsAppended()
        {
            using (var folder = new TestFolder())
            {
                // DEV-9 is the stored device.id but is missing from device.available-ids, so it is
                // appended at the end. GetIndexOfDeviceId ignores case and gives index 1 for
                // dev-9.
                var settings = folder.LoadSettings(@"{ ""device.id"": ""DEV-9"", ""device.available-ids"": [ ""DEV-1"" ], ""device.operation-mode"": ""prod"" }");

                Assert.Equal("DEV-9", settings.DeviceId);
                Assert.Equal(new List<string> { "DEV-1", "DEV-9" }, settings.AvailableDeviceIds);
                Assert.Equal("prod", settings.DeviceOperationMode);
                Assert.Equal(1, settings.GetIndexOfDeviceId("dev-9"));
            }
        }

        [Fact]
        public void SaveToFileWritesOnlyTheGivenKeysAndEncryptsThePassword()
        {
            using (var folder = new TestFolder())
            {
                var settings = folder.LoadSettings(@"{ ""url.base"": ""https://service.example"", ""printer.name"": ""Old printer"", ""custom.key"": 5 }");
                settings.InteractivePassword = "s3cret pass";
                // PrinterName is changed but its key is not passed to SaveToFile, so the file
                // keeps Old printer.
                settings.PrinterName = "New printer";
                settings.DeviceId = "DEV-1";

                // GetKey maps a property name to its JSON key. Only these two keys are rewritten,
                // and keys the class does not know, such as custom.key, stay in the file.
                settings.SaveToFile(new[] { settings.GetKey(nameof(Settings.InteractivePassword)), settings.GetKey(nameof(Settings.DeviceId)) });

                var json = JObject.Parse(System.IO.File.ReadAllText(folder.File("app-config.json")));
                // The password is stored under auth.encrypted-password in a form other than the
                // plain text. The reload below shows that it is decrypted back to the original.
                Assert.NotEqual("s3cret pass", (string)json["auth.encrypted-password"]);
                Assert.Equal("DEV-1", (string)json["device.id"]);
                Assert.Equal("Old printer", (string)json["printer.name"]);
                Assert.Equal(5, (int)json["custom.key"]);

                Settings.Load(folder.File("app-config.json"));
                Assert.Equal("s3cret pass", Settings.Current.InteractivePassword);
            }
        }

        [Fact]
        public void DictionaryAndNamelessSettingsLoadCloneAndSave()
        {
            using (var folder = new TestFolder())
            {
                // The printer value has spaces around it, and its setting has Trim set, so it
                // loads as P1.
                System.IO.File.WriteAllText(folder.File("extra.json"), @"{ ""headers"": { ""Accept"": ""json"" }, ""printer"": "" P1 "" }");
                var settings = new ExtraSettings(folder.File("extra.json"));
                Assert.Equal("P1", settings.Printer);

                // Changing the clone's dictionary leaves the original's Headers unchanged, so
                // Clone copies the dictionary instead of sharing it.
                var clone = settings.Clone();
                clone.Headers["accept"] = "pdf";
                clone.Printer = "P2";
                Assert.Equal("json", settings.Headers["Accept"]);

                // Printer's Setting attribute gives no Name, so it is saved under the property
                // name Printer.
                clone.SaveToFile(clone.GetKey(nameof(ExtraSettings.Printer)));
                Assert.Equal("P2", (string)JObject.Parse(System.IO.File.ReadAllText(folder.File("extra.json")))["Printer"]);
            }
        }

        /// <summary>
        /// A SettingsBase subclass with a dictionary-valued setting and a setting without a Name,
        /// used to test the base class apart from Settings.
        /// </summary>
        private class ExtraSettings : SettingsBase
        {
            public ExtraSettings(string configFileName) : base(configFileName, true) { }

            /// <summary>
            /// Clone calls this copy constructor.
            /// </summary>
            private ExtraSettings(ExtraSettings originalToClone) : base(originalToClone) { }

            public ExtraSettings Clone() => new ExtraSettings(this);

            [Setting(Name = "headers")]
            public Dictionary<string, object> Headers { get; set; }

            [Setting(Trim = true)]
            public string Printer { get; set; }
        }

        [Fact]
        public void NullForABoolKeyIsRefused()
        {
            using (var folder = new TestFolder())
            {
                // A null value for a bool key fails the whole load with this generic message.
                var ex = Assert.ThrowsAny<System.Exception>(() => folder.LoadSettings(@"{ ""auth.silent"": null }"));
                Assert.Equal("Configuration file is corrupted or contains invalid values.", ex.Message);
            }
        }
    }
}
