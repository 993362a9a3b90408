namespace Zenvibex.Charging.ChargePoint.Comm.OcppWebSockets
{
    /// <summary>
    /// OCPP 1.6 actions. ToString() is the action name put on the wire, so each member is spelled
    /// as OCPP-J spells the action.
    /// </summary>
    public enum OcppAction
    {
        // CP -> CS
        Authorize,
        BootNotification,
        DataTransfer,
        DiagnosticsStatusNotification,
        FirmwareStatusNotification,
        Heartbeat,
        MeterValues,
        StartTransaction,
        StatusNotification,
        StopTransaction,

        // CS -> CP (DataTransfer goes both ways)
        CancelReservation,
        ChangeAvailability,
        ChangeConfiguration,
        ClearCache,
        ClearChargingProfile,
        GetCompositeSchedule,
        GetConfiguration,
        GetDiagnostics,
        GetLocalListVersion,
        RemoteStartTransaction,
        RemoteStopTransaction,
        ReserveNow,
        Reset,
        SendLocalList,
        SetChargingProfile,
        TriggerMessage,
        UnlockConnector,
        UpdateFirmware
    }
}
