/*
 * Tests reading and saving charge point settings as versioned JSON files in config/zenvibex under
 * a temporary working directory, using a manager built from the operations converter factory. The
 * first test saves the defaults and reads changes back. The second reads a folder that holds only
 * older-version files, so they must be converted. The third checks repairs made on read: the EVSE
 * count follows the static charge point model, and an unknown time zone becomes UTC.
 */
using System.IO;
using System.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Settings.Tests
{
    [Collection("cwd")]
    public class SettingsManagerTests
    {
        [Fact]
        public void DefaultsAreSavedAsVersionedFilesAndChangesReadBack()
        {
            using var cwd = new TempCwd();
            // The model is static state read by the manager, so it is set before every read; the
            // cwd collection keeps these tests from running in parallel.
            ChargePointModelProvider.Model = ChargePointModel.G7;
            var manager = TempCwd.Manager();
            // Files are named by section and version, such as Operations_GuiSettings_v9.json for
            // the Gui section.
            manager.ForceSaveAll(new ChargePointSettings(), TempCwd.Dir);
            Assert.True(File.Exists(Path.Combine(TempCwd.Dir, "Operations_GuiSettings_v9.json")));

            var settings = manager.ReadSettings(TempCwd.Dir, null);
            settings.Gui.ChargePointFriendlyCode = "42";
            settings.Evses[0].Connectors[0].CustomMaxCurrent = 16;
            manager.Save(settings, TempCwd.Dir, null);

            var read = manager.ReadSettings(TempCwd.Dir, null);
            Assert.Equal("42", read.Gui.ChargePointFriendlyCode);
            // The connector at Evses[0].Connectors[0] is the one with id 1; the culture shows that
            // the untouched default en-GB survives the save and read.
            Assert.Equal(16, read.Evses.GetConnectorById(1).CustomMaxCurrent);
            Assert.Equal("en-GB", read.Gui.Cultures[0]);
        }

        [Fact]
        public void OldVersionFilesAreConvertedByTheTasks()
        {
            using var cwd = new TempCwd();
            ChargePointModelProvider.Model = ChargePointModel.G7;
            // Only a v6 Dal file and a v1 Evses file exist, so reading has to pass them through
            // the conversion tasks.
            File.WriteAllText(Path.Combine(TempCwd.Dir, "Operations_DalSettings_v6.json"), "{\"MaxChargingSessions\":100}");
            File.WriteAllText(Path.Combine(TempCwd.Dir, "Operations_EvsesSettings_v1.json"),
                "[{\"EvseId\":1,\"Connectors\":[{\"ConnectorId\":1,\"HardwareMaxCurrent\":16,\"CustomMaxPowerKW\":11}]}]");

            var settings = TempCwd.Manager().ReadSettings(TempCwd.Dir, null);

            // The conversion raises MaxChargingSessions from 100 to 5000 and adds MaxPowerSamples
            // of 10000. The connector gets a CustomMaxCurrent of 16, and the EVSE gains
            // overcurrent entries with software protection off and no leakage device.
            Assert.Equal(5000, settings.Dal.MaxChargingSessions);
            Assert.Equal(10000, settings.Dal.MaxPowerSamples);
            var evse = settings.Evses.Single();
            Assert.Equal(16, evse.Connectors[0].CustomMaxCurrent);
            Assert.False(evse.SWOvercurrentProtectionEnabled);
            Assert.NotEmpty(evse.Overcurrent);
            Assert.Equal(LeakageDevice.NoLeakageDevice, evse.LeakageDevice);
        }

        [Fact]
        public void ReadRepairsEvseCountAndTimeZone()
        {
            using var cwd = new TempCwd();
            // Under G6P the read gives connectors 1 and 2, with connector 2 on EVSE 2, and the
            // unknown zone id comes back as UTC.
            ChargePointModelProvider.Model = ChargePointModel.G6P;
            var manager = TempCwd.Manager();
            var settings = new ChargePointSettings();
            settings.Time.TimeZoneRegion = "Mars/Olympus_Mons";
            manager.ForceSaveAll(settings, TempCwd.Dir);

            var read = manager.ReadSettings(TempCwd.Dir, null);
            Assert.Equal(new[] { 1, 2 }, read.Evses.GetConnectorsIds());
            Assert.Equal(2, read.Evses.GetEvseByConnectorId(2).EvseId);
            Assert.Equal("UTC", read.Time.TimeZoneRegion);

            // Switching to G7 on the same files gives one EVSE, and the time file on disk now
            // holds UTC, so the repaired zone was written back.
            ChargePointModelProvider.Model = ChargePointModel.G7;
            read = manager.ReadSettings(TempCwd.Dir, null);
            Assert.Single(read.Evses);
            Assert.Contains("UTC", File.ReadAllText(Path.Combine(TempCwd.Dir, "Operations_TimeSettings_v9.json")));
        }
    }
}
