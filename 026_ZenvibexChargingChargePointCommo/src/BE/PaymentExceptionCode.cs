namespace Zenvibex.Charging.ChargePoint.Common.BE
{
    /// <summary>
    /// Values start at 1, so 0 matches no named code.
    /// </summary>
    public enum PaymentExceptionCode
    {
        TerminalNotConnected = 1,
        TerminalConnected = 2,
        PaymentError = 3,
        CouldBeConnectionError = 4,
        ZenvibexBug = 5,
        DatabaseError = 6,
        CardNotPresented = 7,
    }
}
