/*
 * Gives GPIO access to the charge point's digital inputs and outputs, and to the RFID output line,
 * through libgpiod. A lazily created shared Gpios picks pin address tables by model and splits
 * each address into a chip and a line. It opens one controller per chip, after which callers read
 * and write by index into those tables. The RFID line is handled by static members with their own
 * controller, opened on first use.
 */
using System;
using System.Device.Gpio;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using System.Collections.Generic;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public static class GpiosProvider
    {
        private static readonly object _lockThis = new object();
        private static Gpios _instance = null;
        
        public static Gpios GetInstance()
        {
            if (_instance == null)
            {
                // The second null check inside the lock stops two threads that both passed the
                // unlocked check from each constructing a Gpios.
                lock (_lockThis)
                {
                    if (_instance == null) _instance = new Gpios();
                }
            }

            return _instance;
        }
    }

    public class Gpios
    {
        private static readonly ILogger _log = LoggerFactory.CreateLogger();

        /// <summary>
        /// Each address is a global line number that GetChipAndPin splits into chip and line; its
        /// position in the array is the index callers pass to ReadGpio, WriteGpio, GetValue and
        /// SetValue.
        /// </summary>
        private byte[] G7_inputs = {49, 50, 51, 55};
        private byte[] G6p_inputs = {26, 23, 22, 27};

        private byte[] G7_outputs = {57, 100};
        private byte[] G6p_outputs = {45, 44};
        private byte[] _inputs;
        private byte[] _outputs;
        private static int _rfidAddress;
        private static int _rfidPin;
        private static int _rfidChip;
        /// <summary>
        /// One controller per gpiochip, shared by every pin opened on that chip.
        /// </summary>
        Dictionary<int, GpioController> controllers = new Dictionary<int, GpioController>();
        static GpioController _rfidController = null;

        public Gpios()
        {
            // Every model other than G6p uses the G7 tables.
            if (ChargePointModelProvider.Model != ChargePointModel.G6p)
            {
                _inputs = G7_inputs;
                _outputs = G7_outputs;
            }
            else
            {
                _inputs = G6p_inputs;
                _outputs = G6p_outputs;
            }
            try
            {
                // A failed Initialize is only logged, so the instance still exists and pins opened
                // before the failure stay usable, while reads of pins that were never opened come
                // back Low.
                Initialize();
            }
            catch (Exception e)
            {
                _log.Error(e, $"Failed gpio initialization.");
            }
        }

        /// <summary>
        /// Treats each chip as 32 lines, so address 49 gives chip 1, pin 17, and 114 gives chip 3,
        /// pin 18.
        /// </summary>
        private static (int chip, int pin) GetChipAndPin(int address)
        {
            var chip = address / 32;
            var pin = address % 32;
            return (chip, pin);
        }

        private static void InitRfidController()
        {
            try
            {
                // G7p uses address 49, and all other models use 114.
                _rfidAddress = ChargePointModelProvider.Model == ChargePointModel.G7p ? 49 : 114;
                (_rfidChip, _rfidPin) = GetChipAndPin(_rfidAddress);
                _rfidController = new GpioController(new System.Device.Gpio.Drivers.LibGpiodDriver(_rfidChip));
                _rfidController.OpenPin(_rfidPin, PinMode.Output);
            }
            catch (Exception e)
            {
                _log.Error(e, $"Failed initialization for chip:{_rfidChip}, pin:{_rfidPin}");
            }
        }

        public static void RfidOff()
        {
            // Initialization is retried on each call while the controller is still null, and the
            // null-conditional write is skipped if construction failed.
            if (_rfidController == null)
                InitRfidController();

            _rfidController?.Write(_rfidPin, PinValue.Low);
        }
        public static void RfidOn()
        {
            if (_rfidController == null)
                InitRfidController();
            _rfidController?.Write(_rfidPin, PinValue.High);
        }

        private void InitGpio(int address, PinMode mode)
        {
            var (chip, pin) = GetChipAndPin(address);
            if (!controllers.TryGetValue(chip, out var controller))
            {
                controller = new GpioController(new System.Device.Gpio.Drivers.LibGpiodDriver(chip));
                controllers.Add(chip, controller);
            }

            controller.OpenPin(pin, mode);
        }

        public void Initialize()
        {
            foreach (var input in _inputs)
            {
                InitGpio(input, PinMode.Input);
            }

            foreach (var output in _outputs)
            {
                InitGpio(output, PinMode.Output);
            }
        }

        /// <summary>
        /// i indexes _inputs (0 to 3); a bad index, a missing controller or a read error all return
        /// Low instead of throwing.
        /// </summary>
        public PinValue ReadGpio(int i)
        {
            try
            {
                var (chip, pin) = GetChipAndPin(_inputs[i]);
                if (controllers.TryGetValue(chip, out var controller))
                {
                    return controller.Read(pin);
                }
            }
            catch
            {
            }

            return PinValue.Low;
        }

        /// <summary>
        /// i indexes _outputs (0 to 1); the value is written as High only when it equals 1, and any
        /// error is dropped silently.
        /// </summary>
        public void WriteGpio(int i, PinValue value)
        {
            try
            {
                var (chip, pin) = GetChipAndPin(_outputs[i]);
                var pinValue = value == 1 ? PinValue.High : PinValue.Low;
                if (controllers.TryGetValue(chip, out var controller))
                {
                    controller.Write(pin, pinValue);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// With normallyOff true the input counts as active when it reads High, and with false it
        /// counts as active when it reads Low. Because failed reads return Low, an input checked
        /// with normallyOff false reports active on a read error.
        /// </summary>
        public bool GetValue(int i, bool normallyOff)
        {
            if (normallyOff)
                return ReadGpio(i) != PinValue.Low;
            return ReadGpio(i) != PinValue.High;
        }

        public void SetValue(int i, bool value)
        {
            WriteGpio(i, value ? PinValue.High : PinValue.Low);
        }
    }
}
