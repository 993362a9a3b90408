/*
 * Decoded energy buffer: its timestamp and one forward/reverse pair per record.
 */
using System;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class EnergyBufferMsg : UdpFrameworkMsg
    {
        public DateTime Timestamp;
        public Energy[] Energy;
    }
}
