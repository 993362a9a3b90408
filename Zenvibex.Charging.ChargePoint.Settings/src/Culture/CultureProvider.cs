/*
 * Loads cultures from JSON files and keeps a process-wide cache plus the currently selected
 * culture, both guarded by _cultureLock. The cache is filled on first use from the names in the
 * GUI settings, in their order, and the GUI indices passed to Get and Set index that same name
 * list. Each name resolves to a file in the dynamic folder if one exists, otherwise to one in the
 * prefab folder. Save and Delete touch only the dynamic folder, and the cache stays as it is until
 * Reset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Settings.Culture
{
    public static class CultureProvider
    {
        /// <summary>
        /// Both paths are relative, so they resolve against the process's current working
        /// directory.
        /// </summary>
        private const string CulturePrefabPath = "app/share/zenvibex/cultures";
        private const string CultureDynamicPath = "state/zenvibex/Cultures";

        private static readonly Regex FilePattern = new Regex(@"^((.+-[^@]+)(@.*)?)\.json$", RegexOptions.Compiled);
        private static readonly Culture FallbackCulture = new Culture
        {
            Id = "en-GB@internal",
            Format = System.Globalization.CultureInfo.InvariantCulture,
            Messages = new CultureMessages()
        };

        private static readonly ILogger _log = LoggerFactory.CreateLogger();
        private static readonly object _cultureLock = new();
        private static readonly List<Culture> _cultures = new List<Culture>();
        private static Culture _currentCulture = FallbackCulture;
        private static bool _isInitialised;

        public static Culture Current
        {
            get
            {
                lock (_cultureLock)
                {
                    EnsureInitialized();

                    return _currentCulture ?? FallbackCulture;
                }
            }
        }

        public static Culture Get(int guiIndex)
        {
            var cultures = ChargePointSettingsProvider.Settings.Gui.Cultures;

            if (guiIndex < 0 || cultures.Length <= guiIndex)
                return null;

            var cultureName = cultures[guiIndex];

            EnsureInitialized();

            // Returns null for a configured name that failed to load, just as for an index outside
            // the list.
            return _cultures.FirstOrDefault(c => c.Id == cultureName);
        }

        /// <summary>
        /// Reads both folders on every call without touching the cache. Dynamic files come first,
        /// and a name already seen is skipped. A missing folder or an unreadable file throws out of
        /// List.
        /// </summary>
        public static IList<Culture> List()
        {
            var cultures = new List<Culture>();
            var prefab = Directory.GetFiles(CulturePrefabPath);
            var dynamic = Directory.GetFiles(CultureDynamicPath);
            Array.Sort(prefab);
            Array.Sort(dynamic);
            foreach (var file in dynamic.Concat(prefab))
            {
                var info = new FileInfo(file);
                var fileName = info.Name;
                var match = FilePattern.Match(fileName);
                if (match.Success && match.Groups.Count >= 3)
                {
                    var name = match.Groups[1].Value;

                    if (!cultures.Any(c => c.Id == name))
                    {
                        var culture = LoadCulture(name);
                        cultures.Add(culture);
                    }
                }
            }

            return cultures;
        }

        public static void Save(Culture culture)
        {
            var description = CultureDescription.FromCulture(culture);
            // Writes only the separators and the messages. From then on LoadCulture prefers this
            // file for that Id.
            JsonHelper.WriteToFile(Path.Combine(CultureDynamicPath, culture.Id + ".json"), description);
        }

        /// <summary>
        /// Default culture dumps to the specified dir
        /// </summary>
        public static void DumpFallbackCulture(string dir)
        {
            var description = CultureDescription.FromCulture(FallbackCulture);
            JsonHelper.WriteToFile(Path.Combine(dir, FallbackCulture.Id + ".json"), description);
        }

        public static void Delete(string id)
        {
            var path = Path.Combine(CultureDynamicPath, id + ".json");
            try
            {
                // Errors are ignored. Once the file is gone, the name loads from the prefab folder
                // again.
                File.Delete(path);
            }
            catch { }
        }

        public static void Set(int guiIndex)
        {
            var guiCultures = ChargePointSettingsProvider.Settings.Gui.Cultures;

            if (guiIndex < 0 || guiCultures.Length <= guiIndex)
                return;

            lock (_cultureLock)
            {
                EnsureInitialized();

                var nextCulture = _cultures.FirstOrDefault(c => c.Id == guiCultures[guiIndex]);
                // A name that did not load leaves the current culture unchanged.
                if (nextCulture == null)
                    return;

                _currentCulture = nextCulture;
            }
        }

        /// <summary>
        /// Does not mark the cache as initialised, so call it after first use, or the next
        /// initialisation clears the entry. Lookups compare Culture.Id, so culture.Id must equal
        /// name to be found.
        /// </summary>
        public static void SetForTest(string name, Culture culture)
        {
            lock (_cultureLock)
            {
                _cultures.RemoveAll(c => c.Id == name);
                _cultures.Add(culture);
            }
        }

        public static void Reset()
        {
            lock (_cultureLock)
            {
                _cultures.Clear();
                // The current culture is kept until the next access reloads the cache and resets
                // it to the first loaded culture.
                _isInitialised = false;
            }
        }

        private static void EnsureInitialized()
        {
            if (_isInitialised) return;

            lock (_cultureLock)
            {
                // Checked again under the lock so that concurrent first callers load only once.
                if (_isInitialised) return;

                var guiSettings = ChargePointSettingsProvider.Settings.Gui;

                _cultures.Clear();
                _currentCulture = FallbackCulture;

                // A culture that fails to load is logged and left out, but Get and Set still take
                // names by index from the settings list. With Cultures [de-DE, fr-FR] and fr-FR
                // failing, Get(1) returns null and Set(1) does nothing.
                foreach (var name in guiSettings.Cultures)
                {
                    try
                    {
                        var culture = LoadCulture(name);
                        _cultures.Add(culture);
                    }
                    catch (Exception e)
                    {
                        _log.Warn(e, "Cannot load culture {0}", name);
                    }
                }

                // Adding the fallback keeps _cultures non-empty, so _cultures[0] below always
                // exists.
                if (_cultures.Count == 0)
                    _cultures.Add(FallbackCulture);

                _currentCulture = _cultures[0];
                _isInitialised = true;
            }
        }

        private static Culture LoadCulture(string name)
        {

            var prefabFile = Path.Combine(CulturePrefabPath, name + ".json");
            var dynamicFile = Path.Combine(CultureDynamicPath, name + ".json");

            // A dynamic file overrides the prefab file of the same name.
            var sourceFile = File.Exists(dynamicFile) ? dynamicFile : prefabFile;

            var description = JsonHelper.ReadFromFile<CultureDescription>(sourceFile);
            return description.ToCulture(name);
        }
    }
}
