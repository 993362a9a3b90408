using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.Common.BE;

namespace Operations.Tests
{
    [Collection("operations")]
    public class OperationsJobsTests
    {
        /// <summary>
        /// Start-up with -c, a rejected card, a session charged with an accepted card and ended by
        /// unplugging, and a Reset from the central system that ends Main.
        /// </summary>
        [Fact]
        public void StartsChargesAndStopsOnReset()
        {
            using var run = new OperationsRun(null, "-c");

            run.WaitFrame(20, "BootNotification");
            Assert.True(File.Exists("state/zenvibex/ChargePoint.db"));
            Assert.True(File.Exists("config/zenvibex/Default/SettingsDescriptions.txt"));
            Assert.NotEmpty(Directory.GetFiles("config/zenvibex/Default", "Operations_*.json"));
            run.WaitFrame(10, "StatusNotification", "\"connectorId\":1", "\"status\":\"Available\"");

            run.Rfid("TAG2");
            run.WaitFrame(5, "Authorize", "TAG2");
            System.Threading.Thread.Sleep(500);

            run.Rfid("TAG1");
            run.WaitFrame(5, "Authorize", "TAG1");
            run.Connector(2, ConnectorStateEnum.WaitingForCableInCar);
            // The controller starts charging only when the accepted card has it started.
            run.WaitNotification(5, "StartChargingMessage");
            run.Connector(3, ConnectorStateEnum.WaitingForCarToStart);
            run.Connector(4, ConnectorStateEnum.Charging);
            var start = run.WaitFrame(10, "StartTransaction");
            Assert.Contains("\"idTag\":\"TAG1\"", start);
            Assert.DoesNotContain(run.SeenFrames, f => f.Contains("StartTransaction") && f.Contains("TAG2"));

            run.Meter(16, 3500000);
            System.Threading.Thread.Sleep(300);
            run.Connector(0, ConnectorStateEnum.Available);
            var stop = run.WaitFrame(10, "StopTransaction");
            Assert.Contains("\"meterStop\":3500", stop);
            Assert.Contains("\"reason\":\"EVDisconnected\"", stop);
            var session = ChargingSessionRepositoryFactory.Create().GetChargingSession(1);
            Assert.Equal(2.5f, session.ActiveEnergyConsumed);

            run.Cs.SendCommand("Reset", JObject.Parse("{\"type\":\"Hard\"}"), TimeSpan.FromSeconds(5)).Wait();
            Assert.True(run.Main.Join(TimeSpan.FromSeconds(15)), "Main did not return after Reset");
        }
    }
}
