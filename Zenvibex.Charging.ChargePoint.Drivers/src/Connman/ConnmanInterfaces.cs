/*
 * Declares Tmds.DBus proxy contracts for the ConnMan network daemon's manager, service and
 * technology objects. Tmds.DBus builds an implementation of each interface at run time for a given
 * bus name and object path. Each method maps to the D-Bus method of the same name without the
 * Async suffix. Each Watch...Async member subscribes to the signal it names until the returned
 * object is disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Tmds.DBus;

namespace Zenvibex.Charging.ChargePoint.Drivers.Connman
{
	[DBusInterface("net.connman.Manager")]
	internal interface IManager : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		/// <summary>
		/// Value is sent as a D-Bus variant whose type follows the object's runtime type, so a
		/// boxed int and a boxed uint reach the daemon as different D-Bus types.
		/// </summary>
		Task SetPropertyAsync(string Name, object Value);
		Task<(ObjectPath, IDictionary<string, object>)[]> GetTechnologiesAsync();
		Task RemoveProviderAsync(ObjectPath Provider);
		Task<(ObjectPath, IDictionary<string, object>)[]> GetServicesAsync();
		Task<(ObjectPath, IDictionary<string, object>)[]> GetPeersAsync();
		Task<string[]> GetTetheringClientsAsync();
		Task<ObjectPath> ConnectProviderAsync(IDictionary<string, object> Provider);
		Task RegisterAgentAsync(ObjectPath Path);
		Task UnregisterAgentAsync(ObjectPath Path);
		Task RegisterCounterAsync(ObjectPath Path, uint Accuracy, uint Period);
		Task UnregisterCounterAsync(ObjectPath Path);
		Task<ObjectPath> CreateSessionAsync(IDictionary<string, object> Settings, ObjectPath Notifier);
		Task DestroySessionAsync(ObjectPath Session);
		/// <summary>
		/// The third element is a file descriptor received over the bus. The caller owns this
		/// handle and must dispose it to close the descriptor; ReleasePrivateNetworkAsync does not
		/// do that.
		/// </summary>
		Task<(ObjectPath, IDictionary<string, object>, CloseSafeHandle)> RequestPrivateNetworkAsync();
		Task ReleasePrivateNetworkAsync(ObjectPath Path);
		Task RegisterPeerServiceAsync(IDictionary<string, object> Specification, bool Master);
		Task UnregisterPeerServiceAsync(IDictionary<string, object> Specification);
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchTechnologyAddedAsync(Action<(ObjectPath, IDictionary<string, object>)> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchTechnologyRemovedAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
		/// <summary>
		/// The handler gets one tuple per signal: first the changed or added services with their
		/// properties, then the paths of the removed services.
		/// </summary>
		Task<IDisposable> WatchServicesChangedAsync(Action<((ObjectPath, IDictionary<string, object>)[], ObjectPath[])> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchPeersChangedAsync(Action<((ObjectPath, IDictionary<string, object>)[], ObjectPath[])> handler, Action<Exception> onError = null);
	}

	[DBusInterface("net.connman.Service")]
	internal interface IService : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task SetPropertyAsync(string Name, object Value);
		Task ClearPropertyAsync(string Name);
		Task ConnectAsync();
		Task DisconnectAsync();
		Task RemoveAsync();
		Task MoveBeforeAsync(ObjectPath Service);
		Task MoveAfterAsync(ObjectPath Service);
		Task ResetCountersAsync();
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}

	[DBusInterface("net.connman.Technology")]
	internal interface ITechnology : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task SetPropertyAsync(string Name, object Value);
		Task ScanAsync();
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}
}
