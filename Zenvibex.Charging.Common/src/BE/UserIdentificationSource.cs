namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Starts at 1, so zero names no source; the value records which party validated the identity.
    /// </summary>
    public enum UserIdentificationSource
    {
        /// <summary>
        /// The charger itself duly validated the user's identity 
        /// through a card reader or local pin-keypad
        /// </summary>
        ChargerLocal = 1,

        /// <summary>
        /// Backend validated the user's identity against the list sent by it
        /// </summary>
        OcppAuthList,

        /// <summary>
        /// Backend validated the user's identity against its cache
        /// </summary>
        OcppCache,
        RemoteStartList,

        // Other names for the members above.
        Local = ChargerLocal,
        LocalList = OcppAuthList,
        Cache = OcppCache
    }
}
