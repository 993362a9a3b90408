/*
 * Acts as the cluster master's message endpoint. The constructor registers one handler per request
 * type on the communicator. Those handlers update cluster status from charger reports, store
 * charging sessions and departure data, serve and change power-management settings, manage fixed
 * energy tariffs and the slave list, and answer status, energy and measurement queries.
 * SendMaxOutputs and SendMeasureMaxCurrent push limits to chargers with synchronous calls whose
 * failures are only logged. When a primary master is configured, a timer started by Start polls it
 * every 30 seconds and copies its settings whenever its config version is ahead of the local one.
 * Handler and timer threads share the config version and settings updates through one lock, and
 * full status updates add to a list of reporting nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using Zenvibex.Charging.PowerManagement.Comm;
using Zenvibex.Charging.PowerManagement.DAL.Repositories;
using Zenvibex.Charging.PowerManagement.Logic;

namespace Zenvibex.Charging.PowerManagement.Service
{
    internal class PmcCommService
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private readonly IPMCommunicator _pmCommunicator;
        /// <summary>
        /// Used as both the first delay and the repeat period of the primary-master timer, so the
        /// first check happens 30 seconds after Start.
        /// </summary>
        private static readonly TimeSpan CheckPrimaryMasterInterval = new TimeSpan(0, 0, 30);
        /// <summary>
        /// Guards _configVersion together with settings changes, so a heartbeat or config request
        /// never lands between a settings update applying its values and raising the version.
        /// </summary>
        private readonly object _configUpdateLock = new object();
        /// <summary>
        /// Null unless a primary master is configured.
        /// </summary>
        private readonly Timer _primaryMasterTimer;

        /// <summary>
        /// Starts at 0 for every instance. A local settings update raises it by one, and a pull
        /// from the primary sets it to the primary's value. The heartbeat reports it to other
        /// masters.
        /// </summary>
        private long _configVersion;
        /// <summary>
        /// Nodes that have sent a full status update, one entry per identity; nothing in this class
        /// removes entries.
        /// </summary>
        private readonly List<ClusterReportingNode> _clusterReportingNodes;

        /// <summary>
        /// Handlers registered here close over the injected repositories, the status manager and
        /// the Modbus server. The primary-master timer is only created here and does not fire until
        /// Start is called.
        /// </summary>
        public PmcCommService(
            IPMCommunicator             pmCommunicator,
            ClusterStatusManager        clusterStatusManager,
            IModbusServer               modbus,
            IClusterChargingSessionRepository clusterChargingSessionRepository,
            IClusterEnergyConsumptionRepository clusterEnergyConsumptionRepository,
            IClusterPowerRepository clusterPowerRepository,
            IFixedEnergyTariffRepository fixedEnergyTariffRepository,
            DeparturePredictor departurePredictor,
            EventWaitHandle             shutdownCond
        )
        {
            _pmCommunicator = pmCommunicator;
            _clusterReportingNodes = new List<ClusterReportingNode>();

            // A charger stopping its local master ends the service: WaitShutdown returns.
            pmCommunicator.Register<MasterShuttingDownRequest, MasterShuttingDownResponse>(
                request =>
                {
                    shutdownCond.Set();
                    return new MasterShuttingDownResponse();
                });

            var pmModel = "";

            if (PowerManagementSettingsProvider.Settings.Comm.PrimaryMaster != null)
                _primaryMasterTimer = new Timer(OnCheckPrimaryMaster);

            pmCommunicator.Register<MasterHeartbeatRequest, MasterHeartbeatResponse>(
                delegate
                {
                    // Read under the lock so the reported version always matches settings that a
                    // following config request would return.
                    lock (_configUpdateLock)
                    {
                        return new MasterHeartbeatResponse { ConfigVersion = _configVersion };
                    }
                });

            pmCommunicator.Register<MasterConfigRequest, MasterConfigResponse>(delegate
                {
                    lock (_configUpdateLock)
                    {
                        // Held under the lock so a secondary that saw a new version in the
                        // heartbeat gets settings with all of that update's values applied.
                        return new MasterConfigResponse { Settings = PowerManagementSettingsProvider.Settings };
                    }
                });

            pmCommunicator.Register<UpdateSlaveStatusRequest, UpdateSlaveStatusResponse>(
                request =>
                {
                    // Added before the limit check so the sender itself is part of the node list
                    // that ClusterLimitReached receives.
                    AddToReportingNodes(request.SenderIdentity, request.Model);
                    
                    bool limitReached = clusterStatusManager.ClusterLimitReached(_clusterReportingNodes, pmModel,request.SenderIdentity,request.Model);
                    // The same flag is passed to UpdateConnectorStatus and returned to the charger
                    // as UpdateFailed; the status call is made whether or not the limit was
                    // reached.
                    clusterStatusManager.UpdateConnectorStatus(request.SenderIdentity, request.Connectors, limitReached);
                    clusterStatusManager.UpdateModbusCusterData(modbus);

                    return new UpdateSlaveStatusResponse { UpdateFailed = limitReached };
                }
            );

            pmCommunicator.Register<UpdateSlaveShortStatusRequest, UpdateSlaveShortStatusResponse>(
                request =>
                {
                    // Short updates skip the reporting-node list and the limit check; only
                    // connector data and the Modbus cluster data are refreshed.
                    clusterStatusManager.UpdateConnectorShortStatus(request.SenderIdentity, request.Connectors);
                    clusterStatusManager.UpdateModbusCusterData(modbus);
                    return new UpdateSlaveShortStatusResponse();
                }
            );

            pmCommunicator.Register<GetChargingUserDepartureTimeRequest, GetChargingUserDepartureTimeResponse>(
                request => new GetChargingUserDepartureTimeResponse
                {
                    DepartureTime = departurePredictor.PredictFor(request.IdTag, request.ArrivalTime)
                }
            );

            pmCommunicator.Register<ChargingSessionListRequest, ChargingSessionListResponse>(
                request =>
                {
                    foreach (var session in request.Sessions)
                    {
                        // Each session has its own try, so a session that fails is logged and the
                        // rest are still processed. If saving throws, Depart is not called for
                        // that session.
                        try
                        {
                            // Sessions without an IdTag are neither saved nor fed to the
                            // predictor.
                            if (string.IsNullOrEmpty(session.IdTag)) continue;

                            clusterChargingSessionRepository.SaveChargingSession(session);

                            departurePredictor.Depart(session.IdTag, session.StartTime, session.EndTime);
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, "Failed to save session");
                        }
                    }

                    try
                    {
                        // Predictor data is saved once per request, after all sessions, even when
                        // the list is empty or every session failed.
                        departurePredictor.Save();
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Failed to save departure probabilities");
                    }

                    // The reply is empty whatever happened to individual sessions, so the sender
                    // cannot tell which ones were stored.
                    return new ChargingSessionListResponse
                    {
                    };
                }
            );

            pmCommunicator.Register<GetMasterSettingsRequest, GetMasterSettingsResponse>(
                delegate
                {
                    var settings = PowerManagementSettingsProvider.Settings;
                    return new GetMasterSettingsResponse
                    {
                        Settings = settings
                    };
                });

            pmCommunicator.Register<SetMasterSettingsRequest, SetMasterSettingsResponse>(
                delegate(SetMasterSettingsRequest request)
                {
                    var settings = PowerManagementSettingsProvider.Settings;
                    // The updater is given the current settings object, and that same object is
                    // saved afterward.
                    var updater = new PowerManagementSettingsUpdater(settings);
                    var result = SettingsUpdaterResult.Success;

                    lock (_configUpdateLock)
                    {
                        foreach (var (key, value) in request.Values)
                        {
                            var res = updater.Update(key, value);
                            // Keeps the result with the highest numeric value over all keys, so
                            // one key returning a higher-valued result decides the reply however
                            // many others succeed; with no values it stays Success.
                            result = (SettingsUpdaterResult)Math.Max((int)result, (int)res);
                        }

                        // Settings are saved and the version raised even if some keys failed or
                        // none were given. Secondary masters polling this node therefore fetch the
                        // settings again on their next check.
                        PowerManagementSettingsProvider.Save(settings);
                        _configVersion++;
                    }

                    return new SetMasterSettingsResponse
                    {
                        Result = result
                    };
                });

            pmCommunicator.Register<IncreaseLogsRequest, IncreaseLogsResponse>(
                request =>
                {
                    if (request.Increase)
                    {
                        Zenvibex.Charging.PowerManagement.Common.PersistentPowerManagementStateManager.IncreaseLogs();
                    }
                    else
                    {
                        Zenvibex.Charging.PowerManagement.Common.PersistentPowerManagementStateManager.DecreaseLogs(null);
                    }

                    return new IncreaseLogsResponse { done = true };
                });


            pmCommunicator.Register<GetFixedEnergyTariffRequest, GetFixedEnergyTariffResponse>(
                request =>
                {
                    var response = new GetFixedEnergyTariffResponse();

                    // With an id the reply holds a one-element array from GetTariff; without one
                    // it lists every tariff.
                    if (request.FixedEnergyTariffId != null)
                    {
                        response.Tariffs = new[] { fixedEnergyTariffRepository.GetTariff(request.FixedEnergyTariffId.Value) };
                    }
                    else
                    {
                        response.Tariffs = fixedEnergyTariffRepository.ListTariffs();
                    }

                    return response;
                });

            pmCommunicator.Register<SaveFixedEnergyTariffRequest, SaveFixedEnergyTariffResponse>(
                request =>
                {
                    fixedEnergyTariffRepository.SaveTariff(request.Tariff);
                    // The reply carries the same tariff object that was passed to SaveTariff.
                    return new SaveFixedEnergyTariffResponse
                    {
                        Tariff = request.Tariff
                    };
                });

            pmCommunicator.Register<UpdateFixedEnergyTariffRequest, UpdateFixedEnergyTariffResponse>(
                request =>
                {
                    var success = fixedEnergyTariffRepository.UpdateTariff(request.Tariff);

                    return new UpdateFixedEnergyTariffResponse
                    {
                        Success = success
                    };
                });

            pmCommunicator.Register<DeleteFixedEnergyTariffRequest, DeleteFixedEnergyTariffResponse>(
                request => new DeleteFixedEnergyTariffResponse
                {
                    Success = fixedEnergyTariffRepository.DeleteTariff(request.FixedEnergyTariffId)
                });

            pmCommunicator.Register<GetLoadGuardStatusRequest, GetLoadGuardStatusResponse>(
                delegate(GetLoadGuardStatusRequest request)
                {
                    var status = clusterStatusManager.GetSnapshot();
                    var lg = status.LoadGuard;
                    // Connected state comes from IsOnline on the snapshot, while installed state
                    // comes from settings, so a load guard can be reported as installed but not
                    // connected.
                    var settings = PowerManagementSettingsProvider.Settings.BuildingPowerSupplyLimits.LoadGuard;

                    return new GetLoadGuardStatusResponse
                    {
                        Current = lg.Current,
                        ActivePower = lg.ActivePower,
                        Timestamp = lg.LastUpdate,
                        IsConnected = lg.IsOnline(DateTime.UtcNow),
                        IsInstalled = settings.IsInstalled
                    };
                });

            pmCommunicator.Register<GetClusterStatusRequest, GetClusterStatusResponse>(
                delegate(GetClusterStatusRequest request)
                {
                    var settings = PowerManagementSettingsProvider.Settings;
                    var clusterStatus = clusterStatusManager.GetSnapshot();

                    // Configured slaves that have not reported any connector are added as a
                    // placeholder with connector id 0 in the Initializing state. For example,
                    // slaves A and B configured and a snapshot holding A/1 and A/2 give A/1, A/2
                    // and B/0 Initializing. Connectors from chargers absent from the settings are
                    // kept as well.
                    foreach (var slave in settings.Cluster.Slaves)
                    {
                        if (clusterStatus.Connectors.All(c => c.ConnectorIdentity.Identity != slave.SerialNumber))
                        {
                            clusterStatus.Connectors.Add(
                                new ConnectorStatus
                                {
                                    ConnectorIdentity = new ConnectorIdentity(slave.SerialNumber, 0),
                                    State = ConnectorState.Initializing
                                }
                            );
                        }
                    }


                    return new GetClusterStatusResponse
                    {
                        Connectors = clusterStatus.Connectors
                    };
                });

            pmCommunicator.Register<GetClusterShortStatusRequest, GetClusterShortStatusResponse>(
                request =>
                {
                    var settings = PowerManagementSettingsProvider.Settings;
                    var clusterStatus = clusterStatusManager.GetSnapshot();
                    var now = DateTime.UtcNow;

                    // True when every configured serial has at least one connector in the
                    // snapshot. It is also true when no slaves are configured, since All over an
                    // empty sequence is true.
                    var allChargersConnected
                        = settings.Cluster.Slaves.Select(s => s.SerialNumber).All(
                            s => clusterStatus.Connectors.Any(c => c.ConnectorIdentity.Identity == s)
                        );

                    // Sums every connector's power whatever its state, unlike GetMeasurements,
                    // which counts only Active connectors.
                    var totalClusterPower = clusterStatus.Connectors.Sum(c => c.Power.Total);

                    var by = settings.BuildingPowerSupplyLimits;
                    // Both limits come from settings rather than measurements: per-phase cluster
                    // maximum here, per-phase building maximum below.
                    var clusterMax = new Zenvibex.Charging.Common.BE.Phase3(
                        by.MaxClusterCurrentL1,
                        by.MaxClusterCurrentL2,
                        by.MaxClusterCurrentL3
                    );
                    var mainFuseMax = new Zenvibex.Charging.Common.BE.Phase3(
                        by.MaxBuildingCurrentL1,
                        by.MaxBuildingCurrentL2,
                        by.MaxBuildingCurrentL3
                    );

                    // IsLoadGuardConnected holds when the last load-guard reading is no older than
                    // StaleInterval. With a 10 second interval, a reading 8 seconds old counts as
                    // connected and one 12 seconds old does not.
                    return new GetClusterShortStatusResponse
                    {
                        IsEnabled = settings.Cluster.IsEnabled,
                        HasLoadGuard = settings.BuildingPowerSupplyLimits.LoadGuard.IsInstalled,
                        IsLoadGuardConnected = clusterStatus.LoadGuard.LastUpdate >=
                                               now - settings.BuildingPowerSupplyLimits.LoadGuard.StaleInterval,
                        TotalBuildingPower = clusterStatus.LoadGuard.ActivePower.Total,
                        AllChargersConnected = allChargersConnected,
                        TotalClusterPower = totalClusterPower,
                        ClusterMax = clusterMax,
                        MainFuseMax = mainFuseMax
                    };
                }
            );

            pmCommunicator.Register<AddClusterSlaveRequest, AddClusterSlaveResponse>(
                request =>
                {
                    var settings = PowerManagementSettingsProvider.Settings;
                    var slave =
                        settings.Cluster.Slaves.FirstOrDefault(s => s.SerialNumber == request.SerialNumber);

                    // Upsert by serial number: a new serial is appended by building a new array,
                    // while a known one only gets the new address.
                    if (slave is null)
                    {
                        settings.Cluster.Slaves = settings.Cluster.Slaves.Concat(
                                new[]
                                {
                                    new SlaveSettings { SerialNumber = request.SerialNumber, Address = request.Address }
                                }
                            )
                            .ToArray();
                    }
                    else
                    {
                        slave.Address = request.Address;
                    }

                    // Saved in both cases. This path neither takes the config lock nor raises
                    // _configVersion, so the heartbeat version stays the same.
                    PowerManagementSettingsProvider.Save(settings);

                    return new AddClusterSlaveResponse();
                }
            );

            pmCommunicator.Register<RemoveClusterSlaveRequest, RemoveClusterSlaveResponse>(
                request =>
                {
                    var settings = PowerManagementSettingsProvider.Settings;
                    // Removing a serial that is not configured leaves the list unchanged, but the
                    // settings are still saved.
                    settings.Cluster.Slaves = settings.Cluster.Slaves.Where(s => s.SerialNumber != request.SerialNumber)
                        .ToArray();
                    PowerManagementSettingsProvider.Save(settings);

                    return new RemoveClusterSlaveResponse();
                }
            );

            // The communicator keeps one handler per request type, so both forms are answered
            // here: a request without a Location (zero is not a location) gets the list, one with
            // a Location gets that location's sum.
            pmCommunicator.Register<GetClusterEnergyConsumptionRequest, ResponseBase>(
                request =>
                {
                    if (request.Location == default)
                    {
                        return new GetClusterEnergyConsumptionResponse
                        {
                            Consumptions = clusterEnergyConsumptionRepository.List(request.From, request.To)
                        };
                    }

                    return new GetAggregateClusterEnergyConsumptionResponse
                    {
                        Consumption =
                            clusterEnergyConsumptionRepository.AggregateTotalConsumption(
                                request.From, request.To, request.Location)
                    };
                }
            );
            
            pmCommunicator.Register<GetClusterPowerRequest, GetClusterPowerResponse>(
                request => new GetClusterPowerResponse
                {
                    Powers = clusterPowerRepository.List(request.From, request.To)
                }
            );
            
            pmCommunicator.Register<GetMeasurementsRequest, GetMeasurementsResponse>(
                _ =>
                {
                    var status = clusterStatusManager.GetSnapshot();

                    // Building figures come from the load guard: current is wrapped into a Phase3
                    // and power is used as reported.
                    var buildingCurrent = new Zenvibex.Charging.Common.BE.Phase3(status.LoadGuard.Current);
                    var buildingPower = status.LoadGuard.ActivePower;

                    var clusterCurrent = default(Zenvibex.Charging.Common.BE.Phase3);
                    var clusterPower = default(Zenvibex.Charging.Common.BE.Phase3Total);
                    // Only connectors in the Active state add to the cluster totals, as in the
                    // Modbus totals; all others are left out. With no such connectors the totals
                    // stay at their default values.
                    foreach (var connector in status.Connectors)
                    {
                        if (connector.State == ConnectorState.Active)
                        {
                            clusterCurrent += connector.Current;
                            clusterPower += connector.Power;
                        }
                    }

                    return new GetMeasurementsResponse
                    {
                        ClusterCurrent = clusterCurrent,
                        ClusterPower = clusterPower,
                        BuildingCurrent = buildingCurrent,
                        BuildingPower = buildingPower
                    };
                }
            );
        }


        public void SendMaxOutputs(Dictionary<string, List<ConnectorMaxOutput>> slaveOutputs)
        {
            // Chargers are called one after another, and each call waits for its reply, so a slow
            // charger delays the rest. A failed call is logged and the loop moves on; replies are
            // not inspected.
            foreach (var (identity,outputs) in slaveOutputs)
            {
                try
                {
                    _pmCommunicator.CallSync<SetConnectorMaxOutputResponse>(
                        identity,
                        new SetConnectorMaxOutputRequest
                        {
                            ConnectorMaxOutput = outputs.ToArray()
                        });
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Error sending ChargerMaxOutput request to {0}", identity);
                }
            }
        }

        private void AddToReportingNodes(string identity, string model)
        {
            // Only the first report of an identity is kept, so a later change of model is ignored;
            // a null or empty model is stored as "G-P".
            var node = _clusterReportingNodes.FirstOrDefault(x => x.Identity == identity);
            if (node == null)
            {
                var newNode = new ClusterReportingNode()
                {
                    Identity = identity,
                    Model = (string.IsNullOrEmpty(model)) ? "G-P" : model
                };
                _clusterReportingNodes.Add(newNode);
            }
        }

        public void SendMeasureMaxCurrent(ConnectorIdentity identity, int maxCurrent)
        {
            try
            {
                // Failures are logged and not rethrown, so callers get no sign that the charger
                // missed the request; the reply is not used.
                _pmCommunicator.CallSync<MeasureMaxCurrentResponse>(
                    identity.Identity,
                    new MeasureMaxCurrentRequest
                    {
                        ConnectorId = identity.ConnectorId,
                        MaxCurrent = maxCurrent
                    }
                );
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Error sending MeasureMaxCurrent request to {0}", identity.Identity);
            }
        }

        /// <summary>
        /// Does nothing when no primary master is configured.
        /// </summary>
        public void Start() => _primaryMasterTimer?.Change(CheckPrimaryMasterInterval, CheckPrimaryMasterInterval);

        /// <summary>
        /// Change(-1, -1) stops further callbacks without disposing the timer, so Start can resume
        /// it later.
        /// </summary>
        public void Stop() => _primaryMasterTimer?.Change(-1, -1);

        private void OnCheckPrimaryMaster(object state)
        {
            try
            {
                // A heartbeat comes first, and the full settings are fetched only when the
                // primary's version is higher. For example, local 3 and primary 5 pulls settings
                // and sets local to 5, while equal or lower versions do nothing. Because
                // _configVersion starts at 0, the first tick pulls whenever the primary reports
                // any version above 0.
                var heartbeat = _pmCommunicator.CallPrimaryMasterSync<MasterHeartbeatResponse>(
                    new MasterHeartbeatRequest()
                );

                lock (_configUpdateLock)
                {
                    if (heartbeat.ConfigVersion > _configVersion)
                    {
                        var settings = PowerManagementSettingsProvider.Settings;
                        // The fetch runs while the lock is held, so local heartbeat, config and
                        // settings-update handlers wait until it finishes.
                        var newSettings = _pmCommunicator.CallPrimaryMasterSync<MasterConfigResponse>(
                            new MasterConfigRequest()
                        ).Settings;
                        // The node's own primary-master entry and identity are kept rather than
                        // taken from the primary, so it still knows whom to poll and who it is.
                        newSettings.Comm.PrimaryMaster = settings.Comm.PrimaryMaster;
                        newSettings.Comm.Identity = settings.Comm.Identity;
                        PowerManagementSettingsProvider.Save(newSettings);
                        _configVersion = heartbeat.ConfigVersion;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an unreachable primary, is logged, and the next tick
                // tries again with the local version unchanged.
                _log.Error(ex, "Cannot access primary master");
            }
        }
    }
}
