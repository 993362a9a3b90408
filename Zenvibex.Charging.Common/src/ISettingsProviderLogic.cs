namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// Provides settings of type T stored at FilePath.
    /// </summary>
    public interface ISettingsProviderLogic<T>
    {
        string FilePath { get; }

        /// <summary>
        /// Settings are treated as readonly and only for reading.
        /// So it is really not supposed to modified since it's shared between instances.
        /// </summary>
        T Settings { get; }

        /// <summary>
        /// Settings is shared between instances, so pass a new object here instead of changing
        /// Settings.
        /// </summary>
        void Save(T settings);
        void SetTestSettings(T settings);
    }
}
