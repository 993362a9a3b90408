/*
 * Identification, phase, connector and state machine enums. Several aliases reuse existing
 * members' values.
 */
namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum IdentificationType
    {
        Pin,
        Rfid,
        Nfc,
        Sms,
        Vehicle15118,
        MobileApp,
        BankCard,
        App = MobileApp,
        Barcode = MobileApp,
        Card = BankCard,
        CustomerPhone = Sms,
        /// <summary>
        /// NfcRfid equals Rfid (1), while Nfc keeps its own value 2. App and Barcode both equal
        /// MobileApp (5).
        /// </summary>
        NfcRfid = Rfid
    }
    
    public enum GridPhase
    {
        L1 = 1,
        L2 = 2,
        /// <summary>
        /// The values are distinct powers of two, so OR-ing them gives unique sums. Example: L1 |
        /// L3 = 5.
        /// </summary>
        L3 = 4
    }

    public enum ConnectorType
    {
        SocketType2 = 1,
        CableType2 = 2,
        SocketHousehold = 3,
        PermanentCable = CableType2
    }

    public enum ConnectorStateMachine
    {
        Iec61851 = 1,
        Iec15118 = 2,
        RenaultZeroReady = 3,
        SchukoMicroswitch = 4
    }
}
