/*
 * Byte codes for each UDP message kind, the same width as the type byte ConvertIncoming receives.
 */
namespace Zenvibex.Charging.Common.LoadGuard
{
    public enum UdpFrameworkMsgType : byte
    {
        Nack = 0x02,
        BootAck = 0x04,
        SystemAbout = 0x7E,
        MeasurementAll = 0x11,
        MeasurementCurrent = 0x12,
        MeasurementEnergyBuffer = 0x19,
        AckCurrent = 0x13,
        AckAll = 0x14,
        AckEnergyBuffer = 0x1A,

        CalibrationStart = 0xE0,
        CalibrationEnd = 0xE1,
        CalibrationRead = 0x62,
        CalibrationSave = 0xE3,

        TimestampSet = 0xA1,

        WriteReg16Request = 0xE6,
        WriteReg16Response = 0x66,

        Ack = 0x01,
        Boot = 0x03,

        Timestamp = 0x21,

        /// <summary>
        /// Each request shares its byte with its response (0x64, 0x65), so casting a received byte
        /// can't tell request from response.
        /// </summary>
        ReadReg16Request = 0x64,
        ReadReg16Response = 0x64,
        ReadReg32Request = 0x65,
        ReadReg32Response = 0x65,
    }

}
