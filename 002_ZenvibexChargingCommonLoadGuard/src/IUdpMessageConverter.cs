using Zenvibex.Charging.Common.LoadGuard.Messages;

namespace Zenvibex.Charging.Common.LoadGuard
{
    public interface IUdpMessageConverter
    {
        UdpFrameworkMsg? ConvertIncoming(byte msgType, byte[] buffer, int dataLen);

        byte[]? ConvertOutgoing(UdpFrameworkTxMsg message);
    }
}
