namespace Zenvibex.Charging.ChargePoint.EventThread.ConnectorLogic
{
    /// <summary>
    /// EVSE ids with their own Modbus register block; any other id uses the second block.
    /// </summary>
    internal static class EvseIds
    {
        public const int Evse1Id = 1;
    }
}
