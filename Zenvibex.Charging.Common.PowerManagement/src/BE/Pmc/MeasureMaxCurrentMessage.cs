/*
 * Names a connector id and an integer MaxCurrent for a maximum current measurement; the response
 * has no fields.
 */
using System;

namespace Zenvibex.Charging.Common.PowerManagement.BE.Pmc
{
    public class MeasureMaxCurrentRequest : RequestBase
    {
        public Int32 ConnectorId;
        public Int32 MaxCurrent;
    }

    public class MeasureMaxCurrentResponse : ResponseBase
    {
    }
}
