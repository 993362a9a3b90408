/*
 * Replaces the charge point and power management settings with those from an uploaded zip archive.
 * The steps are: clear and recreate the upload directory, stream the request body into
 * settings.zip, extract it, read the new settings, copy hardware-bound and secret values over from
 * the current settings, save both settings sets, and delete the directory. ResetFixedSettings runs
 * before any Save, so an EVSE or connector mismatch throws before anything is written. Any
 * exception is logged and rethrown to the caller. A failure after the charge point settings are
 * saved leaves them saved.
 */
using System;
using System.IO;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Zenvibex.Charging.ChargePoint.WebApi
{
    class SettingsRequestHandler
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        public void DownloadAndReplace(HttpRequest request)
        {
            try
            {
                var uploadDir = Path.Combine("config/zenvibex", "upload");
                var zipFile = Path.Combine(uploadDir, "settings.zip");
                // A failed delete is ignored, for example when the directory does not exist yet on
                // the first upload.
                try
                {
                    Directory.Delete(uploadDir, true);
                }
                catch
                {
                }
                Directory.CreateDirectory(uploadDir);

                ArchiveDownloader.Download(request.ContentStream, request.ContentLength, zipFile, false);
                // A false result aborts with an exception before any settings are read or saved.
                if (!ArchiveDownloader.ExtractZipFile(zipFile, null, uploadDir, "EvsesSettings"))
                    throw new Exception("Wrong content or error in zip file!");

                // The current settings come from the provider, and the new ones are read from the
                // extracted files.
                var oldSettings = ChargePointSettingsProvider.Settings;
                var newSettings = ChargePointSettingsProvider.ReadSettings(uploadDir);
                // Changes newSettings in place, so the values copied here are the ones that get
                // saved next.
                ResetFixedSettings(newSettings, oldSettings);
                ChargePointSettingsProvider.Save(newSettings);
                PowerManagementSettingsProvider.Save(PowerManagementSettingsProvider.ReadSettings(uploadDir));
                // This runs only on success; after a failure the directory stays until the next
                // upload clears it at the start.
                Directory.Delete(uploadDir, true);
            }
            catch (Exception e)
            {
                _log.Error(e, "Failed to download and replace settings");
                throw;
            }
        }
        /// <summary>
        /// EVSEs and connectors are matched by position, not by id. The counts must agree and the
        /// ids must agree at each index. For example, old EVSE ids [1,2] against uploaded [2,1]
        /// throw "Mismatched EvseProtocolId".
        /// </summary>
        private static void ResetFixedSettings(ChargePointSettings newSettings, ChargePointSettings oldSettings)
        {
            if (newSettings.Evses.Count != oldSettings.Evses.Count)
            {
                throw new WebApiException("Mismatched number of EVSEs");
            }
            for (var i = 0; i < newSettings.Evses.Count; ++i)
            {
                var oldEvseSettings = oldSettings.Evses[i];
                var newEvseSettings = newSettings.Evses[i];
                if (newEvseSettings.EvseId != oldEvseSettings.EvseId)
                {
                    throw new WebApiException("Mismatched EvseProtocolId");
                }
                if (newEvseSettings.Connectors.Length != oldEvseSettings.Connectors.Length)
                {
                    throw new WebApiException("Mismatched number of connectors on EVSE " + newEvseSettings.EvseId);
                }
                for (var j = 0; j < newEvseSettings.Connectors.Length; ++j)
                {
                    var oldConnectorSettings = oldEvseSettings.Connectors[j];
                    var newConnectorSettings = newEvseSettings.Connectors[j];
                    if (newConnectorSettings.ConnectorId != oldConnectorSettings.ConnectorId)
                    {
                        throw new WebApiException("Mismatched ConnectorId");
                    }
                    // Connector hardware limits, phase count and type always keep the current
                    // values, whatever the upload holds.
                    newConnectorSettings.HardwareMaxCurrent = oldConnectorSettings.HardwareMaxCurrent;
                    newConnectorSettings.HardwareMaxVoltage = oldConnectorSettings.HardwareMaxVoltage;
                    newConnectorSettings.NumberOfPhases = oldConnectorSettings.NumberOfPhases;
                    newConnectorSettings.Type = oldConnectorSettings.Type;
                }
                // The ids already matched above; the meter identity and parking sensor type are
                // also kept from the current settings.
                newEvseSettings.EvseId = oldEvseSettings.EvseId;
                newEvseSettings.Meter.MeterType = oldEvseSettings.Meter.MeterType;
                newEvseSettings.Meter.SerialNumber = oldEvseSettings.Meter.SerialNumber;
                newEvseSettings.ParkingSensor.ParkingSensorType = oldEvseSettings.ParkingSensor.ParkingSensorType;
            }
            // The Wi-Fi password and the authorization key always keep their current values, so
            // the masked values from a SettingsResponseWriter export are never applied.
            newSettings.Network.Wifi.Password = oldSettings.Network.Wifi.Password;
            newSettings.CentralSystem.Client.AuthorizationKey = oldSettings.CentralSystem.Client.AuthorizationKey;
        }
    }
}
