using System;
using System.IO;
using Zenvibex.Charging.ChargePoint.Settings;

namespace Services.Tests
{
    /// <summary>
    /// Runs a test in a fresh temporary current directory with the charge point settings read
    /// anew there, and puts both back afterwards; tests using it are in the "core" collection.
    /// </summary>
    internal sealed class TempCwd : IDisposable
    {
        private readonly string _old = Directory.GetCurrentDirectory();

        public TempCwd()
        {
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("services-tests").FullName);
            ChargePointSettingsProvider.Reset();
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_old);
            ChargePointSettingsProvider.Reset();
        }
    }
}
