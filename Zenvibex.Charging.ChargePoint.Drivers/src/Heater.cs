/*
 * Provides a heater driver that only reports its use. Switching it on or off logs the call, queues
 * a heater-started or heater-stopped diagnostic event with an empty message and returns true,
 * without driving any hardware.
 */
using System;
using System.Device.Gpio;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class Heater : IDriver
    {
        private static ILogger _log = LoggerFactory.CreateLogger();
        private readonly IDiagnosticEventQueue _diagnosticEventQueue;

        public Heater(IDiagnosticEventQueue diagnosticEventQueue)
        {
            _diagnosticEventQueue = diagnosticEventQueue;
        }

        public string GetDriverVersion()
        {
            return "";
        }

        public bool TurnOn()
        {
            _log.Debug("Started");
            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.HeaterUsageStarted, String.Empty);
            return true;
        }

        public bool TurnOff()
        {
            _log.Debug("Stopped");
            _diagnosticEventQueue.EnqueueOtherEvent(EventTypeEnum.HeaterUsageStopped, String.Empty);
            return true;
        }

        /// <summary>
        /// Returns true whatever TurnOn or TurnOff calls came before, as no on or off state is
        /// kept.
        /// </summary>
        public bool IsTurnedOn()
        {
            return true;
        }
    }
}
