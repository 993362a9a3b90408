/*
 * Fake temperature sensor fed over JSON-RPC. The constructor registers Handle as
 * "TemperatureSensor" on the server, requests overwrite the stored temperature, and GetTemperature
 * returns it, with one lock keeping reads and writes apart.
 */
using Zenvibex.CommonModules.JSonRpc;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    class TemperatureSensor : ITemperatureSensor
    {
        public string GetDriverVersion()
        {
            return "0";
        }

        private readonly object _thisLock = new();

        private (float, DataQuality) _temperature = (-273.15f, DataQuality.Good);

        public TemperatureSensor(Server server)
        {
            server.Register("TemperatureSensor", Handle);
        }

        public (float, DataQuality) GetTemperature()
        {
            lock (_thisLock)
            {
                return _temperature;
            }
        }

        private JObject Handle(JObject request)
        {
            JObject response = new();

            lock (_thisLock)
            {
                // A request without "temperature" resets the value to -273.15; quality always
                // stays Good.
                _temperature.Item1 = request["temperature"]?.Value<float>() ?? -273.15f;
            }

            return response;
        }
    }
}
