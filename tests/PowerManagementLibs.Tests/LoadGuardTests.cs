/*
 * Drives the load guard along both of its meter paths and checks what reaches OnMeasurementAll.
 * Each test first installs load-guard settings through the static PowerManagementSettingsProvider,
 * which is why the class sits in a collection that runs without parallelism. The UDP test plays
 * the device on loopback and reads the acks that come back. The Modbus test runs a local server
 * with preset input registers, lets the load guard poll it, then stops and starts the guard and
 * expects a second measurement.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LoadGuardSender;
using Xunit;
using Zenvibex.Charging.Common.LoadGuard;
using Zenvibex.Charging.Common.LoadGuard.Messages;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace PowerManagementLibs.Tests
{
    /// <summary>
    /// Tests in this collection replace process-wide settings, so they must not run at the same
    /// time.
    /// </summary>
    [CollectionDefinition("PmSettings", DisableParallelization = true)]
    public class PmSettingsCollection { }

    /// <summary>The load guard's two meter paths: the UDP device and a polled Modbus-TCP meter.</summary>
    [Collection("PmSettings")]
    public class LoadGuardTests
    {
        /// <summary>
        /// Builds default settings with a load guard installed, lets the test adjust the load-guard
        /// part, and installs the result as the provider's test settings before the Loadguard is
        /// made.
        /// </summary>
        private static void UseLoadGuard(Action<LoadGuardSettings> configure)
        {
            var settings = new PowerManagementSettings();
            settings.BuildingPowerSupplyLimits.LoadGuard.IsInstalled = true;
            configure(settings.BuildingPowerSupplyLimits.LoadGuard);
            PowerManagementSettingsProvider.SetTestSettings(settings);
        }

        /// <summary>
        /// Blocks for the next datagram, skipping any whose byte 10, the message type, is in
        /// skipTypes; it throws once the socket's receive timeout passes.
        /// </summary>
        private static byte[] Receive(UdpClient device, params byte[] skipTypes)
        {
            IPEndPoint from = null;
            byte[] data;
            do data = device.Receive(ref from); while (skipTypes.Contains(data[10]));
            return data;
        }

        [Fact]
        public void UdpDevice_BootAndMeasurementAreAcked_AndAShortPacketIsDropped()
        {
            UseLoadGuard(lg => lg.LoadGuardType = LoadGuardType.Zenvibex);
            int port;
            // Binding port 0 gets a free port from the OS; the probe socket is then released so
            // the load guard can use that port.
            using (var probe = new UdpClient(0)) port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var loadGuard = new Loadguard(8, 123456789, new UdpFramework(port, new LoadGuardMessageConverter()));
            MeasurementAllMsg received = null;
            loadGuard.OnMeasurementAll = m => { received = m; return true; };
            loadGuard.Start();
            try
            {
                using var device = new UdpClient(0);
                device.Client.ReceiveTimeout = 3000;
                device.Connect(IPAddress.Loopback, port);

                // A boot message must be answered with type 0x04.
                device.Send(LoadGuardPackets.BootMsg(0, 8, 123456789));
                Assert.Equal(0x04, Receive(device)[10]);

                // MeasurementAll: 10 A on L1 at 230 V is 2300 W on the wire. A packet short of the
                // 441 bytes is not parsed or acked; the full one (number 2) is.
                var measurement = LoadGuardPackets.MeasurementAllMsg(2, new double[] { 10, 12, 0 }, 230, 50);
                device.Send(LoadGuardPackets.MeasurementAllMsg(1, new double[] { 10, 12, 0 }, 230, 50)[..437]);
                device.Send(measurement);
                // Type 0x7E packets are skipped to reach the measurement ack.
                var ack = Receive(device, 0x7E);
                Assert.Equal(0x14, ack[10]);
                // The ack carries message number 2 at offset 19, so the cut packet, number 1, got
                // no ack.
                Assert.Equal(2, BitConverter.ToUInt16(ack, 19));
                Assert.Equal(12f, received.Current.L2, 3);
                Assert.Equal(2.3f, received.ActivePower.L1, 3); // W on the wire, kW after
                Assert.Equal(50f, received.Frequency, 3);
            }
            finally
            {
                loadGuard.Stop();
            }
        }

        [Fact]
        public void ModbusMeter_IsPolledWithFunction04_AndScaledByItsRegisterTable_AndAgainAfterStopAndStart()
        {
            // The load guard reads this local server's input registers with function 04.
            using var meter = ModbusServerTests.StartServer(out int port);
            foreach (var r in new uint[] { 0, 2, 4 })
                meter.SetInput((InputRegister)r, 230000);                 // Int32, V x 1000
            foreach (var r in new uint[] { 14, 16, 18, 20 })
                meter.SetInput((InputRegister)r, 16000);                  // Int32, A x 1000
            // The low words 0x0016 and 0xE360 give 0x0016E360 = 1,500,000, i.e. 1500 W, which
            // arrives as 1.5 kW.
            meter.SetInput((InputRegister)35, (ushort)0x0016);              // 48-bit W x 1000: 1500000
            meter.SetInput((InputRegister)36, (ushort)0xE360);
            meter.SetInput((InputRegister)64, (ushort)50000);               // uint16, Hz x 1000
            UseLoadGuard(lg =>
            {
                lg.LoadGuardType = LoadGuardType.Algodue_UEM80_4D;
                lg.CounterData.Ip = "127.0.0.1";
                lg.CounterData.Port = port;
            });

            var measured = new TaskCompletionSource<MeasurementAllMsg>();
            // No framework is passed; the meter is reached through the counter IP and port set
            // above.
            var loadGuard = new Loadguard(8, 123456789, null);
            loadGuard.OnMeasurementAll = m => measured.TrySetResult(m);
            try
            {
                // No Start call comes before this wait, yet the first measurement is expected
                // within 5 s.
                Assert.True(measured.Task.Wait(5000));

                loadGuard.Stop();
                // After a one-second pause following Stop, a fresh callback is set so that only a
                // measurement taken after the restart completes it.
                Thread.Sleep(1000);
                var again = new TaskCompletionSource<MeasurementAllMsg>();
                loadGuard.OnMeasurementAll = m => again.TrySetResult(m);
                loadGuard.Start();
                Assert.True(again.Task.Wait(5000));
            }
            finally
            {
                loadGuard.Stop();
            }

            var msg = measured.Task.Result;
            // 230000 / 1000 = 230 V, and 16000 / 1000 = 16 A, the neutral register included.
            Assert.Equal(230f, msg.Voltage.L3, 3);
            Assert.Equal(16f, msg.Current.N, 3);
            Assert.Equal(1.5f, msg.ActivePower.L3, 3);
            Assert.Equal(50f, msg.Frequency, 3);
        }
    }
}
