using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Common
{
    public static class StopSessions
    {
        private const int WaitForEventThreadMs = 5000;

        /// <summary>
        /// Called when reserving a connector to ensure any active charging sessions are sopped so that the
        /// connectors can be reserved and prepared.
        /// 
        /// Posts two commands to the event thread to end all charging sessions for all connectors.  If one 
        /// does not work, the second should.  We post two commands to handle the corner case where the EventThread
        /// is resuming from a reboot & determines it needs to wait for an operator action before restoring a session.
        /// The first command will stop whatever session is in progress, and then hte second command will stop the 
        /// session after recovery.
        /// </summary>
        public static void StopAllChargingSessions()
        {
            // Each connector is stopped in turn. Each wait is up to 5 s, so N connectors can block
            // the caller for up to N times 5 s.
            foreach (var evseSettings in ChargePointSettingsProvider.Settings.Evses)
            {
                foreach (var connectorSettings in evseSettings.Connectors)
                {
                    using (var stopChargingTask = new StopChargingTask(connectorSettings.ConnectorId, null, ChargingSessionStopReason.OperatorIntervention))
                    {
                        // Get() returns null until a queue access is set, and this call would then
                        // throw.
                        InternalEventQueueAccessProvider.Get().Enqueue(stopChargingTask);
                        InternalEventQueueAccessProvider.Get().Enqueue(stopChargingTask);
                        stopChargingTask.WaitForTaskToComplete(WaitForEventThreadMs);                        
                    }
                }

            }
        }
    }
}
