/*
 * Describes a cellular modem: data structs for the modem, SIM, visible operators and current
 * registration with their status enums, and an async interface that powers the modem, unlocks a
 * PIN, reads modem, SIM and registration info, and applies settings.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Zenvibex.Charging.ChargePoint.Drivers
{
    public struct MobileOperator
    {
        public string Name;
        public MobileOperatorStatus Status;
        public string CountryCode;
        public string NetworkCode;
        /// <summary>
        /// One operator can list several technologies, while a registration holds just one.
        /// </summary>
        public string[] Technologies;
    }

    public enum MobileOperatorStatus
    {
        Unknown,
        Available,
        Current,
        Forbidden
    }

    public struct MobileRegistration
    {
        public string Name;
        public MobileRegistrationStatus Status;
        public string CountryCode;
        public string NetworkCode;
        public string Technology;
        /// <summary>
        /// Nullable, so an unreported strength stays distinct from a strength of zero.
        /// </summary>
        public int? Strength;
    }

    public enum MobileRegistrationStatus
    {
        Unregistered,
        Registered,
        Searching,
        Denied,
        Unknown,
        Roaming
    }

    public struct ModemInfo
    {
        public bool Powered;
        public bool Online;
        public string Name;
        public string Manufacturer;
        public string Model;
        public string Revision;
        public string Serial;
    }

    public struct SimInfo
    {
        public bool Present;
        public string Imsi;
        public string Iccid;
        public string CountryCode;
        public string NetworkCode;
        /// <summary>
        /// A string rather than a flag, so it can name which code is required.
        /// </summary>
        public string PinRequired;
    }

    public interface IModem
    {
        Task<bool> Toggle(bool enable);

        /// <summary>
        /// The type argument selects which PIN kind the given code unlocks.
        /// </summary>
        Task<bool> UnlockPin(string type, string pin);

        /// <summary>
        /// The three getters return nullable structs, so callers must handle null before reading
        /// fields.
        /// </summary>
        Task<ModemInfo?> GetModemInfo();

        Task<SimInfo?> GetSimInfo();

        Task<MobileRegistration?> GetRegistration();

        Task Apply();
    }
}
