/*
 * Tests setting, reading and listing settings by dotted keys with indexers, such as
 * Evses[0].Connectors[0].ConnectorId, on a tree built by Tree with one EVSE and a secret
 * authorization key. Update returns a result for each call and keeps the last range failure in
 * LastError; it refuses read-only and unknown keys. Secret values come back masked from Get, from
 * SettingsLister and in the descriptions file.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;

namespace Settings.Tests
{
    public class SettingsUpdaterTests
    {
        private static ChargePointSettings Tree()
        {
            var settings = new ChargePointSettings();
            // As the later asserts show, this EVSE's first connector has id 1 and a
            // HardwareMaxCurrent of 32.
            settings.Evses.Add(new EvseSettings(1, null));
            settings.CentralSystem.Client.AuthorizationKey = "secret";
            return settings;
        }

        [Fact]
        public void UpdatesAreCheckedAndAnsweredInOcppNames()
        {
            var settings = Tree();
            var updater = new ChargePointSettingsUpdater(settings, null);

            // A changed value of a restart-bound key answers RebootRequired, while setting the
            // same value 5 again answers Accepted.
            Assert.Equal(SettingsUpdaterResult.RebootRequired, updater.Update("CentralSystem.Client.NumRetries", "5"));
            Assert.Equal(5, settings.CentralSystem.Client.NumRetries);
            Assert.Equal(SettingsUpdaterResult.Accepted, updater.Update("CentralSystem.Client.NumRetries", "5"));

            // 50 is outside 1..10, so it is refused and LastError gives both bounds as strings.
            Assert.Equal(SettingsUpdaterResult.Error, updater.Update("CentralSystem.Client.NumRetries", "50"));
            Assert.Equal("1", updater.LastError.Min);
            Assert.Equal("10", updater.LastError.Max);

            // A read-only key answers ReadOnly and keeps its value of 32; a key missing from the
            // tree answers UnknownKey.
            Assert.Equal(SettingsUpdaterResult.ReadOnly, updater.Update("Evses[0].Connectors[0].HardwareMaxCurrent", "63"));
            Assert.Equal(32, settings.Evses[0].Connectors[0].HardwareMaxCurrent);
            Assert.Equal(SettingsUpdaterResult.UnknownKey, updater.Update("CentralSystem.NoSuchKey", "1"));
        }

        [Fact]
        public void SecretsAreMaskedOnGetAndInLists()
        {
            var settings = Tree();
            // The stored secret is read back as twenty asterisks.
            Assert.Equal("********************", new ChargePointSettingsUpdater(settings, null).Get("CentralSystem.Client.AuthorizationKey").Value);

            var list = new List<ConfigurationSetting>();
            // The walk starts from the empty prefix and appends one entry per setting, with its
            // full indexed key, its value and its read-only flag.
            SettingsLister.GetPropertyValues(list, settings, "");
            Assert.Equal("********************", list.Find(s => s.Key == "CentralSystem.Client.AuthorizationKey").Value);
            var connectorId = list.Find(s => s.Key == "Evses[0].Connectors[0].ConnectorId");
            Assert.True(connectorId.IsReadonly);
            Assert.Equal("1", connectorId.Value);
        }

        [Fact]
        public void DescriptionsFileListsTypeRangeAndRestart()
        {
            var path = Path.GetTempFileName();
            SettingsLister.SaveSettingsDescriptionsToFile(Tree(), path);
            var text = File.ReadAllText(path);
            File.Delete(path);

            // Each line reads key; type; default, then a range and a restart note where they
            // apply; an enum range lists its names separated by |.
            Assert.Contains("CentralSystem.Client.NumRetries; Int32; default: 2; range: 1..10; restart required", text);
            Assert.Contains("CentralSystem.Client.AuthorizationKey; String; default: ********************", text);
            Assert.Contains("Gui.GuiFlavour; GuiFlavour; default: SingleSocketPrivate; range: SingleSocketPrivate|", text);
        }
    }
}
