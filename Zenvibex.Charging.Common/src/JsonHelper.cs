/*
 * Gathers the Newtonsoft.Json setup shared across the code: one converter list, including project
 * converters, plus helpers to serialize, deserialize and read or write files. Only Serialize uses
 * Settings, and with it reference-loop ignoring; the Deserialize overloads and both file methods
 * pass the converter list alone.
 */
using System;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Common
{
    public static class JsonHelper
    {
        public static readonly JsonConverter[] Converters =
        {
            new StringEnumConverter(),
            new IsoDateTimeConverter(),
            new Phase3Converter(),
            new Phase3NConverter(),
            new Phase3TotalConverter(),
            new Phase3TotalULConverter(),
            new ConnectorIdentityConverter(),
            new MonthDayConverter()
        };

        /// <summary>
        /// A mutable static field, so reassigning it changes Serialize for every caller.
        /// </summary>
        public static JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = Converters
        };

        public static string Serialize(object value)
        {
            return JsonConvert.SerializeObject(value, Formatting.Indented, Settings);
        }

        public static object Deserialize(string json, Type type)
        {
            return JsonConvert.DeserializeObject(json, type, Converters);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Converters);
        }

        /// <summary>
        /// Reads the whole file into memory before parsing, so the stream is closed before
        /// deserialization starts.
        /// </summary>
        public static T ReadFromFile<T>(string path) where T : class
        {
            var text = string.Empty;

            using (var stream = new SafeFileStream(path, FileMode.Open))
            using (var reader = new StreamReader(stream))
            {
                text = reader.ReadToEnd();
            }

            return JsonConvert.DeserializeObject<T>(text, Converters);
        }

        public static void WriteToFile<T>(string path, T value)
        {
            // Serializing before the file is opened means a serialization error leaves any
            // existing file unchanged; FileMode.Create then replaces its content.
            var json = JsonConvert.SerializeObject(value, Formatting.Indented, Converters);

            var directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var stream = new SafeFileStream(path, FileMode.Create))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(json);
            }
        }

        /// <summary>
        /// The caller's serializer supplies all settings and converters here, not the Converters
        /// list above.
        /// </summary>
        public static T ToObject<T>(this JToken jToken, JsonSerializer jsonSerializer)
        {
            if (jsonSerializer == null) throw new ArgumentNullException(nameof(jsonSerializer));

            object result;

            using (var jTokenReader = new JTokenReader(jToken))
            {
                result = jsonSerializer.Deserialize(jTokenReader, typeof(T));
            }

            return (T)result;
        }

        /// <summary>
        /// Adds the property only when absent: a property holding JSON null returns a JValue, not a
        /// C# null, so it is kept. Errors, such as a token with no children, are logged and
        /// swallowed, leaving the token as it was.
        /// </summary>
        public static void SafelyAddProperty(this JToken jToken, ILogger log, string settingName, object settingValue)
        {
            try
            {
                if (jToken[settingName] is null)
                {
                    jToken.Last.AddAfterSelf(new JProperty(settingName, settingValue));
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, $"Error adding property {settingName}");
            }
        }
    }
}
