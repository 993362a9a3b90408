/*
 * Keeps settings of type T from one JSON file in a cache behind one lock. The first read of
 * Settings loads the file, Save writes the file and then replaces the cache, and SetTestSettings
 * replaces only the cache.
 */
using System.IO;

namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// Settings of type T kept in one JSON file. The file is read on first access; a missing file
    /// throws FileNotFoundException.
    /// </summary>
    public class SettingsProviderLogic<T> : ISettingsProviderLogic<T> where T : class
    {
        private readonly object _lock = new object();
        private T _settings;

        public SettingsProviderLogic(string path)
        {
            FilePath = path;
        }

        public string FilePath { get; }

        public T Settings
        {
            get
            {
                lock (_lock)
                {
                    if (_settings == null)
                    {
                        if (!File.Exists(FilePath))
                        {
                            throw new FileNotFoundException("Settings file not found", FilePath);
                        }
                        _settings = JsonHelper.ReadFromFile<T>(FilePath);
                    }
                    return _settings;
                }
            }
        }

        public void Save(T settings)
        {
            lock (_lock)
            {
                JsonHelper.WriteToFile(FilePath, settings);
                // The cache is replaced only after the write returns, so a write that throws
                // leaves the earlier settings in place.
                _settings = settings;
            }
        }

        public void SetTestSettings(T settings)
        {
            lock (_lock)
            {
                // Once a value is cached here, Settings returns it even when no file exists,
                // because the file check runs only while nothing is cached.
                _settings = settings;
            }
        }
    }
}
