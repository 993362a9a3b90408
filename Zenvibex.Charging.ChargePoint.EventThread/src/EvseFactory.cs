/*
 * Builds the IEvse for one EVSE id. It gathers shared services from their providers, takes the
 * energy meter driver indexed by that id, initializes every connector logic of the EVSE with that
 * meter and meter service, and only then constructs the Evse. Tests can replace the whole
 * construction with a delegate through SetForTest and restore normal behaviour with Reset.
 */
using System;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic;
using Zenvibex.Charging.ChargePoint.EventThread.Gui;
using Zenvibex.Charging.ChargePoint.Services;
using Zenvibex.Charging.ChargePoint.Services.ChargingProfiles;
using Zenvibex.Charging.ChargePoint.Services.PowerManagement;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.ChargePoint.EventThread
{
    internal static class EvseFactory
    {
        /// <summary>
        /// Test override. While it is non-null, Create ignores its arguments and returns whatever
        /// this delegate produces.
        /// </summary>
        private static Func<IEvse> _createTestEvse;

        public static IEvse Create(
            ConnectorLogicCollection connectorLogicCollection,
            EvseSettings evseSettings)
        {
            // With the override set, none of the providers or drivers below are touched and the
            // connector logics are not initialized.
            if (_createTestEvse != null)
            {
                return _createTestEvse();
            }

            DriverCollection drivers = DriverProvider.Instance;

            IChargingSessionRepository chargingSessionRepository = ChargingSessionRepositoryFactory.Create();
            IUserVehicleRepository userVehicleRepo = UserVehicleRepositoryFactory.Create();
            IUserIdentificationRepository userIdentificationRepository =
                UserIdentificationRepositoryFactory.Create();
            IReservationManager reservationManager = ReservationManagerProvider.GetInstance();
            // The meter driver is looked up by the EVSE id, so each EVSE gets the meter registered
            // under its own id.
            IEnergyMeter energyMeter = drivers.EnergyMeter[evseSettings.EvseId];
            IEnergyMeterService energyMeterService = EnergyMeterServiceProvider.Get(evseSettings);
            IChargingProfilesManager chargingProfilesManager = ChargingProfilesManagerProvider.GetManager();
            ITimerService timerService = TimerServiceProvider.GetService();
            IDiagnosticEventQueue diagnosticEventQueue = DiagnosticEventQueueProvider.GetQueue();

            // Connector logics receive the meter and meter service before the Evse is constructed,
            // so the Evse starts with connectors that are already initialized.
            foreach (IConnectorLogic connectorLogic in connectorLogicCollection.GetForEvse(evseSettings.EvseId))
            {
                connectorLogic.Initialize(
                    energyMeter,
                    energyMeterService);
            }
            
            // GetForEvse is called a second time here, and the same id selects the connectors
            // initialized above.
            return new Evse(
                evseSettings.EvseId,
                connectorLogicCollection.GetForEvse(evseSettings.EvseId),
                GuiInformantProvider.GetInformant(),
                energyMeter,
                reservationManager,
                chargingSessionRepository,
                userVehicleRepo,
                userIdentificationRepository,
                CommHandlerProvider.Instance,
                ModbusServerProvider.GetInstance(),
                PowerManagementServiceProvider.GetService(),
                drivers.Beeper,
                energyMeterService,
                chargingProfilesManager,
                timerService,
                diagnosticEventQueue,
                PaymentServiceProvider.GetService(),
                ThreadCreatorProvider.GetThreadCreator());
        }

        /// <summary>
        /// The delegate stays in force for every later Create call until Reset clears it.
        /// </summary>
        public static void SetForTest(Func<IEvse> creationFunc)
        {
            _createTestEvse = creationFunc;
        }

        public static void Reset()
        {
            _createTestEvse = null;
        }
    }
}
