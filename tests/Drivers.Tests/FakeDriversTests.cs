/*
 * Brings up the fake drivers, which listen on websocket port 37939, and drives them from a client.
 * Requests tagged with a driver name set connector 1's state, swipe an RFID tag and set a meter
 * reading. The test then polls the connector and reader for the events those produce and waits for
 * the meter value. In the other direction, commands on the connector must reach the client as
 * messages named after the action.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.Common.InternalEvents;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.BE;

namespace Drivers.Tests
{
    /// <summary>
    /// Tests in the cwd collection run one at a time.
    /// </summary>
    [Collection("cwd")]
    public class FakeDriversTests
    {
        /// <summary>
        /// Static, so the five seconds count from class initialization and are shared by every call
        /// in the class, not restarted per test.
        /// </summary>
        private static readonly CancellationToken Timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;

        /// <summary>
        /// Reads messages until one has the wanted method and returns its params. Every message
        /// skipped on the way must also lack an error, and the shared token ends the loop if none
        /// arrives.
        /// </summary>
        private static async Task<JObject> Receive(ClientWebSocket ws, string action)
        {
            var buffer = new byte[4096];
            while (true)
            {
                var result = await ws.ReceiveAsync(buffer, Timeout);
                var message = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
                Assert.Null(message["error"]);
                if ((string)message["method"] == action)
                    return (JObject)message["params"];
            }
        }

        [Fact]
        public async Task WebsocketRequestsDriveTheFakesAndChargerCommandsReachTheClient()
        {
            using var cwd = new TempCwd();
            var settings = TestSettings.Create();
            DriverProvider.InitialiseFake(settings, true);
            var drivers = DriverProvider.Instance;
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri("ws://localhost:37939/"), Timeout);

            // Adds the driver name to the request's fields, so each fake gets its own message
            // shape plus a "driver" field.
            async Task Send(string driver, object request)
            {
                var body = JObject.FromObject(request);
                body["driver"] = driver;
                await ws.SendAsync(Encoding.UTF8.GetBytes(body.ToString()), WebSocketMessageType.Text, true, Timeout);
            }

            // Cable plugged into charger and vehicle, car ready: state C on connector 1.
            await Send("ConnectorsController", new { id = 1, cableStatus = 3, status = (int)ConnectorStateEnum.C });
            await Send("NfcRfidReader", new { idTag = "04A1B2C3" });
            await Send("EnergyMeterDispatcher", new { evseId = 1, meterValue = new { L1 = 5, L2 = 0, L3 = 0, Total = 5 } });

            InternalEvent connectorEvent = null, rfidEvent = null;
            // The ??= keeps the first event from each driver, and short-circuiting means the
            // reader is polled only once the connector event is in; checks repeat every 20 ms
            // until both are non-null.
            while ((connectorEvent ??= drivers.ConnectorsController.PollEvent()) == null || (rfidEvent ??= drivers.NfcRfidReader.PollEvent()) == null)
                await Task.Delay(20, Timeout);
            var state = Assert.IsType<ConnectorStatusChangedInternalEvent>(connectorEvent).States[0];
            // Expected: state C, plug in vehicle, car ready, contactor off since charging has not
            // started, and cable maximum current 32.
            Assert.Equal((ConnectorStateEnum.C, true, true, false, 32), (state.State, state.PlugConnectedIntoVehicle, state.CarReady, state.ContactorOn, state.CableMaxCurrent));
            Assert.Equal("04A1B2C3", Assert.IsType<RfidCardSwipedInternalEvent>(rfidEvent).IdTag.ToString());
            // The meter reading arrives asynchronously, so the test waits until Total shows the 5
            // that was sent.
            while (drivers.EnergyMeter[1].GetMeterValue().Item1.Total != 5)
                await Task.Delay(20, Timeout);

            var connector = drivers.ConnectorsController.GetConnector(1);
            connector.SetChargingCurrent(16);
            // Each connector call below should produce a websocket message with the matching
            // method, read in the same order as the calls.
            Assert.Equal(16, (int)(await Receive(ws, "SetChargingCurrentMessage"))["target"]);
            connector.StartCharging(connector.DefaultStateMachine, true);
            Assert.True((bool)(await Receive(ws, "StartChargingMessage"))["lockConnector"]);
            // The first suspend succeeds and announces the Suspended state, and a second call
            // right after returns false.
            Assert.True(connector.SuspendCharging());
            Assert.Equal((int)ConnectorStateEnum.Suspended, (int)(await Receive(ws, "SetStateMessage"))["state"]);
            Assert.False(connector.SuspendCharging());
        }
    }
}
