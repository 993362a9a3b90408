using System.Reflection;

namespace Zenvibex.Charging.Common
{
    /// <summary>
    /// One VersionLoggerService per process, named after the entry assembly.
    /// </summary>
    public static class VersionLoggerServiceProvider
    {
        private static readonly object _lock = new object();
        private static IVersionLoggerService _instance;

        public static IVersionLoggerService GetInstance()
        {
            lock (_lock)
            {
                return _instance ??= new VersionLoggerService(Assembly.GetEntryAssembly()?.GetName().Name);
            }
        }
    }
}
