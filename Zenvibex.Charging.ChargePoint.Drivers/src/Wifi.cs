/*
 * Resets the Wi-Fi module by driving a model-specific GPIO line low for 7 seconds and then high
 * again. The calling thread is blocked for that whole time. Any exception, such as a pin that
 * cannot be opened, yields false.
 */
using System.Device.Gpio;
using System.Device.Gpio.Drivers;
using System.Threading;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    internal class Wifi : IWifi
    {
        public bool Reset()
        {
            try
            {
                var (chip, line) = ChargePointModelProvider.Model == ChargePointModel.Duo
                    ? (Chip: 3, Line: 8)
                    : (Chip: 0, Line: 16);

                var controller = new GpioController(new LibGpiodDriver(chip));
                controller.OpenPin(line, PinMode.Output);
                controller.Write(line, PinValue.Low);
                Thread.Sleep(7000);
                controller.Write(line, PinValue.High);
                controller.ClosePin(line);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
