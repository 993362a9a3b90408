/*
 * Requests the master's power management settings, returned whole in the response as one
 * PowerManagementSettings object.
 */
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class GetMasterSettingsRequest : RequestBase
    {
    }

    public class GetMasterSettingsResponse : ResponseBase
    {
        public PowerManagementSettings Settings;
    }
}
