/*
 * Hands out one IEnergyMeterService per EVSE id, building it on first request and returning the
 * cached instance for later calls with that id. Creation goes through a replaceable generator. The
 * default generator combines the EVSE's energy meter driver and the temperature sensor with a new
 * frequency monitor and new repositories. It also passes in the shared comm handler, power
 * management service, internal event queue and Modbus server. One lock guards both the cache and
 * the generator, so lookups, creation and generator swaps never interleave.
 */
using System;
using System.Collections.Generic;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Services.PowerManagement;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;

namespace Zenvibex.Charging.ChargePoint.Services
{
    public static class EnergyMeterServiceProvider
    {
        private static readonly Func<EvseSettings, IEnergyMeterService> DefaultGenerator = (evseSettings) =>
        {
            var drivers = DriverProvider.Instance;
            var energyMeter = drivers.EnergyMeter[evseSettings.EvseId];
            var temperatureSensor = drivers.TemperatureSensor;
            // Each service gets its own FrequencyMonitor, whose constructor starts a background
            // thread only when frequency-control limits are configured.
            var frequencyMonitor = new FrequencyMonitor(ThreadCreatorProvider.GetThreadCreator());
            var energyConsumptionRepository = EnergyConsumptionRepositoryFactory.Create();
            var powerRepository = PowerRepositoryFactory.Create();
            var commHandler = CommHandlerProvider.Instance;
            var powerManagementService = PowerManagementServiceProvider.GetService();
            var service = new EnergyMeterService(
                evseSettings.EvseId,
                commHandler,
                powerManagementService,
                InternalEventQueueAccessProvider.Get(),
                energyMeter,
                temperatureSensor,
                ModbusServerProvider.GetInstance(),
                frequencyMonitor,
                energyConsumptionRepository,
                powerRepository
            );
            return service;
        };

        private static Func<EvseSettings, IEnergyMeterService> _generator = DefaultGenerator;
        private static readonly IDictionary<int, IEnergyMeterService> _services = new Dictionary<int, IEnergyMeterService>();
        private static readonly object _servicesLock = new object();

        public static IEnergyMeterService Get(EvseSettings evseSettings)
        {
            lock (_servicesLock)
            {
                if (_services.TryGetValue(evseSettings.EvseId, out var service))
                {
                    return service;
                }

                // The generator runs inside the lock, so concurrent first requests for the same id
                // create only one service.
                service = _generator.Invoke(evseSettings);
                _services[evseSettings.EvseId] = service;
                return service;
            }
        }

        /// <summary>
        /// Replacing the generator does not clear the cache: ids already served keep their existing
        /// instance.
        /// </summary>
        public static void SetForTest(Func<EvseSettings, IEnergyMeterService> generator)
        {
            lock (_servicesLock)
            {
                _generator = generator;
            }
        }

        /// <summary>
        /// Only the default generator is restored; services already cached remain in use.
        /// </summary>
        public static void Reset()
        {
            lock (_servicesLock)
            {
                _generator = DefaultGenerator;
            }
        }
    }
}
