/*
 * Tests settings file versioning and defaults. Manager wraps SettingsManagerBase with a converter
 * configured for version 3, prefix "Test" and one task that renames OldSize to Size. A v1 file
 * must convert on read. A read-only manager must not write the converted file, while a writable
 * one writes it as Test_FooSettings_v3.json. A later Save and Read must see the new values. A
 * missing file yields the factory default from Read. SettingsProviderLogic instead throws until
 * something has been saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Settings;

namespace Common.Tests
{
    public class SettingsManagerTests : IDisposable
    {
        /// <summary>
        /// A GUID makes the folder unique to each test instance, so the tests never share files;
        /// Dispose deletes it afterwards.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "common-tests-" + Guid.NewGuid());

        public class FooSettings
        {
            public int Size { get; set; } = 1;
            public string Name { get; set; } = "default";
        }

        private class RenameTask : IConversionTask
        {
            public string SettingsType => "FooSettings";
            /// <summary>
            /// The only task outputs version 2, yet the configured latest is 3, and the test
            /// expects the v1 file to end up written as v3.
            /// </summary>
            public int OutputVersion => 2;
            public string Convert(string oldSettings)
            {
                var json = JObject.Parse(oldSettings);
                // Moves the value, e.g. {"OldSize": 5, "Name": "old"} becomes {"Name": "old",
                // "Size": 5}; a missing OldSize would give Size a null token.
                json["Size"] = json["OldSize"];
                json.Remove("OldSize");
                return json.ToString();
            }
        }

        private class Manager : SettingsManagerBase
        {
            public Manager(bool readOnly) : base(new SettingsConverter(
                new SettingsConverterConfiguration(3, readOnly, "Test", new List<IConversionTask> { new RenameTask() })))
            {
            }

            /// <summary>
            /// The lambda supplies the result when no settings file exists, which the second test
            /// sees as Name "factory".
            /// </summary>
            public FooSettings ReadFoo() => Read(_dirOf, () => new FooSettings { Name = "factory" });
            public void SaveFoo(FooSettings foo) => Save(foo, _dirOf);
            /// <summary>
            /// Set through the object initializer after construction, so it must be assigned before
            /// ReadFoo or SaveFoo is called.
            /// </summary>
            public string _dirOf;
        }

        public void Dispose()
        {
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void OlderFileIsConvertedAndWrittenAsLatest()
        {
            Directory.CreateDirectory(_dir);
            // The file name follows prefix_type_vN; this one is version 1 and still uses the old
            // OldSize key.
            File.WriteAllText(Path.Combine(_dir, "Test_FooSettings_v1.json"), "{\"OldSize\": 5, \"Name\": \"old\"}");

            var readOnly = new Manager(true) { _dirOf = _dir }.ReadFoo();
            Assert.Equal(5, readOnly.Size);
            // The read-only manager returns converted values but leaves the directory without a v3
            // file.
            Assert.False(File.Exists(Path.Combine(_dir, "Test_FooSettings_v3.json")));

            var manager = new Manager(false) { _dirOf = _dir };
            Assert.Equal(5, manager.ReadFoo().Size);
            Assert.True(File.Exists(Path.Combine(_dir, "Test_FooSettings_v3.json")));

            manager.SaveFoo(new FooSettings { Size = 9, Name = "new" });
            var again = manager.ReadFoo();
            Assert.Equal(9, again.Size);
            Assert.Equal("new", again.Name);
        }

        [Fact]
        public void MissingFileGivesDefaultAndProviderThrows()
        {
            // The directory was never created in this test, so Read falls back to the factory
            // lambda.
            Assert.Equal("factory", new Manager(false) { _dirOf = _dir }.ReadFoo().Name);

            var provider = new SettingsProviderLogic<FooSettings>(Path.Combine(_dir, "Foo.json"));
            // Unlike Read above, the provider throws FileNotFoundException when its file is absent
            // instead of returning a default.
            Assert.Throws<FileNotFoundException>(() => provider.Settings);
            provider.Save(new FooSettings { Size = 3 });
            // A new provider on the same path reads Size 3 from the saved file rather than from
            // the first provider's memory.
            Assert.Equal(3, new SettingsProviderLogic<FooSettings>(provider.FilePath).Settings.Size);
        }
    }
}
