namespace Zenvibex.Charging.Common.BE
{
    public enum ChargingStandard
    {
        /// <summary>
        /// Zero is NotSpecified, so a default value means no standard.
        /// </summary>
        NotSpecified=0,
        IEC61851Universal,
        IEC61851ZEReady,
        IEC61851EVReady,
        IEC15118V1
    }
}
