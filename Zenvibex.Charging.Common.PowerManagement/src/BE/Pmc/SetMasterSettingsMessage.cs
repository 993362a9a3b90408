/*
 * Sends settings changes as name-to-value string pairs; the response reports the outcome as a
 * SettingsUpdaterResult.
 */
using System.Collections.Generic;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class SetMasterSettingsRequest : RequestBase
    {
        public Dictionary<string, string> Values;
    }

    public class SetMasterSettingsResponse : ResponseBase
    {
        public SettingsUpdaterResult Result;
    }
}
