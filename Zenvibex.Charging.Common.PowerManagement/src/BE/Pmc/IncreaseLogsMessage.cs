using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class IncreaseLogsRequest : RequestBase
    {
        /// <summary>
        /// True raises logging for a day; false restores the default level.
        /// </summary>
        public Boolean Increase;
    }

    /// <summary>
    /// Reports whether more detailed logging was switched on.
    /// </summary>
    public class IncreaseLogsResponse : ResponseBase
    {
        public Boolean done;
    }
}
