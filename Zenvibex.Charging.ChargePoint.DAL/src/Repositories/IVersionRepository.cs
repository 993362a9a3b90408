namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    /// <summary>
    /// Database interface for storing settings about the database.
    /// </summary>
    public interface IVersionRepository
    {
        /// <summary>
        /// Check whether the database tables exists.
        /// </summary>
        bool TableExists();

        /// <summary>
        /// Retrieves the stored version of the database.
        /// </summary>
        /// <returns>The version number that has been previously stored.</returns>
        int Get();

        /// <summary>
        /// Stored a version number for the database.
        /// </summary>
        void Set(int version);

        /// <summary>
        /// Initializes the version table and insert the first version number for the database.
        /// </summary>
        /// <param name="version">The version number that the database has.</param>
        void CreateVersionTable(int version);
    }
}
