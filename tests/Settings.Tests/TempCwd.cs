using System;
using System.IO;
using Xunit;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Converters;

namespace Settings.Tests
{
    /// <summary>
    /// Runs a test in a fresh temporary current directory holding config/zenvibex.
    /// </summary>
    internal sealed class TempCwd : IDisposable
    {
        public const string Dir = "config/zenvibex";
        private readonly string _old = Directory.GetCurrentDirectory();
        public readonly string Path = Directory.CreateTempSubdirectory("settings-tests").FullName;

        public TempCwd()
        {
            Directory.SetCurrentDirectory(Path);
            Directory.CreateDirectory(Dir);
        }

        public static ChargePointSettingsManager Manager() => new(OperationsSettingsConverterFactory.Create());

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_old);
            Directory.Delete(Path, true);
        }
    }

    /// <summary>Tests that change the current directory or static providers.</summary>
    [CollectionDefinition("cwd", DisableParallelization = true)]
    public class CwdCollection
    {
    }
}
