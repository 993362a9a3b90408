namespace Zenvibex.Charging.Common.BE
{
    /// <summary>
    /// Where a database lives, the embedded script that creates it and the version it should have.
    /// </summary>
    public struct DatabaseSettings
    {
        public DatabaseSettings(string initScript, string path, int databaseVersion)
        {
            InitScript = initScript;
            Path = path;
            DatabaseVersion = databaseVersion;
        }

        public string InitScript { get; }
        public string Path { get; }
        public int DatabaseVersion { get; }
    }
}
