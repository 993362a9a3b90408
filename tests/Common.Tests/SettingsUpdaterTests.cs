using System;
using System.Collections.Generic;
using Xunit;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;

namespace Common.Tests
{
    public class SettingsUpdaterTests
    {
        public enum Mode { Off, On }

        public class Item
        {
            [IntRange(1, 10)] public int Level { get; set; } = 1;
        }

        public class Root
        {
            [RestartRequired, IPRange] public string Address { get; set; } = "10.0.0.1";
            [Readonly] public int Serial { get; set; } = 7;
            [Obfuscate] public string Password { get; set; } = "secret";
            [EnumRange] public Mode Mode { get; set; }
            [TimeSpanRange(60, 3600)] public TimeSpan Interval { get; set; } = TimeSpan.FromMinutes(5);
            [SemicontTimeSpan(0, 5, 3600)] public TimeSpan Delay { get; set; } = TimeSpan.FromSeconds(10);
            /// <summary>
            /// Carries no attribute, so any int is accepted, and the nullable type must still be
            /// set.
            /// </summary>
            public int? Fallback { get; set; }
            /// <summary>
            /// Two items, so index 1 used by the range test exists.
            /// </summary>
            public List<Item> Items { get; set; } = new List<Item> { new Item(), new Item() };
        }

        [Fact]
        public void GetAndUpdateFollowTheAttributes()
        {
            var root = new Root();
            var updater = new SettingsUpdater(root);

            // The mask has a fixed length of twenty asterisks, not one per letter of "secret".
            Assert.Equal("********************", updater.Get("Password").Value);
            Assert.True(updater.Get("Serial").IsReadonly);
            // A valid address is stored, but RestartRequired makes the result RestartRequired
            // instead of Success.
            Assert.Equal(SettingsUpdaterResult.RestartRequired, updater.Update("Address", "192.168.1.2"));
            // Only three octets, so IPRange rejects it and LastError.Type names the check as
            // "IpRange".
            Assert.Equal(SettingsUpdaterResult.Error, updater.Update("Address", "192.168.1"));
            Assert.Equal("IpRange", updater.LastError.Type);
            Assert.Equal(SettingsUpdaterResult.Readonly, updater.Update("Serial", "8"));
            Assert.Equal(SettingsUpdaterResult.Success, updater.Update("Mode", "On"));
            // Writing the value the property already holds gives NoChange rather than Success.
            Assert.Equal(SettingsUpdaterResult.NoChange, updater.Update("Mode", "On"));
            Assert.Equal(SettingsUpdaterResult.NotFound, updater.Update("Missing", "1"));
            Assert.Equal(Mode.On, root.Mode);
        }

        [Fact]
        public void RangesAreCheckedAndReported()
        {
            var root = new Root();
            var updater = new SettingsUpdater(root);

            // %5B and %5D are the URL encodings of [ and ], so this path is Items[1].Level and
            // sets the second item.
            Assert.Equal(SettingsUpdaterResult.Success, updater.Update("Items%5B1%5D.Level", "10"));
            Assert.Equal(10, root.Items[1].Level);
            // 11 exceeds IntRange(1, 10); the error reports the upper bound as the string "10".
            Assert.Equal(SettingsUpdaterResult.Error, updater.Update("Items[0].Level", "11"));
            Assert.Equal("10", updater.LastError.Max);
            // 30 falls below the 60 lower bound, and LastError.Min reports "60".
            Assert.Equal(SettingsUpdaterResult.Error, updater.Update("Interval", "30"));
            Assert.Equal("60", updater.LastError.Min);
            Assert.Equal(SettingsUpdaterResult.Success, updater.Update("Delay", "0"));
            // 0 is accepted but 3 is not, and LastError.AlsoAllowed names "0" as the extra value
            // outside the range.
            Assert.Equal(SettingsUpdaterResult.Error, updater.Update("Delay", "3"));
            Assert.Equal("0", updater.LastError.AlsoAllowed);
            Assert.Equal(SettingsUpdaterResult.Success, updater.Update("Fallback", "16"));
            Assert.Equal(16, root.Fallback);
        }
    }
}
