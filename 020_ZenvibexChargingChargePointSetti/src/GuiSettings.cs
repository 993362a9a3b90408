namespace Zenvibex.Charging.ChargePoint.Settings
{
    public enum GuiFlavour
    {
        /// <summary>
        /// The default value (0) is SingleSocketPrivate.
        /// </summary>
        SingleSocketPrivate,
        SingleSocketPublic,
        DualSocket,
        Demo,
        Quarito
    }


    public enum ParkingSensorType
    {
        None, 
        BuiltInCamera, 
        CurrentLoopUnderParkingLot
    }

    public struct LocalisedTextItem
    {
        public string Culture;
        public string Text;
    }

    public struct PricingItem
    {
        public LocalisedTextItem[] Name;
        public string Unit;
        public decimal RateWithVAT;
    }
}
