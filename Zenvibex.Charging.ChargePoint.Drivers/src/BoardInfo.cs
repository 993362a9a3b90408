/*
 * Reports board identity by reading driver version, serial number, model name and hardware version
 * from the ConnectorsController, returning "N/A" when a value is null or empty. Serial number and
 * model name must also contain only letters, digits, spaces and hyphens. The setters pass values
 * straight to the controller without that check.
 */
using Zenvibex.Charging.Common;
using System.Linq;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class BoardInfo : IBoardInfo
    {
        private readonly ConnectorsController _connectorsController;

        public BoardInfo(ConnectorsController connectorsController)
        {
            _connectorsController = connectorsController;
        }

        public string GetDriverVersion()
        {
            var driverVersion = _connectorsController.GetDriverVersion();

            if (!string.IsNullOrEmpty(driverVersion))
                return driverVersion;

            return "N/A";
        }

        public string GetSerialNumber()
        {
            var serialNumber = _connectorsController.GetSerialNumber();

            if (!string.IsNullOrEmpty(serialNumber) && IsValidString(serialNumber))
                return serialNumber;

            return "N/A";
        }

        public void SetSerialNumber(string serialNumber)
        {
            _connectorsController.SetSerialNumber(serialNumber);
        }

        public string GetModelName()
        {
            var modelName = _connectorsController.GetModelName();

            if (!string.IsNullOrEmpty(modelName) && IsValidString(modelName))
                return modelName;

            return "N/A";
        }


        public void SetModelName(string modelName)
        {
            _connectorsController.SetModelName(modelName);
        }

        public string GetProductType()
        {
            // Product type comes from the configured model, not from the controller: Single gives
            // "INCH" and any other model gives "INCH DUO".
            return ChargePointModelProvider.Model == ChargePointModel.Single ? "INCH" : "INCH DUO";
        }

        public string GetHardwareVersion()
        {
            var hwVersion = _connectorsController.GetHardwareVersion();

            if (!string.IsNullOrEmpty(hwVersion))
                return hwVersion;

            return "N/A";
        }

        /// <summary>
        /// True when every character is a space, hyphen, ASCII letter or digit: "AB-12 x" passes,
        /// while "AB_12" fails and is reported as "N/A". An empty string would pass, but callers
        /// reject it first.
        /// </summary>
        private static bool IsValidString(string value)
        {
            const string validChars = " -abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return value.All(c => validChars.Contains(c));
        }
    }
}
