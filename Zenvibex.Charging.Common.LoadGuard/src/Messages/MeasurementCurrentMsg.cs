using System;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    /// <summary>
    /// Reduced measurement: a timestamp and currents only.
    /// </summary>
    public class MeasurementCurrentMsg : UdpFrameworkMsg
    {
        //Time since epoch in UTC
        public DateTime MeasurementTimeStamp;

        //RMS Current
        public L123N<float> Current;
    }
}
