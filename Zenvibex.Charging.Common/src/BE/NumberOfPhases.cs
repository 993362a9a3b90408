namespace Zenvibex.Charging.Common.BE
{
    public enum NumberOfPhases
    {
        /// <summary>
        /// Each value equals its phase count, so a cast to int gives the number.
        /// </summary>
        One = 1,
        Two,
        Three,

        // Other names for the members above.
        OnePhase = One
    }
}
