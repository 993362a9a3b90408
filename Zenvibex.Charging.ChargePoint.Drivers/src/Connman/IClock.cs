/*
 * Declares the internal D-Bus clock interface for Tmds.DBus, reading all properties as a
 * name-to-value dictionary and setting one property by name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Tmds.DBus;

[assembly: InternalsVisibleTo(Tmds.DBus.Connection.DynamicAssemblyName)]

namespace Zenvibex.Charging.ChargePoint.Drivers.Connman
{
    [DBusInterface("net.connman.Clock")]
    interface IClock : IDBusObject
    {
        Task<IDictionary<string, object>> GetPropertiesAsync();
        Task SetPropertyAsync(string Name, object Value);
        /// <summary>
        /// Disposing the returned handle ends the subscription; onError receives exceptions raised
        /// while watching.
        /// </summary>
        Task<IDisposable> WatchPropertyChangedAsync(Action<(string Name, object Value)> handler, Action<Exception> onError = null);
    }
}
