// Stand-in for the Phoenix EEM-24DX load guard device: sends Boot, then MeasurementAll every
// interval and an EnergyBuffer every tenth packet to the PM service's UDP port, answers its
// SystemAbout request and prints every packet type it gets back.
// Usage: LoadGuardSender [host=127.0.0.1] [port=10105] [L1,L2,L3 amps=10,10,10] [count=10] [intervalMs=1000]
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LoadGuardSender
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 10105;
            double[] currents = (args.Length > 2 ? args[2] : "10,10,10").Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            int count = args.Length > 3 ? int.Parse(args[3]) : 10;
            int interval = args.Length > 4 ? int.Parse(args[4]) : 1000;
            const ulong loadGuardSerial = 8, chargePointSerial = 123456789;

            using var udp = new UdpClient(0);
            udp.Client.ReceiveTimeout = 200;
            var target = new IPEndPoint(IPAddress.Parse(host), port);
            ushort packet = 0;
            udp.Send(LoadGuardPackets.BootMsg(packet++, loadGuardSerial, chargePointSerial), target);
            for (int i = 0; i < count; i++)
            {
                Thread.Sleep(interval);
                udp.Send(LoadGuardPackets.MeasurementAllMsg(packet++, currents, 230, 50), target);
                if (i % 10 == 9)
                {
                    udp.Send(LoadGuardPackets.EnergyBufferMsg(packet++, new ushort[] { 100 }, new ushort[] { 0 }), target);
                }
                Drain(udp, target, ref packet, loadGuardSerial);
            }
            Thread.Sleep(300);
            Drain(udp, target, ref packet, loadGuardSerial);
        }

        private static void Drain(UdpClient udp, IPEndPoint target, ref ushort packet, ulong loadGuardSerial)
        {
            while (true)
            {
                byte[] reply;
                try
                {
                    IPEndPoint from = null;
                    reply = udp.Receive(ref from);
                }
                catch (SocketException)
                {
                    return;
                }
                Console.WriteLine("received type 0x{0:X2} ({1} bytes)", reply.Length > 10 ? reply[10] : 0, reply.Length);
                if (reply.Length > 10 && reply[10] == LoadGuardPackets.SystemAboutRequest)
                {
                    udp.Send(LoadGuardPackets.SystemAboutMsg(packet++, loadGuardSerial), target);
                }
            }
        }
    }
}
