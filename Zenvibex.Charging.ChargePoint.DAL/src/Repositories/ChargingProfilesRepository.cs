/*
 * Persists one connector's charging profile list as a JSON file whose path is fixed by the
 * connector id, reading and writing it through SettingsProviderLogic. A failed read falls back to
 * an empty list, which is also written back. Failed writes are only logged, so callers get no load
 * or save exceptions.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    public class ChargingProfilesRepository : IChargingProfilesRepository
    {
        private readonly int _connectorId;

        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly SettingsProviderLogic<List<ChargingProfile>> _logic;
        public ChargingProfilesRepository(int connectorId)
        {
            _connectorId = connectorId;
            var fileLocation = GetFilePath(connectorId);

            _logic = new SettingsProviderLogic<List<ChargingProfile>>(fileLocation);
        }

        private string GetFilePath(int connectorProtocolId)
        {
            // Example: connector 2 maps to state/zenvibex/ChargingProfiles_2.json.
            return "state/zenvibex/ChargingProfiles_" + connectorProtocolId + ".json";
        }

        public List<ChargingProfile> GetProfiles()
        {
            try
            {
                return _logic.Settings;
            }
            catch (Exception e)
            {
                // A missing file is logged as a warning, and every other failure as an error with
                // the exception.
                if (e is System.IO.FileNotFoundException)
                {
                    _log.Warn("Could not load profile list for connector {0}: {1}", _connectorId, e.Message);
                }
                else
                {
                    _log.Error(e, "Could not load profile list for connector {0}", _connectorId);
                }

                var ret = new List<ChargingProfile>();
                try
                {
                    // Saving the empty list overwrites whatever could not be read, so the stored
                    // profiles become an empty list.
                    _logic.Save(ret);
                }
                catch (Exception)
                {
                    _log.Error(e, "Could not save empty profile list for connector {0}.", _connectorId);
                }

                return ret;
            }
        }

        public void SaveProfiles(List<ChargingProfile> profiles)
        {
            try
            {
                _logic.Save(profiles);
            }
            catch (Exception e)
            {
                _log.Error(e, "Could not save profile list for connector {0}.", _connectorId);
            }
        }
    }
}
