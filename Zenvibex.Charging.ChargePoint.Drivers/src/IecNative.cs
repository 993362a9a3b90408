/*
 * Wraps the libc ioctl call together with the request codes and payload structs needed to drive a
 * device through a file descriptor. Each request code is built once, at type initialization, by
 * packing a direction, the shared magic, a command number and the marshalled size of its payload,
 * the same way the Linux _IOC macros do. Each code therefore depends on the structs here keeping
 * their layout. Members are protected, so derived classes pick an ioctl overload by payload type,
 * pass the matching code, and can turn raw status values into a ConnectorState through
 * CreateConnectorState.
 */
namespace Zenvibex.Charging.ChargePoint.Drivers
{
    using System;
    using System.Runtime.InteropServices;
    using BE = Common.BE;

    internal class IecNative
    {
        /// <summary>
        /// Connector count that sizes the status request. The SizeConst of 2 on config and the
        /// two-int sizes of the cable-current and lock-status codes repeat this count as literals,
        /// so all of them must change together.
        /// </summary>
        protected const int MAX_CONNECTORS = 2;
        /// <summary>
        /// Byte lengths of the serial-number and model-name buffers. They set the size field of
        /// both the get and set codes and match the fru_info array sizes.
        /// </summary>
        protected const int SERIAL_LEN = 17;
        protected const int MODEL_LEN = 33;

