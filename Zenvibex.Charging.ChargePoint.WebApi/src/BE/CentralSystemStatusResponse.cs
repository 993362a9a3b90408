/*
 * Holds the central system's endpoint, communication protocol, communication status and, if any,
 * the time its last message was received.
 */
using System;
using Zenvibex.Charging.ChargePoint.Common.BE;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Zenvibex.Charging.ChargePoint.WebApi.BE
{
    internal class CentralSystemStatusResponse
    {
        public string endpoint;
        public CentralSystemCommProtocolType protocol;
        public CentralSystemCommunicationStatus status;
        public DateTime? lastReceivedMessage;
    }
}
