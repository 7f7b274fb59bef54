/*
 * Maps public properties marked with SettingAttribute to keys of a JSON configuration file. The
 * loading constructor reflects over the derived type once to build two lookups, then reads the
 * file and converts, trims or decrypts each known key into its property. SaveToFile goes the other
 * way: it rereads the file so that keys and comments it doesn't own survive, then writes either
 * all settings or only chosen keys, encrypting those marked Encrypted. The cloning constructor
 * copies values from another instance while sharing its lookups and file name. CryptString is the
 * one place where encrypted values are turned to and from base64 text, so loading and saving
 * always agree on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FiscalPrinter
{
    /// <summary>
    /// Marks a public instance property as a setting. The loading constructor keeps it only if it
    /// is readable, writable and not indexed; properties without this attribute are neither loaded
    /// nor saved.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public class SettingAttribute : Attribute
    {
        /// <summary>
        /// The JSON key; when null the property name is used. Keys are matched ignoring case, so
        /// two settings whose keys differ only in case make loading fail.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Applies only to strings read from the file that are not Encrypted; nothing is trimmed on
        /// save.
        /// </summary>
        public bool Trim { get; set; }
        /// <summary>
        /// Characters stripped from both ends after Trim, followed by one more whitespace trim.
        /// </summary>
        public char[] TrimExtraChars { get; set; }
        /// <summary>
        /// A character the loaded string is made to end with; '\0' means none. Example with Trim,
        /// TrimExtraChars { '/' } and EnsureEnds ';': " /a/ " becomes "/a/", then "a", then "a;".
        /// An empty string becomes ";", and a JSON null for a string property also becomes ";".
        /// </summary>
        public char EnsureEnds { get; set; }
        /// <summary>
        /// The file holds base64 ciphertext from CryptString: it is decrypted on load and encrypted
        /// on save. Such strings skip the Trim, TrimExtraChars and EnsureEnds handling.
        /// </summary>
        public bool Encrypted { get; set; }
    }

    /// <summary>
    /// Derived classes declare the settings as properties and call one of the protected
    /// constructors. The cloning one needs an instance already built by the loading one, since it
    /// takes over its lookups.
    /// </summary>
    public abstract class SettingsBase
    {
        /// <summary>
        /// Password bytes for the key derivation in CryptString; together with S they fix the key
        /// and IV.
        /// </summary>
        private static readonly byte[] P = Guid.Parse("00000000-0000-0000-0000-000000000001").ToByteArray();
        /// <summary>
        /// Salt bytes for the same derivation.
        /// </summary>
        private static readonly byte[] S = Guid.Parse("00000000-0000-0000-0000-000000000002").ToByteArray();

        /// <summary>
        /// Copies every setting value from originalToClone without reading the file. The file name
        /// and both lookup dictionaries are shared by reference, not copied. List&lt;string&gt; and
        /// Dictionary&lt;string, object&gt; values get new containers, and the dictionary keeps its
        /// comparer, so adding or removing entries on the copy leaves the original alone, though
        /// the entries themselves are shared. Any other generic type throws; non-generic values are
        /// assigned as they are.
        /// </summary>
        protected SettingsBase(SettingsBase originalToClone)
        {
            ConfigFileName = originalToClone.ConfigFileName;
            PropertiesByKey = originalToClone.PropertiesByKey;
            KeysByPropertyName = originalToClone.KeysByPropertyName;

            foreach (var setting in PropertiesByKey)
            {
                PropertyInfo prop = setting.Value.Prop;
                object value = prop.GetValue(originalToClone);

                if (value is List<string> list)
                {
                    value = new List<string>(list);
                }
                else if (value is Dictionary<string, object> dict)
                {
                    value = new Dictionary<string, object>(dict, dict.Comparer);
                }
                else if (value is not null && value.GetType().IsGenericType)
                {
                    throw new Exception("Unexpected condition. Unsupported setting type.");
                }

                prop.SetValue(this, value);
            }
        }

        /// <summary>
        /// Resolves the path, builds the lookups from the attributes and loads the file if it
        /// exists. A missing file throws only when mustExist is true; otherwise the settings keep
        /// their property initializers, and ConfigFileName still points where SaveToFile will
        /// create the file.
        /// </summary>
        protected SettingsBase(string configFileName, bool mustExist)
        {
            string filePath = configFileName;
            // A relative name is taken from the folder of the assembly that defines the concrete
            // settings type, not from the current directory.
            if (!Path.IsPathRooted(filePath))
            {
                var executable = GetType().Assembly;
                filePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(executable.Location)), filePath);
            }

            if (!File.Exists(filePath) && mustExist)
            {
                throw new Exception("Configuration file is missing.");
            }

            ConfigFileName = filePath;
            // Any failure below, including a duplicate key, an unparsable file or a value of the
            // wrong type, is rethrown as one exception with the cause as InnerException.
            try
            {
                // Both lookups ignore case. PropertiesByKey is keyed by JSON key and
                // KeysByPropertyName by property name, and each holds its own pair for the same
                // property.
                PropertiesByKey = new Dictionary<string, SettingPropertyInfo>(StringComparer.OrdinalIgnoreCase);
                KeysByPropertyName = new Dictionary<string, SettingPropertyInfo>(StringComparer.OrdinalIgnoreCase);
                foreach (PropertyInfo prop in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    SettingAttribute attr;
                    if (prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0 && (attr = prop.GetCustomAttributes(typeof(SettingAttribute), false).FirstOrDefault() as SettingAttribute) is not null)
                    {
                        PropertiesByKey.Add(attr.Name ?? prop.Name, new SettingPropertyInfo(prop, attr));
                        KeysByPropertyName.Add(prop.Name, new SettingPropertyInfo(prop, attr));
                    }
                }

                if (File.Exists(filePath))
                {
                    // FileShare.ReadWrite lets the file be read while another process has it open
                    // for writing.
                    using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var streamReader = new StreamReader(fileStream))
                    using (var jsonReader = new JsonTextReader(streamReader))
                    {
                        var json = JObject.Load(jsonReader);

                        // Keys with no matching setting are ignored, and settings missing from the
                        // file keep their current values.
                        foreach (var property in json.Properties())
                        {
                            if (PropertiesByKey.TryGetValue(property.Name, out var setting))
                            {
                                object value;

                                // A dictionary setting gets a new case-insensitive Dictionary; a
                                // JSON value that is not an object, such as null, gives an empty
                                // one rather than null.
                                if (setting.Prop.PropertyType.IsGenericType && typeof(IDictionary<string, object>).IsAssignableFrom(setting.Prop.PropertyType))
                                {
                                    value = property.Value.Type == JTokenType.Object ? new Dictionary<string, object>(property.Value.ToObject<Dictionary<string, object>>(), StringComparer.OrdinalIgnoreCase) : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                }
                                else if (setting.Prop.PropertyType.IsGenericType && typeof(IList<string>).IsAssignableFrom(setting.Prop.PropertyType))
                                {
                                    // Likewise, a value that is not an array gives an empty list.
                                    value = property.Value.Type == JTokenType.Array ? new List<string>(property.Value.ToObject<List<string>>()) : new List<string>();
                                }
                                else
                                {
                                    // For any other property the JSON value is converted to the
                                    // property type. A JSON null stays null for a string property
                                    // but throws for a value type, which ends up as the
                                    // corrupted-file exception.
                                    value = property.Value.Value<object>();
                                    value = Convert.ChangeType(value, setting.Prop.PropertyType);

                                    if (value is string s)
                                    {
                                        if (setting.Attr.Encrypted)
                                        {
                                            // Empty or null ciphertext loads as null; anything
                                            // else must be valid base64 that decrypts with
                                            // CryptString's key, or the load fails.
                                            if (!string.IsNullOrEmpty(s))
                                            {
                                                s = CryptString(s, false);
                                            }
                                            else
                                            {
                                                s = null;
                                            }
                                        }
                                        else
                                        {
                                            if (setting.Attr.Trim)
                                            {
                                                s = s.Trim();
                                            }
                                            if (setting.Attr.TrimExtraChars is { Length: > 0 })
                                            {
                                                s = s.Trim(setting.Attr.TrimExtraChars).Trim();
                                            }
                                            // The pattern puts EnsureEnds into endsWith and tests
                                            // that it is not '\0'. The empty-string test comes
                                            // first, so s[s.Length - 1] is never read out of
                                            // range.
                                            if (setting.Attr.EnsureEnds is var endsWith and > '\0' && (s == string.Empty || s[s.Length - 1] != endsWith))
                                            {
                                                s += endsWith;
                                            }
                                        }
                                        value = s;
                                    }
                                    else if (value is null && setting.Prop.PropertyType == typeof(string) && setting.Attr.EnsureEnds > '\0')
                                    {
                                        value = new string(setting.Attr.EnsureEnds, 1);
                                    }
                                }

                                // Assigned through the property setter, so any logic in the
                                // derived class's setter runs during loading.
                                setting.Prop.SetValue(this, value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Configuration file is corrupted or contains invalid values.", ex);
            }
        }

        /// <summary>
        /// Encrypts input to base64, or decrypts base64 back, with a RijndaelManaged cipher whose
        /// key and IV come from PBKDF2 over P and S with 80 iterations. KeySize and BlockSize are
        /// in bits, so &gt;&gt; 3 turns them into bytes: with the defaults of 256 and 128 that is a
        /// 32-byte key followed by a 16-byte IV, taken from the same byte stream. Because P, S and
        /// the count never change, every call derives the same key and IV, which lets a value saved
        /// earlier be read back.
        /// </summary>
        static string CryptString(string input, bool encrypt)
        {
            var rijn = new RijndaelManaged();
            DeriveBytes pdb = new Rfc2898DeriveBytes(P, S, 80);
            byte[] key = pdb.GetBytes(rijn.KeySize >> 3);
            byte[] iv = pdb.GetBytes(rijn.BlockSize >> 3);

            if (encrypt)
            {
                var encryptor = rijn.CreateEncryptor(key, iv);
                using (var ms = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        // The StreamWriter is disposed before ToArray so that the CryptoStream
                        // writes its final padded block; MemoryStream.ToArray still works after
                        // the stream is closed.
                        using (var sw = new StreamWriter(cryptoStream, Encoding.UTF8))
                        {
                            sw.Write(input);
                        }
                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            else
            {
                var decryptor = rijn.CreateDecryptor(key, iv);
                // Invalid base64 throws FormatException, and a wrong key or damaged data throws
                // CryptographicException.
                using (var msDecrypt = new MemoryStream(Convert.FromBase64String(input)))
                {
                    using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (var sr = new StreamReader(csDecrypt, Encoding.UTF8))
                        {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The absolute path resolved by the loading constructor; the file may not exist yet.
        /// </summary>
        public string ConfigFileName { get; }

        public Dictionary<string, SettingPropertyInfo> PropertiesByKey { get; }
        
        public Dictionary<string, SettingPropertyInfo> KeysByPropertyName { get; }

        /// <summary>
        /// Returns the JSON key for a property name; a property that is not a setting throws
        /// KeyNotFoundException.
        /// </summary>
        public string GetKey(string propertyName) => KeysByPropertyName[propertyName].Attr.Name ?? KeysByPropertyName[propertyName].Prop.Name;

        /// <summary>
        /// Writes only this one setting and leaves the others in the file as they are.
        /// </summary>
        public void SaveToFile(string writeKey)
        {
            SaveToFile(new[] {writeKey});
        }

        public void SaveToFile(string[] writeOnlyKeys)
        {
            SaveToFile(() => writeOnlyKeys);
        }

        /// <summary>
        /// Writes settings into the file while keeping everything else in it. The existing file is
        /// reparsed with its comments kept and later duplicate keys dropped in favour of the first;
        /// only the chosen settings are overwritten, and the whole object is written back indented.
        /// A null delegate writes every setting. Otherwise the delegate is called once, after the
        /// file is read, and any key it returns that is not a setting is skipped. Null values are
        /// written as JSON null.
        /// </summary>
        public void SaveToFile(Func<IEnumerable<string>> writeOnlyKeys)
        {
            if (ConfigFileName is null)
            {
                throw new Exception("Unable to save configuration. File name is not assigned.");
            }

            JObject json;

            if (File.Exists(ConfigFileName))
            {
                using (var reader = new StreamReader(ConfigFileName))
                using (var jsonReader = new JsonTextReader(reader))
                {
                    json = JObject.Load(jsonReader, new JsonLoadSettings
                    {
                        CommentHandling = CommentHandling.Load,
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Ignore
                    });
                }
            }
            else
            {
                json = new JObject();
            }

            if (writeOnlyKeys is not null)
            {
                foreach (string key in writeOnlyKeys())
                {
                    if (PropertiesByKey.TryGetValue(key, out var setting))
                    {
                        var value = setting.Prop.GetValue(this);

                        // Only string values are encrypted, so a null Encrypted setting is written
                        // as null and loads back as null.
                        if (setting.Attr.Encrypted && value is string str)
                        {
                            value = CryptString(str, true);
                        }

                        json[setting.Attr.Name ?? setting.Prop.Name] = value is not null ? JToken.FromObject(value) : null;
                    }
                }
            }
            else
            {
                foreach (var kvp in KeysByPropertyName)
                {
                    var setting = kvp.Value;
                    var value = setting.Prop.GetValue(this);

                    if (setting.Attr.Encrypted && value is string str)
                    {
                        value = CryptString(str, true);
                    }

                    json[setting.Attr.Name ?? setting.Prop.Name] = value is not null ? JToken.FromObject(value) : null;
                }
            }

            // WriteAllText replaces the whole file and writes UTF-8 without a byte order mark.
            File.WriteAllText(ConfigFileName, json.ToString());
        }

        /// <summary>
        /// Pairs a setting property with its attribute; both lookups hold these.
        /// </summary>
        public readonly struct SettingPropertyInfo
        {
            public SettingPropertyInfo(PropertyInfo prop, SettingAttribute attr)
            {
                Prop = prop;
                Attr = attr;
            }

            public PropertyInfo Prop { get; }

            public SettingAttribute Attr { get; }
        }
    }
}
