/*
 * Contract for collecting component versions and uptime, and either logging them or returning
 * them.
 */
using System;

namespace Zenvibex.Charging.Common
{
    public interface IVersionLoggerService
    {
        void Start();
        void Stop();

        void LogVersions();
        string GetVersions();

        void LogUptime();
        TimeSpan GetUptime();

        void AddComponent(string componentName, string version);
    }
}
