namespace Zenvibex.Charging.Common.BE
{
    public enum OrderDirection
    {
        /// <summary>
        /// Ascending is zero, so it is the default direction.
        /// </summary>
        Ascending = 0,
        Descending = 1,

        // Other names for the members above.
        DESC = Descending,
        DESCENDING = Descending
    }
}
