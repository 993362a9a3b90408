namespace Zenvibex.Charging.Common.BE
{
    public enum OrderDirection
    {
        /// <summary>
        /// Ascending is zero, so it is the default direction.
        /// </summary>
        Ascending = 0,
        Descending = 1,
    }
}
