/*
 * Reads and changes the power management cluster's settings and slave list by calling the cluster
 * master synchronously through the injected service. Every handler wraps its call so that an
 * IOException becomes error 2001 with the MasterOffline text; other exceptions are not caught
 * here. Checks that need no master, such as a missing serial number, answer before any call is
 * made.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Common.Http;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;

namespace Zenvibex.Charging.ChargePoint.WebApi.Handlers
{
    /// <summary>
    /// The power management cluster's settings and slaves, held by the cluster master and reached
    /// through the power management service; IOException means the master cannot be reached.
    /// </summary>
    internal class PowerManagementConfiguration : RequestHandler
    {
        private const string MasterOffline = "Error communicating with power management cluster master. Please check that cluster master is online.";

        /// <summary>
        /// Injected through the constructor and used for every master call; no handler checks it
        /// for null.
        /// </summary>
        private readonly IPowerManagementService _pms;

        public PowerManagementConfiguration(IPowerManagementService pms)
        {
            _pms = pms;
        }

        public HttpResponse GetConfiguration(HttpRequest request, Query query)
        {
            try
            {
                var settings = _pms.CallMasterSync<GetMasterSettingsResponse>(new GetMasterSettingsRequest()).Settings;
                var list = new List<ConfigurationSetting>();
                // Fills the list from the master's settings object, starting with an empty prefix.
                SettingsLister.GetPropertyValues(list, settings, "");
                return BuildGetResponse(list);
            }
            catch (IOException)
            {
                return BuildErrorResponse(2001, MasterOffline);
            }
        }

        /// <summary>
        /// Each query value (other than auth) is a setting path and its new value.
        /// </summary>
        public HttpResponse PostConfiguration(HttpRequest request, Query query)
        {
            try
            {
                // The auth parameter is dropped so it is not sent as a setting; every other key
                // and value goes to the master unchanged.
                var values = query.Where(p => p.Key != "auth").ToDictionary(p => p.Key, p => p.Value);
                var result = _pms.CallMasterSync<SetMasterSettingsResponse>(new SetMasterSettingsRequest { Values = values }).Result;
                // NoChange and RestartRequired count as success too, and the result name is
                // returned so the caller can tell them apart; any other result answers 2002 naming
                // it.
                switch (result)
                {
                    case SettingsUpdaterResult.NoChange:
                    case SettingsUpdaterResult.Success:
                    case SettingsUpdaterResult.RestartRequired:
                        return BuildSuccessResponse(0, "result", result.ToString());
                    default:
                        return BuildErrorResponse(2002, "Settings refused: {0}", result);
                }
            }
            catch (IOException)
            {
                return BuildErrorResponse(2001, MasterOffline);
            }
        }

        public HttpResponse PostClusterSlave(HttpRequest request, Query query)
        {
            var serialNumber = query["serialNumber"];
            if (!serialNumber.HasValue)
            {
                return BuildErrorResponse(2003, "Missing serialNumber");
            }
            try
            {
                // The address is optional and sent as null when absent; only the serial number's
                // presence is checked before calling the master.
                _pms.CallMasterSync<AddClusterSlaveResponse>(new AddClusterSlaveRequest { SerialNumber = serialNumber.Value, Address = query["address"].Or(null) });
                return BuildSuccessResponse(0);
            }
            catch (IOException)
            {
                return BuildErrorResponse(2001, MasterOffline);
            }
        }

        /// <summary>
        /// The slave's serial number is the id: clusterSlave/serial.
        /// </summary>
        public HttpResponse DeleteClusterSlave(HttpRequest request, Query query)
        {
            // Here the serial number comes from the path id, not from a serialNumber query value
            // as when adding; a missing id still answers 2003.
            if (IdOf(query) == null)
            {
                return BuildErrorResponse(2003, "Missing serialNumber");
            }
            try
            {
                _pms.CallMasterSync<RemoveClusterSlaveResponse>(new RemoveClusterSlaveRequest { SerialNumber = IdOf(query) });
                return BuildSuccessResponse(0);
            }
            catch (IOException)
            {
                return BuildErrorResponse(2001, MasterOffline);
            }
        }

        /// <summary>
        /// "increase" false lowers the logs again; without it they are raised.
        /// </summary>
        public HttpResponse PostIncreaseLogs(HttpRequest request, Query query)
        {
            var increase = query.AsBool("increase");
            try
            {
                // Absent "increase" raises the logs; only a value that parses as false lowers
                // them. For example increase=false sends false, and no parameter sends true.
                _pms.CallMasterSync<IncreaseLogsResponse>(new IncreaseLogsRequest { Increase = !increase.HasValue || increase.Value });
                return BuildSuccessResponse(0);
            }
            catch (IOException)
            {
                return BuildErrorResponse(2001, MasterOffline);
            }
        }
    }
}
