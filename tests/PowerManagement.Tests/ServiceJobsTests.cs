/*
 * Runs the power-management service end to end through ServiceRun, which starts its Main on a
 * thread and connects a test charger over WebSocket. Tests drive the service with calls and watch
 * the SetConnectorMaxOutput requests it sends back. ClusterSettings enables the cluster with the
 * same building and cluster current limit on every phase, and ReportCharging posts one active
 * connector drawing the given current on all three phases. The collection runs these tests one at
 * a time because each run changes the process working directory, resets shared providers and binds
 * fixed ports.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LoadGuardSender;
using Xunit;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.PowerManagement.BE;
using Zenvibex.Charging.Common.PowerManagement.BE.Pmc;
using Zenvibex.Charging.Common.PowerManagement.Settings;

using ChargingSession = Zenvibex.Charging.Common.PowerManagement.BE.Pmc.ChargingSession;

namespace PowerManagement.Tests
{
    [CollectionDefinition("Service", DisableParallelization = true)]
    public class ServiceCollection { }

    /// <summary>The service's jobs, run through its Main as the PowerManagement exe runs them.</summary>
    [Collection("Service")]
    public class ServiceJobsTests
    {
        private static PowerManagementSettings ClusterSettings(float limit)
        {
            var settings = new PowerManagementSettings();
            settings.Cluster.IsEnabled = true;
            var b = settings.BuildingPowerSupplyLimits;
            b.MaxBuildingCurrentL1 = b.MaxBuildingCurrentL2 = b.MaxBuildingCurrentL3 = limit;
            b.MaxClusterCurrentL1 = b.MaxClusterCurrentL2 = b.MaxClusterCurrentL3 = limit;
            return settings;
        }

        /// <summary>
        /// The session's 6 A vehicle minimum and 32 A maximum are the bounds
        /// LoadGuardReadings_LowerTheChargerLimit uses when waiting for a limit.
        /// </summary>
        private static UpdateSlaveStatusResponse ReportCharging(ServiceRun run, float current) =>
            run.Call<UpdateSlaveStatusResponse>(new UpdateSlaveStatusRequest
            {
                Model = "G-P22",
                Connectors = new[]
                {
                    new ConnectorStatusData
                    {
                        ConnectorId = 1,
                        Status = ConnectorStateEnum.Active,
                        Current = new Phase3(current, current, current),
                        CurrentSession = new ChargingSession
                        {
                            StartTime = DateTime.UtcNow, PhaseUsedByVehicle = PhaseUsed.L123,
                            VehicleMinCurrentA = 6, VehicleMaxCurrentA = 32,
                            IsVehicleMaxCurrentKnown = true, IsVehicleResponsive = true
                        },
                        ChargingUserPreferences = new ChargingUserPreferences()
                    }
                }
            });

        [Fact]
        public void Start_CreatesDatabase_ServesModbusWsAndUdp_AndStopsOnMasterShuttingDown()
        {
            var settings = new PowerManagementSettings();
            settings.BuildingPowerSupplyLimits.LoadGuard.IsInstalled = true;
            using var run = new ServiceRun(settings);

            // The path is relative because ServiceRun has moved the working directory into its
            // temp folder.
            Assert.True(File.Exists("state/zenvibex/PowerManagement.db"));
            using (var modbus = new TcpClient())
            {
                // The connection succeeds only if the Modbus server is listening on 37934.
                modbus.Connect(IPAddress.Loopback, 37934);
            }
            // Binding 10105 throws while the service holds that UDP port, which shows the
            // load-guard listener is open once LoadGuard.IsInstalled is set.
            Assert.Throws<SocketException>(() => new UdpClient(10105).Dispose());
            Assert.True(run.Stop(), "Main did not return after MasterShuttingDown");
        }

        [Fact]
        public void CreateDefaultConfig_WritesEverySectionToConfigDefault()
        {
            // "-c" comes ahead of the "-T Null" that ServiceRun appends.
            using var run = new ServiceRun(new PowerManagementSettings(), "-c");

            // Eight files is the same count SettingsTests expects from ForceSaveAll.
            Assert.Equal(8, Directory.GetFiles("config/zenvibex/Default").Length);
        }

        [Fact]
        public void ChargerReport_GetsSchedulerLimit_AndClusterRequestsAreAnswered()
        {
            using var run = new ServiceRun(ClusterSettings(16));

            // The charger draws 10 A per phase under a 16 A limit.
            Assert.False(ReportCharging(run, 10).UpdateFailed);
            // Outputs of 0 are skipped until the first nonzero limit arrives, which must be the
            // full 16.
            Assert.Equal(16, run.WaitMaxOutput(max => max != 0));

            var status = run.Call<GetClusterStatusResponse>(new GetClusterStatusRequest());
            Assert.Equal(ConnectorState.Active, Assert.Single(status.Connectors).State);
            var measurements = run.Call<GetMeasurementsResponse>(new GetMeasurementsRequest());
            // The 10 A reported by the charger shows up as the measured cluster current.
            Assert.Equal(10, measurements.ClusterCurrent.L1);
            var range = new GetClusterEnergyConsumptionRequest { From = DateTime.UtcNow.AddDays(-1), To = DateTime.UtcNow };
            Assert.NotNull(run.Call<GetClusterEnergyConsumptionResponse>(range).Consumptions);
            // The same request object, now carrying a location, is reused for the aggregate call.
            range.Location = MeasurementLocationType.BuildingConsumption;
            Assert.NotNull(run.Call<GetAggregateClusterEnergyConsumptionResponse>(range).Consumption);
        }

        [Fact]
        public void LoadGuardReadings_LowerTheChargerLimit()
        {
            var settings = ClusterSettings(32);
            settings.BuildingPowerSupplyLimits.LoadGuard.IsInstalled = true;
            using var run = new ServiceRun(settings);
            using var cancel = new CancellationTokenSource();
            // Plays the load-guard device: one boot message, then a measurement packet of 20 per
            // phase every 300 ms until cancelled.
            var device = Task.Run(() =>
            {
                using var udp = new UdpClient();
                udp.Connect(IPAddress.Loopback, 10105);
                // The counter is increased with every packet sent.
                ushort n = 0;
                udp.Send(LoadGuardPackets.BootMsg(n++, 8, 123456789));
                while (!cancel.IsCancellationRequested)
                {
                    udp.Send(LoadGuardPackets.MeasurementAllMsg(n++, new double[] { 20, 20, 20 }, 230, 50));
                    Thread.Sleep(300);
                }
            });

            ReportCharging(run, 0);
            // 32 A main fuse less the smoothed 20 A building load; without the load guard it is 32.
            int limit = run.WaitMaxOutput(max => max > 6 && max < 32);
            // The check accepts 12 to 21 rather than exactly 32 - 20 = 12, since the smoothed load
            // may not yet have reached 20 A when the limit is sent.
            Assert.InRange(limit, 12, 21);
            Assert.True(run.Call<GetLoadGuardStatusResponse>(new GetLoadGuardStatusRequest()).IsConnected);
            // The sender is cancelled and awaited before the run is disposed, so no packets are
            // sent to the port after the service stops.
            cancel.Cancel();
            device.Wait();
        }
    }
}
