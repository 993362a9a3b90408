/*
 * Builds the route table for the local management interface. The constructor creates each handler
 * object once and passes the services it was given to the handlers that take them. It then fills
 * the inherited Routes dictionary so that each pairing of a path with an HTTP method leads to one
 * handler method and one OperatorRole. The session manager and the allowAnonymousAccess flag go
 * only to the base constructor, privilegeHelper goes only to Configuration, and
 * chargePointServiceCore goes only to FakeEvent. This class has no member other than its
 * constructor and adds no route after construction.
 */
using System.Collections.Generic;
using Zenvibex.Charging.ChargePoint.DAL;
using Zenvibex.Charging.ChargePoint.WebApi.Handlers;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.ChargePoint.Common.ChargePointService;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.ChargePoint.Drivers;

namespace Zenvibex.Charging.ChargePoint.WebApi
{
    /// <summary>
    /// Request dispatcher for the local management interface. Each entry binds one path and HTTP
    /// method to a handler method and the operator role required to call it.
    /// </summary>
    public class OperationsDispatcher : DispatcherBase
    {
        /// <summary>
        /// The base class receives allowAnonymousAccess, the session manager and its own
        /// WebOperator instance, separate from the webOperator created below for the routes.
        /// </summary>
        public OperationsDispatcher(WebSessionManager sessionManager, IPowerManagementService powerManagementService, IChargePointServiceCore chargePointServiceCore, DriverCollection drivers, IPrivilegeHelper privilegeHelper, bool allowAnonymousAccess)
            : base(allowAnonymousAccess, new WebOperator(), sessionManager)
        {
            // Handlers are created once per dispatcher and shared by every request. The route
            // delegates bind to these instances, so any state a handler keeps lives as long as the
            // dispatcher.
            Configuration configuration = new Configuration(drivers, privilegeHelper);
            // The same powerManagementService instance is passed to PowerManagementConfiguration,
            // EnergyPrice, Report and SystemInformation, so all of them see one power management
            // state.
            PowerManagementConfiguration powerManagementConfiguration = new PowerManagementConfiguration(powerManagementService);
            // Handlers built without arguments get none of the constructor's services.
            Data data = new Data();
            // Culture's List is bound to GET on culture with OperatorRole.Anonymous, one of four
            // Anonymous routes in the table, while POST and DELETE on the same path need Admin.
            Culture culture = new Culture();
            // The Handlers. prefix names the class in the WebApi.Handlers namespace. Reading the
            // update status needs only ReadOnly, while PostRemote and PostUpload both need Admin.
            Handlers.FirmwareUpdate firmwareUpdate = new Handlers.FirmwareUpdate();
            // This instance serves the webOperator routes and is not the one handed to the base
            // constructor.
            WebOperator webOperator = new WebOperator();
            // EVUser follows the common split of GET at ReadOnly and POST and DELETE at Admin. The
            // webOperator handler above follows it too, except that its webOperatorChangePassword
            // POST needs only ReadOnly.
            EVUser evUser = new EVUser();
            // Only GET and POST are bound for evUserVehicle, so the table holds no DELETE entry
            // for that path.
            EVUserVehicle evUserVehicle = new EVUserVehicle();
            // EVUserIdentification has GET, POST and DELETE entries with the same ReadOnly and
            // Admin split as evUser.
            EVUserIdentification evUserIdentification = new EVUserIdentification();
            // GET on energyPrice maps to List rather than to a method named Get, and POST and
            // DELETE on the same path need Admin.
            EnergyPrice energyPrice = new EnergyPrice(powerManagementService);
            // Three report lists, chargingSession, chargingAuthorization and event, are bound to
            // POST and need Admin. unknownChargingAuthorization, loadProfile, powerProfile and
            // dashboardConsumption are GETs that need only ReadOnly.
            Report report = new Report(powerManagementService);
            // Commercial has a GET at ReadOnly and POST and DELETE at Admin.
            Commercial commercial = new Commercial();
            // SystemInformation and Communication share the drivers collection with Configuration.
            SystemInformation systemInformation = new SystemInformation(powerManagementService, drivers);
            // Communication's routes use three roles: wifiStatus, gsmStatus and
            // centralSystemStatus need ReadOnly, while wifiConnect, plcLanPair, unlockSIM and
            // centralSystemCommunicationTest need Technician. networkDiagnostics, though a GET,
            // needs Admin.
            Communication communication = new Communication(drivers);
            // Operation backs the four Technician POSTs stopCharging, changeChargingMode,
            // changeDepartureTime and changeAvailability. It also backs testBender, which sits
            // near the end of the table and needs Admin.
            Operation operation = new Operation();
            // Reading the log needs ReadOnly, while increaseOperationsLogs is Anonymous. Its
            // counterpart increasePowerManagementLogs is also Anonymous but is served by
            // powerManagementConfiguration, not by this handler.
            Log log = new Log();
            // Reboot's PostReboot is bound under the path restart, not reboot, and needs Admin.
            Reboot reboot = new Reboot();
            // Enqueues an internal event given as JSON, or sets a charging profile through the core.
            FakeEvent fakeEvent = new FakeEvent(powerManagementService, chargePointServiceCore);

            // The collection initializer calls Add for each entry, and Dictionary.Add throws
            // ArgumentException on a key equal to one already present, so two entries with equal
            // Route keys would make the constructor throw. One path can appear under several
            // methods: GET, POST and DELETE on caCertificate lead to ListRootCAs, PostRootCA and
            // DeleteRootCA. Configuration reads are split: configurationOperations,
            // configurationPowerManagement, configurationBackup and listGuiFlavours need ReadOnly,
            // while the GETs for caCertificate, vendorLogo, time, timeServers and timeZoneRules
            // need Admin. Roles used are Anonymous, ReadOnly, Service, Technician and Admin, with
            // Service only on generalStatus.
            Routes = new Dictionary<Route, RouteConfig>()
            {
                // Configuration handlers
                { new Route("configurationOperations", HttpMethod.Get), new RouteConfig(configuration.GetOperations, OperatorRole.ReadOnly) },
                { new Route("configurationOperations", HttpMethod.Post), new RouteConfig(configuration.PostOperations, OperatorRole.Admin) },
                { new Route("configurationPowerManagement", HttpMethod.Get), new RouteConfig(powerManagementConfiguration.GetConfiguration, OperatorRole.ReadOnly) },
                { new Route("configurationPowerManagement", HttpMethod.Post), new RouteConfig(powerManagementConfiguration.PostConfiguration, OperatorRole.Admin) },
                { new Route("configurationBackup", HttpMethod.Get), new RouteConfig(configuration.GetBackup, OperatorRole.ReadOnly) },
                { new Route("configurationRestore", HttpMethod.Post), new RouteConfig(configuration.PostRestore, OperatorRole.Admin) },
                { new Route("sslPrivateKey", HttpMethod.Post), new RouteConfig(configuration.PostDevicePrivateKey, OperatorRole.Admin) },
                { new Route("sslCertificate", HttpMethod.Post), new RouteConfig(configuration.PostDeviceCertificate, OperatorRole.Admin) },
                { new Route("sslClientCA", HttpMethod.Post), new RouteConfig(configuration.PostClientCA, OperatorRole.Admin) },
                { new Route("sslModbusClientCA", HttpMethod.Post), new RouteConfig(configuration.PostModbusClientCA, OperatorRole.Admin) },
                { new Route("caCertificate", HttpMethod.Get), new RouteConfig(configuration.ListRootCAs, OperatorRole.Admin) },
                { new Route("caCertificate", HttpMethod.Post), new RouteConfig(configuration.PostRootCA, OperatorRole.Admin) },
                { new Route("caCertificate", HttpMethod.Delete), new RouteConfig(configuration.DeleteRootCA, OperatorRole.Admin) },
                { new Route("frequencyLimit", HttpMethod.Post), new RouteConfig(configuration.PostFrequencyLimit, OperatorRole.Admin) },
                { new Route("frequencyLimit", HttpMethod.Delete), new RouteConfig(configuration.DeleteFrequencyLimit, OperatorRole.Admin) },
                { new Route("pricing", HttpMethod.Post), new RouteConfig(configuration.PostPricing, OperatorRole.Admin) },
                { new Route("clusterSlave", HttpMethod.Post), new RouteConfig(powerManagementConfiguration.PostClusterSlave, OperatorRole.Admin) },
                { new Route("clusterSlave", HttpMethod.Delete), new RouteConfig(powerManagementConfiguration.DeleteClusterSlave, OperatorRole.Admin) },
                { new Route("listGuiFlavours", HttpMethod.Get), new RouteConfig(configuration.ListGuiFlavours, OperatorRole.ReadOnly) },
                { new Route("vendorLogo", HttpMethod.Get), new RouteConfig(configuration.GetVendorLogo, OperatorRole.Admin) },
                { new Route("vendorLogo", HttpMethod.Post), new RouteConfig(configuration.PostVendorLogo, OperatorRole.Admin) },
                { new Route("vendorLogo", HttpMethod.Delete), new RouteConfig(configuration.DeleteVendorLogo, OperatorRole.Admin) },
                { new Route("time", HttpMethod.Get), new RouteConfig(configuration.GetTime, OperatorRole.Admin) },
                { new Route("time", HttpMethod.Post), new RouteConfig(configuration.PostTime, OperatorRole.Admin) },
                { new Route("timeServers", HttpMethod.Get), new RouteConfig(configuration.GetTimeServers, OperatorRole.Admin) },
                { new Route("timeServers", HttpMethod.Post), new RouteConfig(configuration.PostTimeServers, OperatorRole.Admin) },
                { new Route("timeZoneRules", HttpMethod.Get), new RouteConfig(configuration.GetTimeZoneRules, OperatorRole.Admin) },

                // Data handlers
                { new Route("dataBackup", HttpMethod.Get), new RouteConfig(data.GetBackup, OperatorRole.ReadOnly) },
                { new Route("dataRestore", HttpMethod.Post), new RouteConfig(data.PostRestore, OperatorRole.Admin) },
                
                // Culture handlers
                { new Route("culture", HttpMethod.Get), new RouteConfig(culture.List, OperatorRole.Anonymous) },
                { new Route("culture", HttpMethod.Post), new RouteConfig(culture.Post, OperatorRole.Admin) },
                { new Route("culture", HttpMethod.Delete), new RouteConfig(culture.Delete, OperatorRole.Admin) },


                // Firmware update handlers
                { new Route("firmwareUpdateStatus", HttpMethod.Get), new RouteConfig(firmwareUpdate.GetStatus, OperatorRole.ReadOnly) },
                { new Route("firmwareUpdateRemote", HttpMethod.Post), new RouteConfig(firmwareUpdate.PostRemote, OperatorRole.Admin) },
                { new Route("firmwareUpdateUpload", HttpMethod.Post), new RouteConfig(firmwareUpdate.PostUpload, OperatorRole.Admin) },

                // OperatorAccess handlers
                { new Route("webOperator", HttpMethod.Get), new RouteConfig(webOperator.Get, OperatorRole.ReadOnly) },
                { new Route("webOperator", HttpMethod.Post), new RouteConfig(webOperator.Post, OperatorRole.Admin) },
                { new Route("webOperator", HttpMethod.Delete), new RouteConfig(webOperator.Delete, OperatorRole.Admin) },
                { new Route("webOperatorChangePassword", HttpMethod.Post), new RouteConfig(webOperator.PostChangePassword, OperatorRole.ReadOnly) },

                // EVuser handlers
                { new Route("evUser", HttpMethod.Get), new RouteConfig(evUser.Get, OperatorRole.ReadOnly) },
                { new Route("evUser", HttpMethod.Post), new RouteConfig(evUser.Post, OperatorRole.Admin) },
                { new Route("evUser", HttpMethod.Delete), new RouteConfig(evUser.Delete, OperatorRole.Admin) },

                // EVuserVehicle handlers
                { new Route("evUserVehicle", HttpMethod.Get), new RouteConfig(evUserVehicle.Get, OperatorRole.ReadOnly) },
                { new Route("evUserVehicle", HttpMethod.Post), new RouteConfig(evUserVehicle.Post, OperatorRole.Admin) },

                // EVuserIdentification handlers
                { new Route("evUserIdentification", HttpMethod.Get), new RouteConfig(evUserIdentification.Get, OperatorRole.ReadOnly) },
                { new Route("evUserIdentification", HttpMethod.Post), new RouteConfig(evUserIdentification.Post, OperatorRole.Admin) },
                { new Route("evUserIdentification", HttpMethod.Delete), new RouteConfig(evUserIdentification.Delete, OperatorRole.Admin) },

                // EnergyPrice handlers
                { new Route("energyPrice", HttpMethod.Get), new RouteConfig(energyPrice.List, OperatorRole.ReadOnly) },
                { new Route("energyPrice", HttpMethod.Post), new RouteConfig(energyPrice.Post, OperatorRole.Admin) },
                { new Route("energyPrice", HttpMethod.Delete), new RouteConfig(energyPrice.Delete, OperatorRole.Admin) },
                
                // Report handlers
                { new Route("chargingSession", HttpMethod.Post), new RouteConfig(report.ListChargingSessions, OperatorRole.Admin) },
                { new Route("chargingAuthorization", HttpMethod.Post), new RouteConfig(report.ListChargingAuthorizations, OperatorRole.Admin) },
                { new Route("unknownChargingAuthorization", HttpMethod.Get), new RouteConfig(report.ListUnknownChargingAuthorizations, OperatorRole.ReadOnly) },
                { new Route("event", HttpMethod.Post), new RouteConfig(report.ListEvents, OperatorRole.Admin) },
                { new Route("loadProfile", HttpMethod.Get), new RouteConfig(report.GetLoadProfile, OperatorRole.ReadOnly) },
                { new Route("powerProfile", HttpMethod.Get), new RouteConfig(report.GetPowerProfile, OperatorRole.ReadOnly) },
                { new Route("dashboardConsumption", HttpMethod.Get), new RouteConfig(report.GetDashboardConsumption, OperatorRole.ReadOnly) },

                // Commercial handlers
                { new Route("commercial", HttpMethod.Get), new RouteConfig(commercial.Get, OperatorRole.ReadOnly) },
                { new Route("commercial", HttpMethod.Post), new RouteConfig(commercial.Post, OperatorRole.Admin) },
                { new Route("commercial", HttpMethod.Delete), new RouteConfig(commercial.Delete, OperatorRole.Admin) },
                
                // SystemInformation handler
                { new Route("initialData", HttpMethod.Get), new RouteConfig(systemInformation.GetInitialData, OperatorRole.Anonymous) },
                { new Route("loadGuardStatus", HttpMethod.Get), new RouteConfig(systemInformation.GetLoadGuardStatus, OperatorRole.ReadOnly) },
                { new Route("generalStatus", HttpMethod.Get), new RouteConfig(systemInformation.GetGeneralStatus, OperatorRole.Service) },
                { new Route("powerManagementClusterStatus", HttpMethod.Get), new RouteConfig(systemInformation.GetPowerManagementClusterStatus, OperatorRole.ReadOnly) },
                { new Route("systemInformation", HttpMethod.Get), new RouteConfig(systemInformation.GetSystemInformation, OperatorRole.ReadOnly) },

                // Communication handler
                { new Route("wifiStatus", HttpMethod.Get), new RouteConfig(communication.GetWifiStatus, OperatorRole.ReadOnly) },
                { new Route("wifiConnect", HttpMethod.Post), new RouteConfig(communication.PostWifiConnect, OperatorRole.Technician) },
                { new Route("plcLanPair", HttpMethod.Post), new RouteConfig(communication.PostPlcLanPair, OperatorRole.Technician) },
                { new Route("gsmStatus", HttpMethod.Get), new RouteConfig(communication.GetGsmStatus, OperatorRole.ReadOnly) },

                { new Route("networkDiagnostics", HttpMethod.Get), new RouteConfig(communication.NetworkDiagnostics, OperatorRole.Admin) },
                { new Route("unlockSIM", HttpMethod.Post), new RouteConfig(communication.UnlockSim, OperatorRole.Technician) },
                { new Route("centralSystemStatus", HttpMethod.Get), new RouteConfig(communication.GetCentralSystemStatus, OperatorRole.ReadOnly) },
                { new Route("centralSystemCommunicationTest", HttpMethod.Post), new RouteConfig(communication.PostCentralSystemStatusCommunicationTest, OperatorRole.Technician) },

                // Operation handler
                { new Route("stopCharging", HttpMethod.Post), new RouteConfig(operation.PostStopCharging, OperatorRole.Technician) },
                { new Route("changeChargingMode", HttpMethod.Post), new RouteConfig(operation.PostChangeChargingMode, OperatorRole.Technician) },
                { new Route("changeDepartureTime", HttpMethod.Post), new RouteConfig(operation.PostChangeDepartureTime, OperatorRole.Technician) },
                { new Route("changeAvailability", HttpMethod.Post), new RouteConfig(operation.PostChangeAvailability, OperatorRole.Technician) },

                { new Route("log", HttpMethod.Get), new RouteConfig(log.Get, OperatorRole.ReadOnly) },
                { new Route("increaseOperationsLogs", HttpMethod.Post), new RouteConfig(log.PostIncreaseOperationsLogs, OperatorRole.Anonymous) },
                { new Route("increasePowerManagementLogs", HttpMethod.Post), new RouteConfig(powerManagementConfiguration.PostIncreaseLogs, OperatorRole.Anonymous) },

                { new Route("setMIDCounterAddress", HttpMethod.Post), new RouteConfig(configuration.SetMidCounterAddress, OperatorRole.Admin) },

                { new Route("restart", HttpMethod.Post), new RouteConfig(reboot.PostReboot, OperatorRole.Admin) },
                { new Route("testBender", HttpMethod.Post), new RouteConfig(operation.TestBender, OperatorRole.Admin) },
                { new Route("fakeEvent", HttpMethod.Post), new RouteConfig(fakeEvent.Post, OperatorRole.Admin) }
            };
        }
    }
}
