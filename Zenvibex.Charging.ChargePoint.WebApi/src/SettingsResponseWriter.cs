/*
 * Builds a settings export for the archive response. The constructor clears a fixed temp
 * directory, reads both settings sets from the config directory, masks the secrets, and writes the
 * settings into that directory. EnumerateFiles then passes each JSON file to the base adapter and
 * deletes the directory after the last file has been consumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Zenvibex.Charging.ChargePoint.WebApi
{
    class SettingsResponseWriter : ArchiveResponseWriterAdapter
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private static readonly string Dir = Path.Combine("/tmp/zenvibex", "Config");

        public SettingsResponseWriter() : base(null)
        {
            try
            {
                Directory.Delete(Dir, true);
            }
            catch
            {
            }
            Directory.CreateDirectory(Dir);

            var settings = ChargePointSettingsProvider.ReadSettings("config/zenvibex");
            var pmSettings = PowerManagementSettingsProvider.ReadSettings("config/zenvibex");
            ObfuscateSettings(settings);
            ChargePointSettingsProvider.ForceSaveAll(settings, Dir);
            PowerManagementSettingsProvider.ForceSaveAll(pmSettings, Dir);
        }

        /// <summary>
        /// The file list is taken before the first yield. The cleanup runs only if the caller
        /// iterates past the last file; stopping early leaves the directory in place.
        /// </summary>
        protected override IEnumerable<string> EnumerateFiles()
        {
            var files = Directory.GetFiles(Dir, "*.json");

            foreach (var file in files)
            {
                yield return file;
            }

            try
            {
                Directory.Delete(Dir, true);
            }
            catch (Exception e)
            {
                _log.Error(e, "");
            }
        }

        private void ObfuscateSettings(ChargePointSettings settings)
        {
            // The password is always masked, even when it is empty. The key is masked only when it
            // is non-empty, so an empty key stays empty in the export.
            settings.Network.Wifi.Password = "********************";
            if (!string.IsNullOrEmpty(settings.CentralSystem.Client.AuthorizationKey))
                settings.CentralSystem.Client.AuthorizationKey = "*****";
        }
    }
}
