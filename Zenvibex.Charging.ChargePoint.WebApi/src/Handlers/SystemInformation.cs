/*
 * Serves web API requests for charger data: initial setup data, load guard status, a general
 * status snapshot, per-connector power management cluster status, and hardware and software
 * versions. Each public handler gathers data from settings, persisted charger state, drivers and
 * the power management service, and wraps the result with BuildGetResponse. Cluster master calls
 * go through CallMasterSync. The dedicated cluster and load guard endpoints turn an IOException
 * from that call into error 2001. The general status instead substitutes a placeholder power
 * management section, so the rest of the snapshot is still returned.
 */
using System;
using System.IO;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Common.PersistentState;
using Zenvibex.Charging.ChargePoint.Comm.CentralSystem;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Wifi;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.WebApi.BE;
using IWifi = Zenvibex.Charging.ChargePoint.Wifi.IWifi;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    internal partial class SystemInformation : RequestHandler
    {
        private readonly IPowerManagementService _pms;
        private readonly DriverCollection _drivers;
        /// <summary>
        /// The session repository and wifi access come from a factory and a provider when the
        /// handler is constructed, unlike the injected power management service and drivers.
        /// </summary>
        private readonly IChargingSessionRepository _chargingSessionRepository = ChargingSessionRepositoryFactory.Create();
        private readonly IWifi _wifi = WifiProvider.GetInstance();

        public SystemInformation(IPowerManagementService pms, DriverCollection drivers)
        {
            _pms = pms;
            _drivers = drivers;
        }

        /// <summary>
        /// firstConfiguration stays true until the persisted production state reaches Done.
        /// restartRequired and newFirmwareAvailable are always reported false here. defaultCulture
        /// is the first configured culture, or the type's default if none are configured.
        /// </summary>
        public HttpResponse GetInitialData(HttpRequest request, Query query)
        {
            var setts = ChargePointSettingsProvider.Settings;
            var persSts = PersistentChargePointStateManager.Get();
            return BuildGetResponse(
                new InitialDataResponse
                {
                    firstConfiguration = persSts.ProductionState != ProductionState.Done,
                    anonymousAccessEnabled = setts.Web.AllowAnonymousAccess,
                    restartRequired = false,
                    newFirmwareAvailable = false,
                    defaultCulture = setts.Gui.Cultures.FirstOrDefault(),
                    serialNumber = _drivers.BoardInfo.GetSerialNumber(),
                    model = _drivers.BoardInfo.GetModelName(),
                    productType = _drivers.BoardInfo.GetProductType()
                });
        }

        public HttpResponse GetLoadGuardStatus(HttpRequest request, Query query)
        {
            try
            {
                // A synchronous round trip to the cluster master. Only IOException is caught, so
                // any other exception leaves this handler.
                var status = _pms.CallMasterSync<GetLoadGuardStatusResponse>(new GetLoadGuardStatusRequest());
                return BuildGetResponse(loadGuardStatus.FromModel(status));
            }
            catch (IOException)
            {
                return BuildErrorResponse(2001, "Error communicating with power management cluster master. Please check that cluster master is online.");
            }
        }

        /// <summary>
        /// Builds the snapshot from one helper per section. Only the power management helper
        /// catches master communication failures, so trouble reaching the master does not fail the
        /// whole request.
        /// </summary>
        public HttpResponse GetGeneralStatus(HttpRequest request, Query query)
        {
            var settings = ChargePointSettingsProvider.Settings;
            var ch = CommHandlerProvider.Instance;
            
            return BuildGetResponse(
                new GeneralStatusResponse
                {
                    authorization = new GeneralStatusResponse.Authorization
                    {
                        type = settings.Authorization.Type
                    },
                    centralSystem = new GeneralStatusResponse.CentralSystem
                    {
                        status = ch.CommunicationStatus
                    },
                    evses = settings.Evses.Select(e => GetEvse(e)).ToArray(),
                    gsm = GetGsmStatus(),
                    powerManagement = GetPowerManagement(),
                    wifi = GetWifiStatus(),
                    chargerTotalOperatingTime = GetOperatingTime()

                });
        }

        private TimeSpan GetOperatingTime()
        {
            var persSts = PersistentChargePointStateManager.Get();
            // Adds the persisted total operating time to the time elapsed since the charger start,
            // with milliseconds stripped. For example, 100 h stored and a start 2 h 30 min ago
            // give 102 h 30 min.
            return (persSts.ChargerTotalOperatingTime + (DateTime.UtcNow - persSts.ChargerStartTime)).StripMilliseconds();
        }

        private GeneralStatusResponse.Gsm GetGsmStatus()
        {
            var setts = ChargePointSettingsProvider.Settings;
               
            var response = new GeneralStatusResponse.Gsm
            {
                isEnabled = setts.Network.Gsm.IsEnabled,
                isInstalled = setts.Network.Gsm.IsInstalled
            };

            // The link is queried only when the modem is both installed and enabled. Otherwise
            // linkIsUp and linkQuality keep their default values.
            if (setts.Network.Gsm.IsInstalled && setts.Network.Gsm.IsEnabled)
            {
                var net = _drivers.Network.State;
                // Blocks on the registration task through Result. A null registration reports link
                // quality 0.
                var modemReg = _drivers.Modem.GetRegistration().Result;

                response.linkIsUp = net.Gsm.Connected;
                response.linkQuality = modemReg?.Strength ?? 0;
            }

            return response;
        }

        private GeneralStatusResponse.Wifi GetWifiStatus()
        {
            var setts = ChargePointSettingsProvider.Settings;
            
            var response = new GeneralStatusResponse.Wifi
            {
                isEnabled = setts.Network.Wifi.IsEnabled,
                isInstalled = setts.Network.Wifi.IsInstalled
            };

            // As with GSM, link data is read only when wifi is both installed and enabled.
            if (setts.Network.Wifi.IsInstalled && setts.Network.Wifi.IsEnabled)
            {
                // Requests the cached wifi status with an age limit of 1 min 10 s.
                var wifi = _wifi.GetCachedStatus(new TimeSpan(0, 1, 10));

                response.linkIsUp = wifi.LinkIsUp;
                response.linkQuality = wifi.LinkQuality;
            }
            
            return response;
        }
        
        public HttpResponse GetPowerManagementClusterStatus(HttpRequest request, Query query)
        {
            try
            {
                var clusterStatus = _pms.CallMasterSync<GetClusterStatusResponse>(new GetClusterStatusRequest());
                // Each connector passes through connector.FromModel, so every entry carries the
                // online flag derived from its last update time.
                return BuildGetResponse(clusterStatus.Connectors.Select(connectorStatus => connector.FromModel(connectorStatus)).ToArray());
            }
            catch (IOException)
            {
                return BuildErrorResponse(2001, "Error communicating with power management cluster master. Please check that cluster master is online.");
            }
        }

        /// <summary>
        /// operationsVersion comes from a constant. The other values come from the board info and
        /// connectors controller drivers.
        /// </summary>
        public HttpResponse GetSystemInformation(HttpRequest request, Query query)
        {
            var bi = _drivers.BoardInfo;
            var cc = _drivers.ConnectorsController;
            
            return BuildGetResponse(
                new SystemInformationResponse
                {
                    model = bi.GetModelName(),
                    serialNumber = bi.GetSerialNumber(),
                    operationsVersion = Const.OneVersionToRuleThemAll,
                    connectorsControllerHardwareVersion = cc.GetHardwareVersion(),
                    connectorsControllerFirmwareVersion = cc.GetFirmwareVersion(),
                    connectorsControllerDriverVersion = cc.GetDriverVersion(),
                    osVersion = GetOsVersion()
                });
        }

        /// <summary>
        /// Any exception while reading the OS release data yields N/A, so the system information
        /// response is still built.
        /// </summary>
        private static string GetOsVersion()
        {
            try
            {
                return OsRelease.Read().BuildId;
            }
            catch
            {
                return "N/A";
            }
        }

        /// <summary>
        /// The energy meter is looked up once per EVSE id and shared by all of that EVSE's
        /// connectors. Online data is keyed by EVSE id, so every connector of one EVSE reports the
        /// same EVSE state. lastSession is looked up per connector id.
        /// </summary>
        private GeneralStatusResponse.Evse GetEvse(EvseSettings e)
        {
            var energyMeter = _drivers.EnergyMeter[e.EvseId];
            return new GeneralStatusResponse.Evse
            {
                evseId = e.EvseId,
                evseCode = e.EvseCode,
                connectors = e.Connectors.Select(c => new GeneralStatusResponse.Connector
                {
                    connectorId = c.ConnectorId,
                    numberOfPhases = c.NumberOfPhases,
                    type = c.Type,
                    hardwareMaxCurrent = c.HardwareMaxCurrent,
                    hardwareMaxVoltage = c.HardwareMaxVoltage,
                    onlineData = GetConnectorOnlineData(e.EvseId, energyMeter),
                    lastSession = GetLastSession(c.ConnectorId),
                    maxCurrent1Phase = c.CustomMaxCurrentSinglePhase,
                    maxCurrent3Phase = c.CustomMaxCurrent
                }).ToArray()
            };
        }

        private GeneralStatusResponse.OnlineData GetConnectorOnlineData(int evseId, IEnergyMeter energyMeter)
        {
            var persSts = PersistentChargePointStateManager.Get();
            // The EVSE state comes from a snapshot, so the values below reflect that snapshot
            // rather than a live read.
            var evState = EventThreadStateSnapshotProvider.Get().GetEvseInfo(evseId);
            var now = DateTime.UtcNow;

            // First throws if the persisted state has no entry for this EVSE id. While the EVSE is
            // charging or suspended, time since the charging start is added. For example, 50 h
            // stored plus a charge started 45 min ago reports 50 h 45 min.
            var totalOperatingTime = persSts.Evses.Where(ev => ev.EvseId == evseId).First().TotalOperatingTime;
            if (evState.State == EvseState.Charging || evState.State == EvseState.ChargeSuspendedByChargePoint || evState.State == EvseState.ChargeSuspendedByEvse)
            {
                totalOperatingTime += now - evState.ChargingData.StartTimeUtc;
            }

            // In the listed states the session id, currents, power and energy are zeroed and the
            // phase and departure fields are reset. The energy meter is not read in this case, but
            // the operating time is still reported.
            if ((evState.State == EvseState.Absent) || (evState.State == EvseState.NoVehicleConnected)
                || (evState.State == EvseState.Session) || (evState.State == EvseState.Unavailable) || (evState.State == EvseState.Undefined))
            {
                return new GeneralStatusResponse.OnlineData
                {
                    status = evState.State,
                    mode = evState.ChargingData.ChargingMode,
                    sessionId = 0,
                    numberOfPhases = evState.ChargingData.PhaseUsed.NumberOfPhases(),
                    targetCurrent = 0,
                    power = 0,
                    phase1Current = 0,
                    phaseUsed = PhaseUsed.Unknown,
                    consumedEnergy = 0,
                    chargingDuration = default,
                    plannedDepartureTime = default,
                    departureTimeMode = DepartureTimeMode.WhenPossible,
                    totalOperatingTme = totalOperatingTime.StripMilliseconds()
                };
            }

            // Each meter reading returns a tuple, and only the first element is used.
            var (actPower, _) = energyMeter.GetActivePower();
            var (curr, _) = energyMeter.GetCurrent();

            var (meterVal, _) = energyMeter.GetMeterValue();

            // consumedEnergy is the meter increase since the charging start divided by 1e6. For
            // example, a meter at 17,000,000 with 12,500,000 at the start gives 4.5. phase1Current
            // reports the largest value from GetCurrent, not specifically phase 1. Every state not
            // listed above, not only charging, is reported here.
            return new GeneralStatusResponse.OnlineData
            {
                status = evState.State,
                mode = evState.ChargingData.ChargingMode,
                sessionId = evState.ChargingData.ChargingSessionId,
                numberOfPhases = evState.ChargingData.PhaseUsed.NumberOfPhases(),
                targetCurrent = evState.ChargingData.TargetCurrentOnConnector,
                power = actPower.Total,
                phase1Current = curr.Max(),
                phaseUsed = evState.ChargingData.PhaseUsed,
                consumedEnergy = (meterVal.Total - evState.ChargingData.MeterValueAtStart) / 1e6,
                chargingDuration = (now - evState.ChargingData.StartTimeUtc).StripMilliseconds(),
                plannedDepartureTime = evState.ChargingData.PlannedDepartureTime,
                departureTimeMode = evState.ChargingData.DepartureTimeMode,
                totalOperatingTme = totalOperatingTime.StripMilliseconds()
            };
        }

        private GeneralStatusResponse.PowerManagement GetPowerManagement()
        {
            try
            {
                // A single short-status call supplies both the cluster and the load guard
                // sections.
                var cluster = _pms.CallMasterSync<GetClusterShortStatusResponse>(new GetClusterShortStatusRequest());
                return new GeneralStatusResponse.PowerManagement
                {
                    cluster = new GeneralStatusResponse.Cluster
                    {
                        isEnabled = cluster.IsEnabled,
                        allChargersConnected = cluster.AllChargersConnected,
                        totalPower = cluster.TotalClusterPower,
                        maxCurrentL1 = cluster.ClusterMax.L1,
                        maxCurrentL2 = cluster.ClusterMax.L2,
                        maxCurrentL3 = cluster.ClusterMax.L3
                    },
                    loadGuard = new GeneralStatusResponse.LoadGuard
                    {
                        isInstalled = cluster.HasLoadGuard,
                        isConnected = cluster.IsLoadGuardConnected,
                        buildingTotalPower = cluster.TotalBuildingPower,
                        maxCurrentL1 = cluster.MainFuseMax.L1,
                        maxCurrentL2 = cluster.MainFuseMax.L2,
                        maxCurrentL3 = cluster.MainFuseMax.L3
                    }
                };
            }
            catch (IOException)
            {
                // When the master cannot be reached, the cluster is reported as enabled with not
                // all chargers connected. The load guard section keeps default values, so it reads
                // as not installed and not connected.
                return new GeneralStatusResponse.PowerManagement
                {
                    cluster = new GeneralStatusResponse.Cluster
                        { isEnabled = true, allChargersConnected = false },
                    loadGuard = new GeneralStatusResponse.LoadGuard()
                };
            }
        }
    }
}
