namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Proposed is zero, so it is the default value.
    /// </summary>
    public enum DepartureTimeMode
    {
        Proposed,
        Selected,

        // Other names for the members above.
        Specified = Selected,
        WhenPossible = Proposed
    }
}