        #region DLL import functions
        /// <summary>
        /// Every overload binds the same libc ioctl. The C# type of the third argument decides how
        /// it is marshalled: a ref struct passes a pointer to a copy that is written back, an array
        /// passes a pointer to its first element, and a plain int goes by value. The result is
        /// libc's return value, -1 on failure.
        /// </summary>
        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out] ref version value);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out] ref config value);

        /// <summary>
        /// The array should hold MAX_CONNECTORS entries, because CONN_STATUS_GET encodes a payload
        /// of 32 bytes, which is two con_status entries.
        /// </summary>
        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out]con_status[] values);

        /// <summary>
        /// Passes the int itself as the argument, whereas the ref int overload below passes its
        /// address so a value can be written back.
        /// </summary>
        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, int value);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out]int[] values);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out] byte[] values);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out] ref start_charging value);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out] ref charging_current value);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out] ref led_mode value);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out] ref led_intensity value);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out] ref led_speed value);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out] ref iec_15118_proto_failed value);

        [DllImport("c", EntryPoint = "ioctl")]
        protected static extern int ioctl(int fd, uint request, [In, Out] ref int value);
        #endregion

        /// <summary>
        /// Payload structs marshal field by field in declaration order, with 4-byte ints.
        /// Reordering or retyping a field changes both what the driver receives and the size baked
        /// into the request code. For example, version is 8 bytes.
        /// </summary>
        protected struct version
        {
            public int major;
            public int minor;
        }

        /// <summary>
        /// Marshals to 48 bytes: four ints plus two inline con_cfg entries of 16 bytes each.
        /// </summary>
        protected struct config
        {
            public int connectors;
            public int authorization_mode;
            public int standalone;
            public int leakage_device;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public con_cfg[] con_cfg;
        }

        /// <summary>
        /// One 16-byte entry per connector, as filled by CONN_STATUS_GET.
        /// </summary>
        protected struct con_status
        {
            public int status;
            public int fault;
            public int state;
            public int cable_max_current;
        }

        protected struct start_charging
        {
            public int socket;
            public int protocol;
            public int timeout;
            public int locking;
        }

        protected struct charging_current
        {
            public int socket;
            public int max_current;
        }

        protected struct led_mode
        {
            public int socket;
            public int mode;
        }

        protected struct led_intensity
        {
            public int socket;
            public int intensity;
        }

        protected struct led_speed
        {
            public int socket;
            public int speed;
        }

        protected struct con_cfg
        {
            public int protocol;
            public int phases;
            public int max_current;
            public int type;
        }

        protected struct iec_15118_proto_failed
        {
            public int socket;
            public int fallback_protocol;
        }

        /// <summary>
        /// Byte arrays of 3, 17 and 33 bytes, matching the signature, SERIAL_LEN and MODEL_LEN
        /// sizes, for 53 bytes with no padding.
        /// </summary>
        protected struct fru_info
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
            public byte[] signature;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public byte[] serial_number;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] model_name;
        }

        /// <summary>
        /// Splits the low seven bits of flags into one boolean each, starting with bit 0, and casts
        /// state and fault straight to their enums. For example, flags 0x0A sets only the second
        /// and fourth booleans. Higher bits are ignored, and the timestamp is the UTC time of this
        /// call.
        /// </summary>
        protected static BE.ConnectorState CreateConnectorState(int connectorId, int flags, int fault, int state, int cableMaxCurrent)
        {
            return Common.BE.ConnectorStateFactory.Create(
                connectorId,
                (flags & 0x01) != 0,// IEC_IN_B_CP_DIFF
                (flags & 0x02) != 0,//IEC_PP_PLUGGED_IN,
                (flags & 0x04) != 0, //IEC_LATCH_MECH_OK,
                (flags & 0x08) != 0, //IEC_LOCKED,
                (flags & 0x10) != 0, //IEC_OVERHEATING,
                (flags & 0x20) != 0, //IEC_CONTACTOR_WELD,
                (flags & 0x40) != 0, //IEC_RCM_TEST_TIMEOUT,
                (Zenvibex.Charging.Common.BE.ConnectorStateEnum)state,
                (Zenvibex.Charging.Common.BE.ConnectorFault)fault,
                cableMaxCurrent,
                DateTime.UtcNow);
        }

        /// <summary>
        /// Widths of the packed code fields: an 8-bit number, an 8-bit type and a 14-bit size,
        /// which leaves bits 30 and 31 for the direction.
        /// </summary>
        private static uint _IOC_NRBITS = 8;
        private static uint _IOC_TYPEBITS = 8;

        private static uint _IOC_SIZEBITS = 14;

        private static uint _IOC_NRMASK = 255u;     /* ((1UL << _IOC_NRBITS)-1) */

        private static uint _IOC_NRSHIFT = 0;
        /// <summary>
        /// Static initializers run in text order, so these shifts must stay below the widths they
        /// add up, and every IEC_IOCTL_ code must stay below the shifts; placed above them, the
        /// values would read as zero. The resulting layout is number at bit 0, type at bit 8, size
        /// at bit 16 and direction at bit 30.
        /// </summary>
        private static uint _IOC_TYPESHIFT = (_IOC_NRSHIFT + _IOC_NRBITS);
        private static uint _IOC_SIZESHIFT = (_IOC_TYPESHIFT + _IOC_TYPEBITS);
        private static uint _IOC_DIRSHIFT = (_IOC_SIZESHIFT + _IOC_SIZEBITS);

        /*
         * Direction bits.
         */
        private static uint _IOC_NONE = 0U;
        /// <summary>
        /// Direction as seen from the caller: write sends data to the driver, read takes data back.
        /// </summary>
        private static uint _IOC_WRITE = 1U;
        private static uint _IOC_READ = 2U;

        /// <summary>
        /// ORs the four fields into place. For HW_VERSION_GET this gives (2 &lt;&lt; 30) | (8
        /// &lt;&lt; 16) | (0xcc &lt;&lt; 8) | 0 = 0x8008CC00. size is not masked, so it must stay
        /// below 16384 to keep clear of the direction bits.
        /// </summary>
        private static uint _IOC(uint dir, uint type, uint nr, uint size)
        {
            return (((dir) << (int)_IOC_DIRSHIFT) |
            ((type) << (int)_IOC_TYPESHIFT) |
            ((nr) << (int)_IOC_NRSHIFT) |
            ((size) << (int)_IOC_SIZESHIFT)
            );
        }
        /* used to create numbers */
        private static uint _IO(uint type, uint nr) { return _IOC(_IOC_NONE, (type), (nr), 0); }
        private static uint _IOR(uint type, uint nr, int size) { return _IOC(_IOC_READ, (type), (nr), (uint)(size)); }
        private static uint _IOW(uint type, uint nr, int size) { return _IOC(_IOC_WRITE, (type), (nr), (uint)(size)); }

        /// <summary>
        /// Recovers the command number from a packed code by keeping its low 8 bits.
        /// </summary>
        private static uint _IOC_NR(uint nr) { return nr & _IOC_NRMASK; }

        /// <summary>
        /// Type field shared by every request code below.
        /// </summary>
        protected static readonly uint IEC_IOCTL_MAGIC = 0xcc;

        protected static readonly uint IEC_IOCTL_HW_VERSION_GET = _IOR(IEC_IOCTL_MAGIC, 0, Marshal.SizeOf<version>(new version()));
        protected static readonly uint IEC_IOCTL_FW_VERSION_GET = _IOR(IEC_IOCTL_MAGIC, 1, Marshal.SizeOf<version>(new version()));
        protected static readonly uint IEC_IOCTL_DRV_VERSION_GET = _IOR(IEC_IOCTL_MAGIC, 2, Marshal.SizeOf<version>(new version()));

        /// <summary>
        /// Sized for MAX_CONNECTORS status entries: 2 × 16 = 32 bytes.
        /// </summary>
        protected static readonly uint IEC_IOCTL_CONN_STATUS_GET = _IOR(IEC_IOCTL_MAGIC, 3, MAX_CONNECTORS * Marshal.SizeOf<con_status>(new con_status()));
        protected static readonly uint IEC_IOCTL_CABLE_MAX_CURRENT_GET = _IOR(IEC_IOCTL_MAGIC, 4, 2 * sizeof(int));

        protected static readonly uint IEC_IOCTL_WATCHDOG_STOP = _IO(IEC_IOCTL_MAGIC, 5);
        protected static readonly uint IEC_IOCTL_WATCHDOG_START = _IO(IEC_IOCTL_MAGIC, 6);

        protected static readonly uint IEC_IOCTL_RESET_IEC = _IO(IEC_IOCTL_MAGIC, 7);

        // setters
        protected static readonly uint IEC_IOCTL_CONFIG_SET = _IOW(IEC_IOCTL_MAGIC, 8, Marshal.SizeOf<config>(new config()));

        /// <summary>
        /// Setter codes use the write direction. The single-int ones encode a size of 4 bytes.
        /// </summary>
        protected static readonly uint IEC_IOCTL_CHARGING_START = _IOW(IEC_IOCTL_MAGIC, 9, Marshal.SizeOf<start_charging>(new start_charging()));
        protected static readonly uint IEC_IOCTL_CHARGING_PAUSE = _IOW(IEC_IOCTL_MAGIC, 10, sizeof(int));
        protected static readonly uint IEC_IOCTL_CHARGING_CONTINUE = _IOW(IEC_IOCTL_MAGIC, 11, sizeof(int));
        protected static readonly uint IEC_IOCTL_CHARGING_STOP = _IOW(IEC_IOCTL_MAGIC, 12, sizeof(int));

        protected static readonly uint IEC_IOCTL_CHARGING_CURRENT_SET = _IOW(IEC_IOCTL_MAGIC, 13, Marshal.SizeOf<charging_current>(new charging_current()));

        protected static readonly uint IEC_IOCTL_CONNECTOR_UNLOCK = _IOW(IEC_IOCTL_MAGIC, 14, sizeof(int));
        protected static readonly uint IEC_IOCTL_CONNECTOR_LOCK = _IOW(IEC_IOCTL_MAGIC, 15, sizeof(int));
        protected static readonly uint IEC_IOCTL_LID_UNLOCK = _IOW(IEC_IOCTL_MAGIC, 16, sizeof(int));

        protected static readonly uint IEC_IOCTL_STATUS_LED_MODE_SET = _IOW(IEC_IOCTL_MAGIC, 17, Marshal.SizeOf<led_mode>(new led_mode()));
        protected static readonly uint IEC_IOCTL_STATUS_LED_INTENSITY_SET = _IOW(IEC_IOCTL_MAGIC, 18, Marshal.SizeOf<led_intensity>(new led_intensity()));
        protected static readonly uint IEC_IOCTL_STATUS_LED_SPEED_SET = _IOW(IEC_IOCTL_MAGIC, 19, Marshal.SizeOf<led_speed>(new led_speed()));

        protected static readonly uint IEC_IOCTL_TRIP_RCD = _IOW(IEC_IOCTL_MAGIC, 20, sizeof(int));
        protected static readonly uint IEC_IOCTL_RESET_FAULT = _IOW(IEC_IOCTL_MAGIC, 21, sizeof(int));

        protected static readonly uint IEC_IOCTL_15118_PROTO_FAILED = _IOW(IEC_IOCTL_MAGIC, 22, Marshal.SizeOf<iec_15118_proto_failed>(new iec_15118_proto_failed()));

        protected static readonly uint IEC_IOCTL_CONTACTOR_ON = _IOW(IEC_IOCTL_MAGIC, 23, sizeof(int));
        protected static readonly uint IEC_IOCTL_CONTACTOR_OFF = _IOW(IEC_IOCTL_MAGIC, 24, sizeof(int));

        protected static readonly uint IEC_IOCTL_SET_AVAILABLE = _IOW(IEC_IOCTL_MAGIC, 25, sizeof(int));
        protected static readonly uint IEC_IOCTL_SET_UNAVAILABLE = _IOW(IEC_IOCTL_MAGIC, 26, sizeof(int));

        protected static readonly uint IEC_IOCTL_CONFIG_GET = _IOR(IEC_IOCTL_MAGIC, 27, Marshal.SizeOf<config>(new config()));

        /// <summary>
        /// Sized by SERIAL_LEN and MODEL_LEN, so the byte arrays passed with these codes should
        /// have those lengths.
        /// </summary>
        protected static readonly uint IEC_IOCTL_SERIALNUMBER_GET = _IOR(IEC_IOCTL_MAGIC, 28, SERIAL_LEN);
        protected static readonly uint IEC_IOCTL_MODELNAME_GET = _IOR(IEC_IOCTL_MAGIC, 29, MODEL_LEN);

        protected static readonly uint IEC_IOCTL_SERIALNUMBER_SET = _IOR(IEC_IOCTL_MAGIC, 30, SERIAL_LEN);
        protected static readonly uint IEC_IOCTL_MODELNAME_SET = _IOR(IEC_IOCTL_MAGIC, 31, MODEL_LEN);

        protected static readonly uint IEC_IOCTL_UPDATE_FW = _IO(IEC_IOCTL_MAGIC, 32);

        protected static readonly uint IEC_IOCTL_SIGNATURE_GET = _IOR(IEC_IOCTL_MAGIC, 33, 3);

        protected static readonly uint IEC_IOCTL_DOOR_OPEN_PROXIMITY_GET = _IOR(IEC_IOCTL_MAGIC, 34, sizeof(int));

        protected static readonly uint IEC_IOCTL_TEST_BENDER = _IOW(IEC_IOCTL_MAGIC, 35, sizeof(int));

        protected static readonly uint IEC_IOCTL_CONNECTOR_LOCK_STATUS_GET = _IOR(IEC_IOCTL_MAGIC, 36, 2 * sizeof(int));

        /// <summary>
        /// Holds 32, the command number kept in UPDATE_FW's code.
        /// </summary>
        protected static readonly uint IEC_IOC_MAXNR = _IOC_NR(IEC_IOCTL_UPDATE_FW);
    }
}
