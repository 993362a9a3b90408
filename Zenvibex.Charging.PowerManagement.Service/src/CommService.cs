/*
 * Connects the LoadGuard, the Modbus server, the PMC communicator and the cluster status manager,
 * with all wiring done in the constructor. LoadGuard callbacks feed measurements into the status
 * manager and mirror them into Modbus input registers. Modbus writes to the three cluster-limit
 * holding registers are passed to the status manager one phase at a time. Status-manager feedback
 * becomes per-connector max-output messages grouped by identity and sent through PmcCommService,
 * and max-current detection requests go the same way. Start, Stop and WaitShutdown only delegate
 * to PmcCommService or block on the shutdown event it shares.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.LoadGuard;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using Zenvibex.Charging.PowerManagement.Comm;
using Zenvibex.Charging.PowerManagement.DAL.Repositories;
using Zenvibex.Charging.PowerManagement.Logic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Zenvibex.Charging.PowerManagement.Service
{
    class CommService
    {
        private readonly ClusterStatusManager _clusterStatusManager;
        private readonly PmcCommService _pmcCommService;

        /// <summary>
        /// Created unset and handed to PmcCommService; this class never sets it itself, so
        /// WaitShutdown returns only once that event is set from outside.
        /// </summary>
        private readonly ManualResetEvent _shutdownCond = new ManualResetEvent(false);

        public CommService(ClusterStatusManager clusterStatusManager, 
                             Loadguard loadGuard, 
                             IModbusServer modbus,
                             IPMCommunicator pmCommunicator,
                             IClusterChargingSessionRepository clusterChargingSessionRepository,
                             IClusterEnergyConsumptionRepository clusterEnergyConsumptionRepository,
                             IClusterPowerRepository clusterPowerRepository,
                             IFixedEnergyTariffRepository fixedEnergyTariffRepository,
                             DeparturePredictor departurePredictor)
        {
            var settings = PowerManagementSettingsProvider.Settings;

            _clusterStatusManager = clusterStatusManager;

            _pmcCommService = new PmcCommService(
                pmCommunicator, 
                clusterStatusManager,
                modbus, 
                clusterChargingSessionRepository,
                clusterEnergyConsumptionRepository,
                clusterPowerRepository,
                fixedEnergyTariffRepository,
                departurePredictor,
                _shutdownCond);

            // Written once at construction as 1 or 0 from the settings, so a later settings change
            // does not update this register.
            modbus.SetInput(InputRegister.IR_Support6, (ushort)(settings.BuildingPowerSupplyLimits.LoadGuard.IsInstalled ? 1 : 0));

            #region SET HOLDING REGISTER HANDLERS

            // Each handler reads back only its own phase's register, so a write to L2 leaves the
            // stored L1 and L3 limits untouched.
            modbus.SetHandler(HoldingRegister.HR_ClusterLimitL1, ClusterLimitL1Handler);
            modbus.SetHandler(HoldingRegister.HR_ClusterLimitL2, ClusterLimitL2Handler);
            modbus.SetHandler(HoldingRegister.HR_ClusterLimitL3, ClusterLimitL3Handler);

            #endregion


            #region LOADGUARD <-> MODBUS SERVER BINDING

            loadGuard.OnLoadGuardAlive = () => modbus.SetInput(InputRegister.IR_Support1, true);

            // On loss the alive flag in IR_Support1 is cleared and a system-about request is sent
            // to the LoadGuard.
            loadGuard.OnLoadGuardDead = () =>
            {
                modbus.SetInput(InputRegister.IR_Support1, false);
                loadGuard.RequestSystemAbout();
            };

            loadGuard.OnMeasurementAll = args =>
            {
                // One UTC timestamp is taken for the whole measurement set, so the status manager
                // sees current, voltage and power as one sample.
                var time = DateTime.UtcNow;

                var current = new Phase3N(args.Current.L1, args.Current.L2, args.Current.L3, args.Current.N);
                var volt = new Phase3(args.Voltage.L1, args.Voltage.L2, args.Voltage.L3);
                var power = new Phase3Total(args.ActivePower.L1, args.ActivePower.L2, args.ActivePower.L3, args.ActivePower.Total);

                // The status manager is updated before the Modbus registers, outside the register
                // lock.
                clusterStatusManager.UpdateLoadGuard(current, volt, power, time);

                // The five writes run under the server's InputLock, so other code that takes the
                // same lock cannot see a mix of old and new values.
                lock (modbus.InputLock)
                {
                    modbus.SetInput(InputRegister.IR_ClusterFrequency, args.Frequency);
                    modbus.SetInput(InputRegister.IR_ClusterVoltage, volt);
                    // The register takes a three-phase value built from the four-conductor current
                    // object.
                    modbus.SetInput(InputRegister.IR_ClusterCurrent, new Phase3(current));
                    modbus.SetInput(InputRegister.IR_ClusterPower, power);
                    modbus.SetInput(InputRegister.IR_ClusterPowerFactor, args.PowerFactor.Total);
                }

                // The callback returns true after every measurement set; it has no failure path.
                return true;
            };

            loadGuard.OnMeasurementEnergyBuffer = args =>
            {
                // Each buffered entry adds its forward and reverse energy separately, so a buffer
                // of three entries makes three calls.
                foreach (var energy in args.Energy)
                {
                    clusterStatusManager.AddLoadGuardConsumption(energy.Forward, energy.Reverse);
                }

                return true;
            };

            loadGuard.OnBoot = args =>
            {
            };

            loadGuard.OnSystemAbout = args =>
            {
            };

            #endregion


            pmCommunicator.Disconnected += (sender, args) =>
            {
                // When a PMC connection drops, every connector reported under that identity is
                // excluded from the cluster status.
                clusterStatusManager.ExcludeConnectors(args.Identity);
            };

            _clusterStatusManager.OnFeedback += (sender, feedbackArgs) =>
            {
                var maxOutputs = new Dictionary<string, List<ConnectorMaxOutput>>();

                // Builds the outgoing batch from scratch on each feedback event; only connectors
                // whose rounded target changed are included.
                foreach (var status in feedbackArgs.ConnectorStatuses)
                {
                    // Connectors that are NotPlugged or Blocked are skipped, and no new limit is
                    // sent for them.
                    if ((status.State != ConnectorState.NotPlugged) &&
                        (status.State != ConnectorState.Blocked))
                    {
                        // Rounds half up for positive targets: 15.5 gives (int)16.0 = 16 and 15.4
                        // gives (int)15.9 = 15. A negative target such as -0.7 gives (int)-0.2 =
                        // 0, because the cast truncates toward zero.
                        var max = (int)(status.Target + 0.5);

                        // LastTargetSent is updated as soon as an output is added, so the same
                        // rounded value is not added again on later feedback.
                        if (max != status.LastTargetSent)
                        {
                            var id = status.ConnectorIdentity.Identity;

                            var output = new ConnectorMaxOutput
                            {
                                ConnectorId = status.ConnectorIdentity.ConnectorId,
                                MaxOutput = max
                            };

                            // Outputs are grouped by station identity, so two connectors of one
                            // identity end up in one list.
                            if (maxOutputs.TryGetValue(id, out var list))
                            {
                                list.Add(output);
                            }
                            else
                            {
                                maxOutputs[id] = new List<ConnectorMaxOutput> { output };
                            }

                            status.LastTargetSent = max;
                        }
                    }
                }

                // Called even when no target changed, in which case the dictionary is empty.
                _pmcCommService.SendMaxOutputs(maxOutputs);
            };

            _clusterStatusManager.OnMaxCurrentDetection += (sender, maxCurrentDetectionArgs) =>
            {
                _pmcCommService.SendMeasureMaxCurrent(maxCurrentDetectionArgs.Identity, maxCurrentDetectionArgs.MaxCurrent);
            };
        }

        public void Start()
        {
            _pmcCommService.Start();
        }

        public void Stop()
        {
            _pmcCommService.Stop();
        }

        public void WaitShutdown()
        {
            _shutdownCond.WaitOne();
        }

        #region MODBUS HANDLERS

        private Option<ExceptionCode> ClusterLimitL1Handler(IModbusServer modbus)
        {
            // The register is read back as a float. The other two phases are passed as Option.None
            // so their stored limits stay as they are.
            modbus.GetHolding(HoldingRegister.HR_ClusterLimitL1, out float limit);
            _clusterStatusManager.SetClusterLimits(limit, Option.None, Option.None);

            // Returning Option.None means no Modbus exception code is reported to the writer.
            return Option.None;
        }

        private Option<ExceptionCode> ClusterLimitL2Handler(IModbusServer modbus)
        {
            modbus.GetHolding(HoldingRegister.HR_ClusterLimitL2, out float limit);
            _clusterStatusManager.SetClusterLimits(Option.None, limit, Option.None);

            return Option.None;
        }

        private Option<ExceptionCode> ClusterLimitL3Handler(IModbusServer modbus)
        {
            modbus.GetHolding(HoldingRegister.HR_ClusterLimitL3, out float limit);
            _clusterStatusManager.SetClusterLimits(Option.None, Option.None, limit);

            return Option.None;
        }
        #endregion
    }
}
