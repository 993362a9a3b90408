/*
 * Serves board identity strings from memory instead of hardware. The serial number starts as the
 * central-system identity from the charge-point settings, and the model name and hardware version
 * start as fixed values. The constructor registers Handle with the JSON-RPC server under
 * "BoardInfo", so a remote request can overwrite all three values at once. The volatile fields
 * make those writes, made on the server's thread, visible to readers on other threads.
 */
using System;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Newtonsoft.Json.Linq;
using Zenvibex.CommonModules.JSonRpc;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    internal class BoardInfo : IBoardInfo
    {
        public string GetDriverVersion() => "0";

        private volatile string _serialNumber;
        private volatile string _modelName = "G-PSim";
        private volatile string _hardwareVersion = "fake";

        public BoardInfo(Server server)
        {
            var settings = ChargePointSettingsProvider.Settings;
            _serialNumber = settings.CentralSystem.Identity;

            server.Register("BoardInfo", Handle);
        }

        public string GetSerialNumber()
            => _serialNumber;

        public void SetSerialNumber(string serialNumber)
            => _serialNumber = serialNumber;

        public string GetModelName()
            => _modelName;

        public void SetModelName(string modelName)
            => _modelName = modelName;

        public string GetProductType()
        {
            // Any model other than Inch, for example Duo, reports the dual product name.
            if (ChargePointModelProvider.Model != ChargePointModel.Inch)
                return "INCH DUO";
            return "INCH";
        }

        public string GetHardwareVersion()
            => _hardwareVersion;

        private JObject Handle(JObject request)
        {
            var response = new JObject();

            try
            {
                // Every request overwrites all three fields. A missing key yields null rather than
                // keeping the old value, so a request with only "serial" also clears the model
                // name and hardware version.
                _serialNumber = request["serial"]?.Value<string>();
                _modelName = request["model"]?.Value<string>();
                _hardwareVersion = request["hardwareVersion"]?.Value<string>();
            }
            catch (Exception exception)
            {
                // A conversion failure is returned as exception text in "error" instead of being
                // thrown, and fields assigned before it keep their new values. An empty response
                // object means every value was taken.
                response["error"] = exception.ToString();
            }

            return response;
        }
    }
}
