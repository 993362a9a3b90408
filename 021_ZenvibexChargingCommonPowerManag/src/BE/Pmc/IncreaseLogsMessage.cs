using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class IncreaseLogsRequest : RequestBase
    {
    }

    /// <summary>
    /// Reports whether more detailed logging was switched on.
    /// </summary>
    public class IncreaseLogsResponse : ResponseBase
    {
        public Boolean done;
    }
}
