using System.Linq;
using Xunit;
using Zenvibex.Charging.ChargePoint.Drivers;
using Zenvibex.Charging.ChargePoint.Services.PowerManagement;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common.PowerManagement;

namespace Services.Tests
{
    [Collection("core")]
    public class PowerManagementServiceTests
    {
        /// <summary>
        /// A second Stop, and a switch after a Start whose communicator could not be made (an empty
        /// master address), stop nothing that is gone; the switch then starts the logic again.
        /// </summary>
        [Fact]
        public void StopAgainOrAfterAFailedStartAndSwitchStartsAgain()
        {
            using var cwd = new TempCwd();
            var settings = ChargePointSettingsProvider.Settings;
            DriverProvider.InitialiseFake(settings, false);
            settings.PowerManagement.PrimaryMaster.IsEnabled = true;
            var logic = Stub.Of<IPowerManagementServiceLogic>();
            int Starts() => ((Stub)(object)logic).Calls.Count(a => a.Length == 1 && a[0] is IPMCommunicator);
            var service = new PowerManagementService(logic);

            service.Start();
            service.Stop();
            service.Stop();
            settings.PowerManagement.PrimaryMaster.Address = "";
            service.Start();
            settings.PowerManagement.PrimaryMaster.Address = "127.0.0.1";
            service.SwitchActive();
            Assert.Equal(2, Starts());
            service.Stop();
        }
    }
}
