/*
 * Caches the charge point settings for the GUI, reading them on first access through a settings
 * manager together with a hardware model name taken from the device driver's sysfs entry. Tests
 * can inject settings or a manager, and Reset drops the cache so the next access reads again.
 */
using System;
using System.IO;
using System.Linq;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.Gui.Presenter
{
    public class GuiSettingsProvider
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        private static readonly object _lockThis = new();
        private static IChargePointSettingsManager _manager = CreateSettingsManager();
        private static ChargePointSettings _settings;
        private static string _model;
        private const string SysfsRootPath = "/sys/bus/spi/drivers/iec-cc/";

        private static IChargePointSettingsManager CreateSettingsManager()
        {
            var converter = ChargePoint.Settings.Converters.OperationsSettingsConverterFactory.Create(true);

            return new ChargePointSettingsManager(converter);
        }

        public static ChargePointSettings Settings
        {
            get
            {
                if (_settings == null)
                {
                    lock (_lockThis)
                    {
                        if (_settings == null)
                        {
                            _log.Debug("Settings reading " + Utils.GetCallStack());
                            try
                            {
                                // Reads model_name from the first spi* directory under the driver
                                // path; any failure, such as no such directory, is ignored and
                                // leaves _model unchanged (null on first read) for ReadSettings.
                                _model = File.ReadAllText(Directory.EnumerateDirectories(SysfsRootPath, "spi*").First() + "/info/model_name").Trim().Replace("\n", "");
                            }catch
                            {}
                            _settings = ReadSettings();
                        }
                    }
                }

                return _settings;
            }
        }

        public static void SetTestSettings(ChargePointSettings settings)
        {
            lock (_lockThis)
            {
                // Settings set here are returned by later reads without touching the manager or
                // the model file.
                _settings = settings;
            }
        }

         public static void SetTestManager(IChargePointSettingsManager manager)
         {
             lock (_lockThis)
             {
                _manager = manager;
             }
         }

         public static void Reset()
         {
             lock (_lockThis)
             {
                 // The cached model name is kept; only the settings and the manager are replaced.
                 _settings = null;
                 _manager = CreateSettingsManager();
             }
         }

        public static ChargePointSettings ReadSettings(string dir = "config/zenvibex")
        {
            IChargePointSettingsManager im;
            lock (_lockThis)
            {
                // Only the manager reference is taken under the lock; the read itself runs outside
                // it.
                im = _manager;
            }

            return im.ReadSettings(dir, _model);
        }
    }
}
