namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    /// <summary>
    /// Enumerates all supported EVSE -> CSMS calls.
    /// </summary>
    public enum CentralSystemCallType
    {
        /// <summary>
        /// Implicit values run from 0 in this order; inserting a member shifts later ones.
        /// </summary>
        Authorize,
        BootNotification,
        DataTransfer,
        DiagnosticsStatusNotification,
        FirmwareStatusNotification,
        MeterValues,
        StartTransaction,
        StatusNotification,
        StopTransaction
    }
}
