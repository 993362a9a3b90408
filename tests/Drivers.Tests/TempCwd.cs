using System;
using System.IO;
using Xunit;

namespace Drivers.Tests
{
    /// <summary>
    /// Runs a test in a fresh temporary current directory; tests using it share one collection.
    /// </summary>
    internal sealed class TempCwd : IDisposable
    {
        private readonly string _old = Directory.GetCurrentDirectory();
        public readonly string Path = Directory.CreateTempSubdirectory("drivers-tests").FullName;

        public TempCwd() => Directory.SetCurrentDirectory(Path);

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_old);
            Directory.Delete(Path, true);
        }
    }

    [CollectionDefinition("cwd", DisableParallelization = true)]
    public class CwdCollection
    {
    }
}
