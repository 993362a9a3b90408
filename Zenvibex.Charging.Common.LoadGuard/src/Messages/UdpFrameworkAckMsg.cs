/*
 * Common acknowledgement layout: the 11-byte header, then the acknowledged timestamp as 8 bytes of
 * milliseconds since Epoch at offset 11, and the acknowledged packet number as 2 bytes at offset
 * 19, 21 bytes in all.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenvibex.Charging.Common.LoadGuard.Messages
{
    public class UdpFrameworkAckMsg : UdpFrameworkTxMsg
    {
        public DateTime AckTimeStamp;

        public ushort AckPacketNumber;        

        public UdpFrameworkAckMsg(UdpFrameworkMsgType msgType, DateTime ackTimeStamp, ushort ackPacketNumber) : base(msgType)
        {
            AckTimeStamp = ackTimeStamp;
            AckPacketNumber = ackPacketNumber;
        }

        /// <summary>
        /// This method hides the base method with new, so the caller must hold a
        /// UdpFrameworkAckMsg-typed reference to get 21 bytes instead of 11.
        /// </summary>
        public new int GetNeededSizeInBytes()
	    {
            return base.GetNeededSizeInBytes() +
				   Marshal.SizeOf(AckTimeStamp.Ticks) +
				   Marshal.SizeOf(AckPacketNumber);
	    }

	    public new int FillArray(ref byte[] data)
	    {
		    byte[] tmp;

		    // The base writes the header and returns the next free offset, 11.
		    var currentOffs = base.FillArray(ref data);

		    tmp = GetTimestampBytes(AckTimeStamp);
		    Array.Copy(tmp, 0, data, currentOffs, tmp.Length);
		    currentOffs += tmp.Length;

		    tmp = BitConverter.GetBytes(AckPacketNumber);
		    Array.Copy(tmp, 0, data, currentOffs, tmp.Length);
		    currentOffs += tmp.Length;
                     
		    return currentOffs;
	    }
    }
}
