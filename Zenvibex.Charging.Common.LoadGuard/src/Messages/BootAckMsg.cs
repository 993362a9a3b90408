/*
 * Boot acknowledgement: the common acknowledgement layout followed by the 8-byte charge point
 * serial number.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class BootAckMsg : UdpFrameworkAckMsg
    {
        public ulong ChargePointSerialNumber { get; set; }

        public BootAckMsg(DateTime timeStamp, ushort packetNumber, ulong sn) : base(UdpFrameworkMsgType.BootAck, timeStamp, packetNumber)
        {
            ChargePointSerialNumber = sn;
        }

        /// <summary>
        /// This method hides the base method rather than overriding it, so it only applies through
        /// a BootAckMsg reference: 21 + 8 = 29 bytes.
        /// </summary>
        public new int GetNeededSizeInBytes()
        {
            return base.GetNeededSizeInBytes() + Marshal.SizeOf(ChargePointSerialNumber);
        }

        public new int FillArray(ref byte[] data)
        {
            int currentOffs = base.FillArray(ref data);

            // The serial is written at offset 21, in the machine's byte order.
            var tmp = BitConverter.GetBytes(ChargePointSerialNumber);
            Array.Copy(tmp, 0, data, currentOffs, tmp.Length);
            currentOffs += tmp.Length;

            return currentOffs;
        }
    }
}
