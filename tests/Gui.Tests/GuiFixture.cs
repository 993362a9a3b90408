/*
 * Hosts the GUI presenter in-process for the GUI tests. The constructor builds a temporary
 * directory with the culture files, starts the presenter's non-public Program.Run on a background
 * thread with a RecordingWindow, and connects a websocket Client that plays Operations. Screens
 * the presenter draws land in Window.Shots, and messages it sends Operations land in Received.
 * Tests drive it through State, Send and Window.Touch, then poll with Wait, WaitActive or Expect,
 * each bounded by five seconds. One fixture serves the whole collection, so each test starts with
 * Begin to return to the boot screen and clear what earlier tests left behind.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;
using Zenvibex.Charging.ChargePoint.Settings.Culture;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.Fakes;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.Gui.Presenter;
using Zenvibex.Charging.Gui.Presenter.ScreenControllers;
using Event = Zenvibex.Charging.Gui.Presenter.Event;

namespace Gui.Tests
{
    /// <summary>One screen as the window got it: images, buttons and the labels' ids and texts.</summary>
    public record Shot(string Controller, string Bg, string Icon, ButtonFlags Buttons, (int Id, string Text)[] Labels)
    {
        /// <summary>
        /// Label texts joined by newlines; tests search it with Contains or compare it whole.
        /// </summary>
        public string Text => string.Join("\n", Labels.Select(l => l.Text));
    }

    /// <summary>The window, replaced: records each screen and hands out the touches a test queues.</summary>
    public class RecordingWindow : IWindow
    {
        /// <summary>
        /// Touch enqueues on the test thread while GetEvents drains from whichever thread polls the
        /// window, so the queue is concurrent.
        /// </summary>
        private readonly ConcurrentQueue<Event> _events = new();
        /// <summary>
        /// Every access to Shots locks it, because screens are added off the test thread.
        /// </summary>
        public readonly List<Shot> Shots = new();

        public int Width => 320;
        public int Height => 240;

        public void SetScreen(int index, ScreenDef def, Culture culture)
        {
            // Labels are resolved to their culture text when drawn; a screen without labels
            // records an empty array.
            var labels = def.Labels?.Select(l => new NativeLabel(l, culture)).Select(l => (l.Id, l.Text)).ToArray() ?? new (int, string)[0];
            lock (Shots) Shots.Add(new Shot(From(def), def.Background, def.Icon, def.ButtonFlags, labels));
        }

        /// <summary>The active controller when the screen is the one it last asked for, else null.</summary>
        private static string From(ScreenDef def)
        {
            var active = RendererProvider.Get()?.ActiveScreenController;
            // Reads the private LastRenderRequest of the active controller to learn which screen
            // it last asked for.
            var request = (RenderRequest)typeof(ScreenController).GetField("LastRenderRequest", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(active);
            // Labels are compared by reference and the background must be among the request's
            // images. A screen still drawn for the previous controller therefore records null, and
            // WaitActive keeps waiting.
            return request != null && ReferenceEquals(request.Screen.Labels, def.Labels) && request.Screen.Images.Contains(def.Background) ? active.GetType().Name : null;
        }

        public void Present(int offset) { }

        public IEnumerable<Event> GetEvents()
        {
            // Drains every queued event in one call.
            var events = new List<Event>();
            while (_events.TryDequeue(out var e)) events.Add(e);
            return events;
        }

        public void PushUserEvent() { }

        public void Touch(ButtonFlags button = ButtonFlags.None, int label = 0)
        {
            // Each touch is a TouchDown followed by a TouchUp.
            foreach (var kind in new[] { EventKind.TouchDown, EventKind.TouchUp })
                _events.Enqueue(MemoryMarshal.Cast<int, Event>(new[] { (int)kind, 0, 0, (int)button, label })[0]);
        }
    }

    /// <summary>
    /// The presenter as Program runs it (boot screen, CommHandler on ws://localhost:37936, the
    /// layer manager thread) with a recording window, and Operations played by a Client that
    /// records what the presenter sends it.
    /// </summary>
    public class GuiFixture : IDisposable
    {
        public readonly RecordingWindow Window = new();
        public readonly BlockingCollection<object> Received = new();
        public readonly Client Ops;
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        private readonly string _dir = Directory.CreateTempSubdirectory("gui-tests").FullName;

        public GuiFixture()
        {
            // Culture files are copied from the build output into the temporary tree, and an empty
            // state culture directory is created alongside them.
            var cultures = Path.Combine(_dir, "app/share/zenvibex/cultures");
            Directory.CreateDirectory(cultures);
            Directory.CreateDirectory(Path.Combine(_dir, "state/zenvibex/Cultures"));
            foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "cultures")))
                File.Copy(file, Path.Combine(cultures, Path.GetFileName(file)));
            // From here on, the presenter's relative paths resolve inside the temporary directory.
            Directory.SetCurrentDirectory(_dir);
            PrivilegeHelperProvider.SetForTest(new PrivilegeHelper());
            Zenvibex.Charging.Common.Logging.LoggerFactory.Configure("GuiTests", Zenvibex.Charging.Common.Logging.LoggingLevel.Warning, Zenvibex.Charging.Common.Logging.LoggerFactory.WriterType.Console);
            // The first run uses G7; Begin picks the model for later runs.
            ChargePointModelProvider.Model = ChargePointModel.G7;

            // Run is non-public and static, so it is reached by reflection.
            var run = typeof(Window).Assembly.GetType("Zenvibex.Charging.Gui.Presenter.Program")
                .GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static);
            // The background thread does not keep the test process alive after the run.
            new Thread(() => run.Invoke(null, new object[] { Window, ChargePointModel.G7 })) { IsBackground = true }.Start();

            // A 200 ms reconnect timeout makes the client retry quickly while the presenter's
            // server is still starting.
            Ops = new Client(new Uri("ws://localhost:37936"), "OpsStub", reconnectTimeout: TimeSpan.FromMilliseconds(200));
            // One-way messages are stored in Received and answered with null.
            Ops.Register<GuiTriggerEvent, object>(Record);
            Ops.Register<StopChargingUiEvent, object>(Record);
            Ops.Register<SetChargingModeUiEvent, object>(Record);
            Ops.Register<SetDepartureTimeUiEvent, object>(Record);
            Ops.Register<PinEnteredRequest, object>(Record);
            Ops.Register<PaymentPreauthorizationRequest, object>(Record);
            Ops.Register<UserClosedPaymentUiEvent, object>(Record);
            // Requests that need an answer get fixed replies. "eth-address" is what the system
            // information test looks for on the page.
            Ops.Register<SystemInformationScreenRequest, SystemInformationScreenResponse>((w, r) =>
            {
                Received.Add(r);
                return new SystemInformationScreenResponse
                {
                    Communication = new SystemInfoCommunication { EthernetConnected = true, EthernetIp = "eth-address", EthernetMac = "eth-mac" }
                };
            });
            Ops.Register<PaymentConnectorCheckRequest, PaymentConnectorCheckResponse>((w, r) =>
            {
                Received.Add(r);
                // IsAcCharger true here is what later shows up in the payment preauthorization
                // request.
                return new PaymentConnectorCheckResponse { Error = PaymentError.None, IsAcCharger = true };
            });
            Ops.Connect();
            // Construction fails after five seconds if Operations cannot connect.
            Wait(() => Ops.IsConnected, "Operations connected");
        }

        private object Record(Wire wire, object message)
        {
            Received.Add(message);
            return null;
        }

        /// <summary>
        /// EVSE 1 reports 12.5 energy, which the charging status test searches for. Times are
        /// relative to now, so elapsed and departure durations stay stable.
        /// </summary>
        public static ChargerData Data(EvseState state1 = EvseState.Charging, EvseState state2 = EvseState.Available) => new()
        {
            CentralSystem = new CentralSystemData { Connected = true },
            PowerManagement = new PowerManagementData(),
            Pfc = new PfcData { AuthorisationType = AuthorizationType.Private },
            Evses = new Dictionary<int, EvseData>
            {
                [1] = new EvseData { EvseState = state1, Energy = 12.5f, Power = 7.4f, SessionMax = 11, Target = 20, StartTime = DateTime.Now.AddHours(-1), DepartureLocal = DateTime.Now.AddHours(3) },
                [2] = new EvseData { EvseState = state2 }
            }
        };

        /// <summary>Sends a state as Operations does and waits for the presenter's acknowledgement.</summary>
        public void Send(object message) => Ops.Call<Acknowledgement>(message, TimeSpan.FromSeconds(5)).Wait();

        /// <summary>
        /// Wraps a state name in an AppStateChange for the Gui app; without a state, the default
        /// Data() is sent.
        /// </summary>
        public void State(string name, UiLevel level = UiLevel.ChargePoint, GuiTriggerData data = null, ChargerData state = null) =>
            Send(new AppStateChange { AppId = AppId.Gui, StateName = name, Level = level, Data = data, State = state ?? Data() });

        /// <summary>Ends the Operations application on the presenter and chooses the model for the next one.</summary>
        public void Begin(ChargePointModel model)
        {
            // Ending the Operations app sends the presenter back to its boot screen.
            Send(new AppGoodbye(AppId.Gui));
            Wait(() => Active == "BootController", "boot screen back");
            // The model is set and settings are reset only after the boot screen is back, so the
            // next app starts from default settings.
            ChargePointModelProvider.Model = model;
            GuiSettingsProvider.Reset();
            // Drops leftover messages so Expect cannot match one from an earlier test.
            while (Received.TryTake(out _)) { }
        }

        /// <summary>
        /// Null while no renderer or controller exists.
        /// </summary>
        public static string Active => RendererProvider.Get()?.ActiveScreenController?.GetType().Name;

        public Shot Last { get { lock (Window.Shots) return Window.Shots.LastOrDefault(); } }

        /// <summary>Waits until the controller is active and its screen is shown, so touches reach it.</summary>
        public void WaitActive(string controller) => Wait(() => Active == controller && Last?.Controller == controller, controller);

        /// <summary>
        /// Takes messages until one of type T passes match. Messages taken before the match are
        /// discarded, so expected messages must be awaited in the order they are sent.
        /// </summary>
        public T Expect<T>(Func<T, bool> match = null)
        {
            var deadline = DateTime.Now.AddSeconds(5);
            // The remaining time is clamped at zero, so TryTake never gets a negative timeout.
            while (Received.TryTake(out var message, deadline - DateTime.Now > TimeSpan.Zero ? deadline - DateTime.Now : TimeSpan.Zero))
                if (message is T typed && (match == null || match(typed)))
                    return typed;
            // Fails when five seconds pass without a match.
            throw new Xunit.Sdk.XunitException($"Operations got no {typeof(T).Name}");
        }

        /// <summary>
        /// Polls every 20 ms and fails after five seconds, naming the active controller in the
        /// message.
        /// </summary>
        public static void Wait(Func<bool> condition, string what)
        {
            var deadline = DateTime.Now.AddSeconds(5);
            while (!condition())
            {
                if (DateTime.Now > deadline) throw new Xunit.Sdk.XunitException($"Timed out waiting for {what} (active: {Active})");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Ops.Close();
            Directory.SetCurrentDirectory(_oldDir);
            // A failed delete is ignored.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// One shared presenter on the fixed port 37936 with process-wide providers, so GUI tests run
    /// one after another.
    /// </summary>
    [CollectionDefinition("gui", DisableParallelization = true)]
    public class GuiCollection : ICollectionFixture<GuiFixture>
    {
    }
}
