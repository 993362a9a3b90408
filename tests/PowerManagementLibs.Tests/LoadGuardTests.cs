using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using Zenvibex.Charging.Common.LoadGuard;
using Zenvibex.Charging.Common.LoadGuard.Messages;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement.Settings;

namespace PowerManagementLibs.Tests
{
    [CollectionDefinition("PmSettings", DisableParallelization = true)]
    public class PmSettingsCollection { }

    /// <summary>The load guard's two meter paths: the UDP device and a polled Modbus-TCP meter.</summary>
    [Collection("PmSettings")]
    public class LoadGuardTests
    {
        private static void UseLoadGuard(Action<LoadGuardSettings> configure)
        {
            var settings = new PowerManagementSettings();
            settings.BuildingPowerSupplyLimits.LoadGuard.IsInstalled = true;
            configure(settings.BuildingPowerSupplyLimits.LoadGuard);
            PowerManagementSettingsProvider.SetTestSettings(settings);
        }

        /// <summary>The device's header: 8-byte ms timestamp, 2-byte packet number, 1-byte type.</summary>
        private static byte[] Packet(int length, byte type, params (int Offset, long Value, int Size)[] fields)
        {
            var data = new byte[length];
            BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).CopyTo(data, 0);
            data[10] = type;
            foreach (var f in fields)
                BitConverter.GetBytes(f.Value).Take(f.Size).ToArray().CopyTo(data, f.Offset);
            return data;
        }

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

                // Boot: load guard serial at 19, charge point serial at 47.
                device.Send(Packet(55, 0x03, (19, 8, 8), (47, 123456789, 8)));
                Assert.Equal(0x04, Receive(device)[10]);

                // MeasurementAll: current L2 (mA) at 37, active power L1 (W) at 49, frequency (cHz) at 109.
                // A packet short of the 441 bytes is not parsed or acked; the full one (number 2) is.
                var measurement = Packet(441, 0x11, (8, 2, 2), (37, 12000, 4), (49, 2300, 4), (109, 5000, 2));
                device.Send(Packet(437, 0x11, (8, 1, 2)));
                device.Send(measurement);
                var ack = Receive(device, 0x7E);
                Assert.Equal(0x14, ack[10]);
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
        public void ModbusMeter_IsPolledWithFunction04_AndScaledByItsRegisterTable()
        {
            using var meter = ModbusServerTests.StartServer(out int port);
            foreach (var r in new uint[] { 0, 2, 4 })
                meter.SetInput((InputRegister)r, 230000);                 // Int32, V x 1000
            foreach (var r in new uint[] { 14, 16, 18, 20 })
                meter.SetInput((InputRegister)r, 16000);                  // Int32, A x 1000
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
            var loadGuard = new Loadguard(8, 123456789, null);
            loadGuard.OnMeasurementAll = m => measured.TrySetResult(m);
            try
            {
                Assert.True(measured.Task.Wait(5000));
            }
            finally
            {
                loadGuard.Stop();
            }

            var msg = measured.Task.Result;
            Assert.Equal(230f, msg.Voltage.L3, 3);
            Assert.Equal(16f, msg.Current.N, 3);
            Assert.Equal(1.5f, msg.ActivePower.L3, 3);
            Assert.Equal(50f, msg.Frequency, 3);
        }
    }
}
