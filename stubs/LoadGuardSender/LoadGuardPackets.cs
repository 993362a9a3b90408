// Stand-in for the Phoenix EEM-24DX load guard device (the UDP meter the PM service's
// Common.LoadGuard's Loadguard/UdpFramework listen for on port 10105). Builds the device's packets:
// header = 8-byte ms timestamp, 2-byte packet number, 1-byte type (little endian).
using System;

namespace LoadGuardSender
{
    public static class LoadGuardPackets
    {
        public const byte Boot = 3, BootAck = 4, MeasurementAll = 0x11, MeasurementAllAck = 0x14,
            EnergyBuffer = 0x19, EnergyBufferAck = 0x1A, SystemAboutRequest = 0x7E, SystemAbout = 0x7E;

        private static byte[] Header(int length, ushort packetNumber, byte type)
        {
            var data = new byte[length];
            Put(data, 0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Put(data, 8, packetNumber);
            data[10] = type;
            return data;
        }

        private static void Put(byte[] data, int offset, long value) => BitConverter.GetBytes(value).CopyTo(data, offset);
        private static void Put(byte[] data, int offset, int value) => BitConverter.GetBytes(value).CopyTo(data, offset);
        private static void Put(byte[] data, int offset, ushort value) => BitConverter.GetBytes(value).CopyTo(data, offset);
        private static void Put(byte[] data, int offset, short value) => BitConverter.GetBytes(value).CopyTo(data, offset);

        /// <summary>Client info (uptime, serial, versions, MAC, calibration) from offset 11.</summary>
        private static byte[] ClientInfo(int length, ushort packetNumber, byte type, ulong loadGuardSerial)
        {
            var data = Header(length, packetNumber, type);
            Put(data, 11, Environment.TickCount64);
            Put(data, 19, (long)loadGuardSerial);
            Put(data, 27, (ushort)1);
            Put(data, 29, (ushort)1);
            Put(data, 31, (ushort)1);
            return data;
        }

        /// <summary>Boot: client info plus the charge point serial at offset 47 (55 bytes).</summary>
        public static byte[] BootMsg(ushort packetNumber, ulong loadGuardSerial, ulong chargePointSerial)
        {
            var data = ClientInfo(55, packetNumber, Boot, loadGuardSerial);
            Put(data, 47, (long)chargePointSerial);
            return data;
        }

        public static byte[] SystemAboutMsg(ushort packetNumber, ulong loadGuardSerial) =>
            ClientInfo(47, packetNumber, SystemAbout, loadGuardSerial);

        /// <summary>
        /// MeasurementAll (441 bytes): currents in A, voltages in V, active power in W per phase;
        /// the fields the service does not use stay zero.
        /// </summary>
        public static byte[] MeasurementAllMsg(ushort packetNumber, double[] currents, double voltage, double frequency)
        {
            var data = Header(441, packetNumber, MeasurementAll);
            Put(data, 11, Environment.TickCount64);
            Put(data, 19, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            int total = 0;
            for (int p = 0; p < 3; p++)
            {
                Put(data, 27 + 2 * p, (ushort)Math.Round(voltage * 100));
                Put(data, 33 + 4 * p, (int)Math.Round(currents[p] * 1000));
                int power = (int)Math.Round(currents[p] * voltage);
                Put(data, 49 + 4 * p, power);
                total += power;
                Put(data, 101 + 2 * p, (short)1000);
            }
            Put(data, 61, total);
            Put(data, 107, (short)1000);
            Put(data, 109, (short)Math.Round(frequency * 100));
            return data;
        }

        /// <summary>EnergyBuffer: record count at 11, timestamp at 12, then Wh forward/reverse pairs.</summary>
        public static byte[] EnergyBufferMsg(ushort packetNumber, ushort[] forwardWh, ushort[] reverseWh)
        {
            var data = Header(20 + 4 * forwardWh.Length, packetNumber, EnergyBuffer);
            data[11] = (byte)forwardWh.Length;
            Put(data, 12, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            for (int i = 0; i < forwardWh.Length; i++)
            {
                Put(data, 20 + 4 * i, forwardWh[i]);
                Put(data, 22 + 4 * i, reverseWh[i]);
            }
            return data;
        }
    }
}
