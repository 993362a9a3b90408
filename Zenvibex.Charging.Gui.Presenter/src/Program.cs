/*
 * Starts the presenter. Main parses the options, configures logging, settles the charge point
 * model, then creates the native window and runs the GUI. Run wires up the shared message queue,
 * the renderer and the communication handler. It then queues the initial boot state, starts the
 * layer manager loop on a background thread and keeps the GUI event loop on the calling thread
 * until it returns. SDL is initialized before the window exists and shut down only after the
 * window is disposed.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Fakes;
using Zenvibex.Charging.Common.Logging;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using CommandLine;
using Zenvibex.Charging.Gui.Common;

namespace Zenvibex.Charging.Gui.Presenter
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Invariant culture keeps number and date formatting independent of the device locale,
            // on this thread and on the layer manager's and the pool's.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;

            LoggerFactory.WriterType? loggingTarget = null;
            LoggingLevel? loggingLevel = null;
            ChargePointModel? forcedModel = null;

            // When parsing fails the callback never runs, and every option keeps its null default.
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(o =>
                {
                    loggingTarget = o.LogTarget;
                    loggingLevel = o.LogLevel;
                    forcedModel = o.Model;
                    if (o.UseFakeDrivers)
                        PrivilegeHelperProvider.SetForTest(new PrivilegeHelper());
                });

            // Configure logging only after arguments are parsed
            LoggerFactory.Configure("GuiPresenter", loggingLevel ?? LoggingLevel.Info, loggingTarget ?? LoggerFactory.WriterType.File);
            if (forcedModel == null)
            {
                ChargePointModelProvider.Detect();
            }
            else
            {
                ChargePointModelProvider.Model = forcedModel.Value;
            }
            ChargePointModel model = ChargePointModelProvider.Model;

            (int width, int height) = model == ChargePointModel.G7 ? (320, 240) : (800, 480);

            // The hardware file is read only for G7, because && skips it otherwise. Version 1.3 or
            // 2.0 counts as v2 and 1.2 does not, while 0.95 is also treated as v2.
            bool isG7v2 = model == ChargePointModel.G7
                          && ParseHardwareVersion(out var major, out var minor) && (major > 1 || major == 1 && minor >= 3 || major == 0 && minor == 95);

            Window.InitSdl();
            Backlight.SetOn();

            // Disposing the window destroys the native window before QuitSdl runs.
            using (Window window = new Window(width, height, RendererConfig.Default(model, isG7v2))) {
                Run(window, model);
            }

            Window.QuitSdl();
        }

        private static void Run(IWindow window, ChargePointModel model)
        {
          BlockingCollection<UiMessage> uiMessages = UiMessageQueueProvider.Instance;

          GuiThreadWorker guiThreadWorker = new GuiThreadWorker(window, uiMessages);

          RendererProvider.CreateFrom(guiThreadWorker, model);

          // The boot state is queued before the layer manager thread exists, and the queue holds
          // it until that loop starts consuming.
          uiMessages.Add(new AppStateChange()
          {
            AppId = AppId.System,
            Level = (UiLevel) Zenvibex.Charging.Gui.Common.AppState.SystemBootStart,
            StateName = "BootController"
          });

          CommHandler commHandler = CommHandlerProvider.Instance;

          // On its own thread, the layer manager fetches the same renderer, queue and comm handler
          // from their providers.
          ThreadCreatorProvider.GetThreadCreator().StartBackgroundThread("LayerMgr", delegate
          {
            LayerManager layerManager = new LayerManager(RendererProvider.Get(), UiMessageQueueProvider.Instance, CommHandlerProvider.Instance);
            layerManager.ProcessUiMessages();
          });

          // Blocks in the GUI event loop, so the comm handler is stopped only after that loop
          // ends.
          guiThreadWorker.ProcessGuiEvents();

          // stop connection before destructor is called
          commHandler?.Stop();
        }

        /// <summary>
        /// Reads the driver's hardware version file, which must hold exactly "major.minor". For
        /// example, "1.3\n" gives major 1, minor 3 and true. A missing or unreadable file, any
        /// other number of parts, or non-numeric parts return false.
        /// </summary>
        private static bool ParseHardwareVersion(out int major, out int minor)
        {
            major = minor = 0;
            string version;
            try
            {
                version = File.ReadAllText("/sys/bus/spi/drivers/iec-cc/spi0.1/info/hw_version");
            }
            catch (Exception)
            {
                return false;
            }
            string[] split = version.Trim().Split('.');
            if (split.Length != 2)
                return false;
            // On false the out values may hold partial results. Main only reads them when this
            // returns true.
            return Int32.TryParse(split[0], out major) && Int32.TryParse(split[1], out minor);
        }
    }
}
