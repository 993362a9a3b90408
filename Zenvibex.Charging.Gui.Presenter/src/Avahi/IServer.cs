/*
 * Declares the Tmds.DBus proxy contract for the Avahi daemon's org.freedesktop.Avahi.Server
 * interface, so calls made through it become D-Bus method calls on the bus. Each method name
 * without its Async suffix is the D-Bus member called, and the order of parameters and tuple
 * elements mirrors the wire signature. The browser and resolver creators return only an
 * ObjectPath, and a caller needs a separate proxy for that path to use the object.
 * WatchStateChangedAsync subscribes to the server's StateChanged signal until the returned
 * IDisposable is disposed.
 */
using System;
using Tmds.DBus;
using System.Threading.Tasks;

namespace Zenvibex.Charging.Gui.Presenter.Avahi
{
    [DBusInterfaceAttribute("org.freedesktop.Avahi.Server")]
    interface IServer : IDBusObject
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
        /// <summary>
        /// The nested tuple is a D-Bus struct inside the reply, and byte[][] carries a list of byte
        /// arrays, so reordering any element breaks unmarshalling.
        /// </summary>
        Task<(int, int, string, string, string, string, int, (string, ushort, byte[][], uint))> ResolveServiceAsync(int Interface, int Protocol, string Name, string Type, string Domain, int Aprotocol, uint Flags);
        Task<ObjectPath> EntryGroupNewAsync();
        Task<ObjectPath> DomainBrowserNewAsync(int Interface, int Protocol, string Domain, int Btype, uint Flags);
        Task<ObjectPath> ServiceTypeBrowserNewAsync(int Interface, int Protocol, string Domain, uint Flags);
        Task<ObjectPath> ServiceBrowserNewAsync(int Interface, int Protocol, string Type, string Domain, uint Flags);
        Task<ObjectPath> ServiceResolverNewAsync(int Interface, int Protocol, string Name, string Type, string Domain, int Aprotocol, uint Flags);
        Task<ObjectPath> HostNameResolverNewAsync(int Interface, int Protocol, string Name, int Aprotocol, uint Flags);
        Task<ObjectPath> AddressResolverNewAsync(int Interface, int Protocol, string Address, uint Flags);
        Task<ObjectPath> RecordBrowserNewAsync(int Interface, int Protocol, string Name, ushort Clazz, ushort Type, uint Flags);
        Task<IDisposable> WatchStateChangedAsync(Action<(int State, string Error)> handler, Action<Exception> onError = null);
    }
}
