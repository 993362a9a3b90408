/*
 * Returns a new, empty byte array from GetFrameImage on every call; no image data is produced.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class Camera
    {
        public byte[] GetFrameImage()
        {
            return new byte[] { };
        }
    }
}
