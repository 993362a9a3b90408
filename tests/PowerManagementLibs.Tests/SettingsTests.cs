/*
 * Reads and writes the power-management settings files in temp folders through the provider:
 * missing files fall back to defaults, ForceSaveAll writes one file per section, and old or
 * invalid content is converted on read. Each test uses its own directory, so no files are shared
 * between tests.
 */
using System.IO;
using Xunit;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace PowerManagementLibs.Tests
{
    /// <summary>The PM settings files in a directory: defaults, save and read, old-version conversion.</summary>
    public class SettingsTests
    {
        private static string NewDir() => Directory.CreateTempSubdirectory("pmsettings").FullName;

        [Fact]
        public void MissingFilesGiveDefaults_AndSavedSectionsReadBack()
        {
            var dir = NewDir();
            var settings = PowerManagementSettingsProvider.ReadSettings(dir);
            // These defaults come back when the folder is empty.
            Assert.Equal(37931, settings.Comm.MasterSocket.Port);
            Assert.Equal(SolverType.CoinOrCbc, settings.Solver.Type);
            Assert.Equal("UTC", settings.Time.TimeZoneRegion);

            settings.Comm.Identity = "Master2";
            settings.Cluster.IsEnabled = true;
            PowerManagementSettingsProvider.ForceSaveAll(settings, dir);

            // Eight section files are written, and the Comm section lands in a v7 file name.
            Assert.Equal(8, Directory.GetFiles(dir).Length);
            Assert.True(File.Exists(Path.Combine(dir, "PowerManagement_CommSettings_v7.json")));
            var read = PowerManagementSettingsProvider.ReadSettings(dir);
            Assert.Equal("Master2", read.Comm.Identity);
            Assert.True(read.Cluster.IsEnabled);
        }

        [Fact]
        public void OldFileIsConverted_AndUnknownTimeZoneIsResetToUtc()
        {
            var dir = NewDir();
            // The folder holds only a v5 limits file with partial content, plus a time file naming
            // a region that does not exist.
            File.WriteAllText(Path.Combine(dir, "PowerManagement_BuildingPowerSupplyLimits_v5.json"),
                "{ \"MaxBuildingCurrentL1\": 25, \"LoadGuard\": { \"IsInstalled\": true } }");
            File.WriteAllText(Path.Combine(dir, "PowerManagement_TimeSettings_v7.json"), "{ \"TimeZoneRegion\": \"Mars/Olympus\" }");

            var settings = PowerManagementSettingsProvider.ReadSettings(dir);

            var limits = settings.BuildingPowerSupplyLimits;
            Assert.Equal(25, limits.MaxBuildingCurrentL1);
            Assert.True(limits.LoadGuard.IsInstalled);
            // Fields the v5 file lacks take defaults: the load-guard type and four counter inputs.
            Assert.Equal(LoadGuardType.Zenvibex, limits.LoadGuard.LoadGuardType);
            Assert.Equal(4, limits.LoadGuard.CounterData.Inputs.Count);
            // Reading writes the converted section to a v7 file under the new section name.
            Assert.True(File.Exists(Path.Combine(dir, "PowerManagement_BuildingPowerSupplyLimitsSettings_v7.json")));
            Assert.Equal("UTC", settings.Time.TimeZoneRegion);
            Assert.Equal("UTC", PowerManagementSettingsProvider.ReadSettings(dir).Time.TimeZoneRegion);
        }
    }
}
