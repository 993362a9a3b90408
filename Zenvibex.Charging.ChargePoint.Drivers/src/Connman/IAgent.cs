/*
 * Declares an internal D-Bus agent interface for Tmds.DBus; the assembly attribute lets its
 * generated dynamic assembly see these internal types.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Tmds.DBus;

[assembly: InternalsVisibleTo(Tmds.DBus.Connection.DynamicAssemblyName)]

namespace Zenvibex.Charging.ChargePoint.Drivers.Connman
{
    [DBusInterface("net.connman.iwd.Agent")]
    interface IAgent : IDBusObject
    {
        Task ReleaseAsync();
        Task<string> RequestPassphraseAsync(ObjectPath Path);
        Task CancelAsync(string Reason);
    }
}
