namespace Zenvibex.Charging.ChargePoint.EventThread.Pfc
{
    /// <summary>
    /// Steps run in order from PfcRunning to ChargingStarted; NoPfc skips them all.
    /// </summary>
    internal enum PfcState
    {
        /// <summary>
        /// No pfc is used
        /// </summary>
        NoPfc,
        /// <summary>
        /// PFC is running and identifying cable id and communicating with vehicle
        /// </summary>
        PfcRunning,
        /// <summary>
        /// PFC completed and is waiting until cable gets connected in vehicle
        /// </summary>
        WaitingForCableInCar,
        /// <summary>
        /// PFC completed and cable is now in car, but waiting for car to specify it wants to start charging. This state is not applicable if cable is internal
        /// </summary>
        WaitingForCarToStart,
        /// <summary>
        /// Charging has started
        /// </summary>
        ChargingStarted,
    }
}
