using System.Threading.Tasks;

namespace Zenvibex.Charging.ChargePoint.Drivers.Fakes
{
    /// <summary>
    /// Simulated board without a modem: commands succeed and queries have no information (null).
    /// </summary>
    internal class Modem : IModem
    {
        public Task<bool> Toggle(bool enable) => Task.FromResult(true);

        public Task<bool> UnlockPin(string type, string pin) => Task.FromResult(true);

        public Task<ModemInfo?> GetModemInfo() => Task.FromResult<ModemInfo?>(null);

        public Task<SimInfo?> GetSimInfo() => Task.FromResult<SimInfo?>(null);

        public Task<MobileRegistration?> GetRegistration() => Task.FromResult<MobileRegistration?>(null);

        public Task Apply() => Task.CompletedTask;
    }
}
