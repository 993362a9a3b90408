/*
 * Lazily builds one IChargingProfilesManager from the current settings and hands the same instance
 * to all callers, with hooks to replace or drop it. GetManager uses double-checked locking, so
 * CreateManager runs once for each time the field is null. CreateManager wires a profile service
 * and an alert service for the box under key 0, and for every connector of every EVSE.
 */
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using System.Collections.Generic;
using System.Linq;

namespace Zenvibex.Charging.ChargePoint.Services.ChargingProfiles
{
    public static class ChargingProfilesManagerProvider
    {
        private static IChargingProfilesManager _manager = null;
        private static object  _lockThis = new object();

        public static IChargingProfilesManager GetManager()
        {
            if (_manager == null)
            {
                lock (_lockThis)
                {
                    // The second check inside the lock stops two threads that both saw null from
                    // building two managers.
                    if (_manager == null)
                    {
                        _manager = CreateManager();
                    }
                }
            }
            return _manager;
        }

        private static IChargingProfilesManager CreateManager()
        {
            var settings = Settings.ChargePointSettingsProvider.Settings;
            var internalEventQueueAccess = InternalEventQueueAccessProvider.Get();
            // Flattens the connectors of all EVSEs. Dictionary.Add below throws ArgumentException
            // if two connectors share an id, or if one uses id 0, which the box already holds.
            var connectors = settings.Evses.SelectMany(e => e.Connectors, (_, c) => c).ToList();
            var chargingProfileServices = new Dictionary<int, IChargingProfileService>();
            var chargingScheduleAlertServices = new Dictionary<int, IChargingScheduleAlertService>();

            // Add charge box service
            var boxService = CreateChargingProfileService(0);
            var boxAlertService = new ChargingScheduleAlertService(0, boxService, internalEventQueueAccess);
            chargingProfileServices.Add(0, boxService);
            chargingScheduleAlertServices.Add(0, boxAlertService);

            foreach (var connector in connectors)
            {
                var chargingProfileService = CreateChargingProfileService(connector.ConnectorId);
                var chargingScheduleAlertService = new ChargingScheduleAlertService(connector.ConnectorId, chargingProfileService, internalEventQueueAccess);

                chargingProfileServices.Add(connector.ConnectorId, chargingProfileService);
                chargingScheduleAlertServices.Add(connector.ConnectorId, chargingScheduleAlertService);
            }

            return new ChargingProfilesManager(chargingProfileServices, chargingScheduleAlertServices);
        }

        private static IChargingProfileService CreateChargingProfileService(int connectorId)
        {
            // Each service gets its own repository keyed by connector id, and the service loads
            // that repository's profiles in its constructor.
            IChargingProfilesRepository repository = new ChargingProfilesRepository(connectorId);
            return new ChargingProfileService(connectorId, repository);
        }

        /// <summary>
        /// Just for simulator tests to mock chargingprofiles manager
        /// </summary>
        /// <param name="testManager"></param>
        public static void SetForTest(IChargingProfilesManager testManager)
        {
            lock (_lockThis)
            {
                _manager = testManager;
            }
        }

        //For tests to reset manager and create a new one with new settings
        public static void Reset()
        {
            lock(_lockThis)
            {
                // The next GetManager call rebuilds the manager from the settings current at that
                // time.
                _manager = null;
            }
        }
    }
}
