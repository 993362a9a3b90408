/*
 * Requests the master configuration; the response carries a whole PowerManagementSettings object,
 * the same shape GetMasterSettingsResponse returns.
 */
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class MasterConfigRequest : RequestBase
    {
    }

    public class MasterConfigResponse : ResponseBase
    {
        public PowerManagementSettings Settings;
    }
}
