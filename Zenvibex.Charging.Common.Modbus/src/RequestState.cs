/*
 * Names the stages of receiving a Modbus TCP request, one header byte at a time, in wire order.
 */
namespace Zenvibex.Charging.Common.Modbus
{
    public enum RequestState
    {
        WaitFor_TransactionIdHigh,
        WaitFor_TransactionIdLow,
        WaitFor_ProtocolIdHigh,
        WaitFor_ProtocolIdLow,
        WaitFor_LengthHigh,
        WaitFor_LengthLow,
        WaitFor_UnitId,
        WaitFor_FunctionCode,
        /// <summary>
        /// Data has no fixed size; the length field read earlier says how many bytes follow.
        /// </summary>
        WaitFor_Data,
        ReadyFor_Execute,
    }
}
