using System;
using Zenvibex.Charging.Common.BE;

namespace Zenvibex.Charging.Common.Modbus
{
    /// <summary>
    /// Modbus TCP server with an input register table (read by function 04) and a holding register
    /// table (read by 03, written by 06 and 16). Multi-register values are big-endian, high word
    /// first: float and int 2 registers, long, DateTime (Unix seconds) and TimeSpan (seconds) 4,
    /// Phase3 6, Phase3Total 8, strings two characters per register.
    /// </summary>
    public interface IModbusServer : IDisposable
    {
        /// <summary>
        /// Held while a read copies input registers; hold it to publish several values as one.
        /// </summary>
        object InputLock { get; }

        /// <summary>
        /// Whether a read request came in during the last period of the comm check timer.
        /// </summary>
        bool ReadRequestReceived { get; }

        void Start();
        void Stop();

        void SetInput(InputRegister register, ushort value);
        void SetInput(InputRegister register, int value);
        void SetInput(InputRegister register, bool value);
        void SetInput(InputRegister register, float value);
        void SetInput(InputRegister register, long value);
        void SetInput(InputRegister register, DateTime value);
        void SetInput(InputRegister register, TimeSpan value);
        void SetInput(InputRegister register, Phase3 value);
        void SetInput(InputRegister register, Phase3Total value);
        void SetInput(InputRegister register, string value, int length);

        /// <summary>
        /// The handler runs after a write (06 or 16) that covers the register's start address; an
        /// exception code it returns is sent as the reply.
        /// </summary>
        void SetHandler(HoldingRegister register, Func<IModbusServer, Option<ExceptionCode>> handler);

        void GetHolding(HoldingRegister register, out float value);
        void GetHolding(HoldingRegister register, out DateTime value);
        void GetHolding(HoldingRegister register, out string value, int length);

        /// <summary>
        /// Every periodMs, records whether a read came in since the last tick and calls onCheck.
        /// </summary>
        void StartModbusCommCheckTimer(Action onCheck, int periodMs);
    }
}
