/*
 * Tests the culture files. The first test requires the shipped en-GB file to hold a message for
 * every public field of CultureMessages. The second test works in a temporary working directory
 * with the shipped and saved folders created and en-GB copied in, and sets three culture ids, of
 * which only en-GB has a file. It then lists, gets, saves, switches and deletes cultures through
 * CultureProvider.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.ChargePoint.Settings.Culture;

namespace Settings.Tests
{
    [Collection("cwd")]
    public class CultureProviderTests
    {
        private const string Shipped = "app/share/zenvibex/cultures";
        private const string Saved = "state/zenvibex/Cultures";

        [Fact]
        public void ShippedCultureHoldsEveryMessage()
        {
            var file = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cultures", "en-GB.json")));
            var messages = (JObject)file["Messages"];
            // GetFields returns only public fields, so each of them must have a key of the same
            // name under Messages.
            foreach (var field in typeof(CultureMessages).GetFields())
                Assert.True(messages.ContainsKey(field.Name), field.Name);
        }

        [Fact]
        public void ListGetSetSaveAndDelete()
        {
            using var cwd = new TempCwd();
            Directory.CreateDirectory(Shipped);
            Directory.CreateDirectory(Saved);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "cultures", "en-GB.json"), Path.Combine(Shipped, "en-GB.json"));
            var settings = new ChargePointSettings();
            settings.Gui.Cultures = new[] { "en-GB", "xx-XX", "hr-HR" };
            ChargePointSettingsProvider.SetTestSettings(settings);
            CultureProvider.Reset();
            try
            {
                // Index 0 of Gui.Cultures is en-GB; after the copy is renamed hr-HR and saved,
                // Current still reads EN, so Save writes a separate culture under the new Id.
                var croatian = CultureProvider.Get(0);
                croatian.Id = "hr-HR";
                croatian.Format.NumberFormat.NumberDecimalSeparator = ",";
                croatian.Messages.LangCode = "HR";
                CultureProvider.Save(croatian);
                CultureProvider.Reset();

                // List puts the saved hr-HR before the shipped en-GB; Get(1) is null because xx-XX
                // has no file, and Set(2) selects hr-HR by its index in Gui.Cultures.
                Assert.Equal(new[] { "hr-HR", "en-GB" }, CultureProvider.List().Select(c => c.Id));
                Assert.Equal("EN", CultureProvider.Current.Messages.LangCode);
                Assert.Null(CultureProvider.Get(1));
                CultureProvider.Set(2);
                Assert.Equal("HR", CultureProvider.Current.Messages.LangCode);
                // With the comma separator saved in hr-HR, 1.5 is formatted as 1,5.
                Assert.Equal("1,5", 1.5.ToString(CultureProvider.Current.Format));

                CultureProvider.Delete("hr-HR");
                Assert.Equal(new[] { "en-GB" }, CultureProvider.List().Select(c => c.Id));
            }
            finally
            {
                // Both providers are reset so that later tests do not see these test settings or
                // cultures.
                ChargePointSettingsProvider.Reset();
                CultureProvider.Reset();
            }
        }
    }
}
