/*
 * Declares the same Tmds.DBus proxy shape for the org.freedesktop.Avahi.Server2 interface. The
 * query and host-name methods match IServer one for one. Each browser and resolver creator is
 * named with Prepare instead of New and still returns only an ObjectPath to the created object.
 * Method names without the Async suffix are the D-Bus members invoked, and a Watch method maps to
 * the signal it names.
 */
using System;
using Tmds.DBus;
using System.Threading.Tasks;

namespace Zenvibex.Charging.Gui.Presenter.Avahi
{
    [DBusInterfaceAttribute("org.freedesktop.Avahi.Server2")]
    interface IServer2 : IDBusObject
    {
        Task<string> GetVersionStringAsync();
        Task<uint> GetAPIVersionAsync();
        Task<string> GetHostNameAsync();
        Task SetHostNameAsync (string Name);
        Task<string> GetHostNameFqdnAsync();
        Task<string> GetDomainNameAsync();
        Task<bool> IsNSSSupportAvailableAsync();
        Task<int> GetStateAsync();
        Task<uint> GetLocalServiceCookieAsync();
        Task<string> GetAlternativeHostNameAsync(string Name);
        Task<string> GetAlternativeServiceNameAsync(string Name);
        Task<string> GetNetworkInterfaceNameByIndexAsync(int Index);
        Task<int> GetNetworkInterfaceIndexByNameAsync(string Name);
        Task<(int, int, string, int, string, uint)> ResolveHostNameAsync(int Interface, int Protocol, string Name, int Aprotocol, uint Flags);
        Task<(int, int, int, string, string, uint)> ResolveAddressAsync(int Interface, int Protocol, string Address, uint Flags);
        Task<(int, int, string, string, string, string, int, (string, ushort, byte[][], uint))> ResolveServiceAsync(int Interface, int Protocol, string Name, string Type, string Domain, int Aprotocol, uint Flags);
        Task<ObjectPath> EntryGroupNewAsync();
        /// <summary>
        /// The Prepare calls take the same arguments, in the same order, as the matching New calls
        /// in IServer.
        /// </summary>
        Task<ObjectPath> DomainBrowserPrepareAsync(int Interface, int Protocol, string Domain, int Btype, uint Flags);
        Task<ObjectPath> ServiceTypeBrowserPrepareAsync(int Interface, int Protocol, string Domain, uint Flags);
        Task<ObjectPath> ServiceBrowserPrepareAsync(int Interface, int Protocol, string Type, string Domain, uint Flags);
        Task<ObjectPath> ServiceResolverPrepareAsync(int Interface, int Protocol, string Name, string Type, string Domain, int Aprotocol, uint Flags);
        Task<ObjectPath> HostNameResolverPrepareAsync(int Interface, int Protocol, string Name, int Aprotocol, uint Flags);
        Task<ObjectPath> AddressResolverPrepareAsync(int Interface, int Protocol, string Address, uint Flags);
        Task<ObjectPath> RecordBrowserPrepareAsync(int Interface, int Protocol, string Name, ushort Clazz, ushort Type, uint Flags);
        /// <summary>
        /// The handler receives the state code and an error string; onError is optional and
        /// defaults to null.
        /// </summary>
        Task<IDisposable> WatchStateChangedAsync(Action<(int State, string Error)> handler, Action<Exception> onError = null);
    }
}
