namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Chooses where charging authorization is decided: locally, by the central system, or both.
    /// </summary>
    public enum AuthorizationType
    {
        PlugAndCharge,
        ChargerWhitelistOnly,
        CentralSystemOnly,
        ChargerWhitelistAndCentralSystem
    }
}
