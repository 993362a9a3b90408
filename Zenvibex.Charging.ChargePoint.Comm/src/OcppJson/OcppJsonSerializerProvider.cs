/*
 * Lazily creates and caches one Newtonsoft JsonSerializer and one JsonSerializerSettings for OCPP
 * JSON. Both write enums as strings and dates in ISO form, ignore reference loops, and omit nulls
 * unless the central system client settings ask to send them. Each object is built on its first
 * request under one shared lock. Each keeps the settings value that was current at that moment.
 */
using Zenvibex.Charging.ChargePoint.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zenvibex.Charging.ChargePoint.Comm.OcppJson
{
    public static class OcppJsonSerializerProvider
    {
        private readonly static object _lockThis = new object();

        private static JsonSerializer _serializer;

        private static JsonSerializerSettings _serializerSettings;

        public static JsonSerializer GetSerializer()
        {
            // Double-checked locking: the outer test skips the lock once the serializer exists,
            // and the inner test stops a thread that waited on the lock from building a second
            // instance.
            if (_serializer == null)
            {
                lock (_lockThis)
                {
                    if (_serializer == null)
                    {
                        _serializer = CreateSerializer();
                    }
                }
            }
            return _serializer;
        }

        private static JsonSerializer CreateSerializer()
        {
            // Settings are read only here, on first creation, so later changes to
            // WebSocketSendNullValues do not reach the cached serializer.
            CentralSystemClientSettings centralSystemClientSettings = ChargePointSettingsProvider.Settings.CentralSystem.Client;

            JsonSerializer serializer = new JsonSerializer();
            serializer.Converters.Add(new StringEnumConverter());
            serializer.Converters.Add(new IsoDateTimeConverter());
            serializer.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

            // With WebSocketSendNullValues false, a property holding null is left out of the JSON;
            // otherwise Newtonsoft's default writes it as null.
            if (!centralSystemClientSettings.WebSocketSendNullValues)
            {
                serializer.NullValueHandling = NullValueHandling.Ignore;
            }

            return serializer;
        }

        public static JsonSerializerSettings GetSettings()
        {
            if (_serializerSettings == null)
            {
                lock (_lockThis)
                {
                    if (_serializerSettings == null)
                    {
                        _serializerSettings = CreateSerializerSettings();
                    }
                }
            }
            return _serializerSettings;
        }

        /// <summary>
        /// Repeats the configuration of CreateSerializer, so a change in one must be mirrored in
        /// the other or the two output paths will differ.
        /// </summary>
        private static JsonSerializerSettings CreateSerializerSettings()
        {
            JsonSerializerSettings serializerSettings = new JsonSerializerSettings();
            serializerSettings.Converters.Add(new StringEnumConverter());
            serializerSettings.Converters.Add(new IsoDateTimeConverter());
            serializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;

            if (!ChargePointSettingsProvider.Settings.CentralSystem.Client.WebSocketSendNullValues)
            {
                serializerSettings.NullValueHandling = NullValueHandling.Ignore;
            }

            return serializerSettings;
        }
    }
}
