/*
 * Declares Tmds.DBus proxy contracts for the oFono telephony daemon, covering modem listing and
 * per-object interfaces for SIM, network registration, packet data contexts, LTE, radio settings,
 * messaging, supplementary services, voice calls and cell monitoring. Each interface is bound at
 * run time to a bus name and object path. Its methods map to D-Bus methods without the Async
 * suffix, and its Watch...Async members subscribe to the named signal until the returned object is
 * disposed. Several interfaces pair GetPropertiesAsync, a full snapshot, with PropertyChanged,
 * which reports one property at a time. Subscribing before taking the snapshot means no change can
 * fall between the two.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Tmds.DBus;

namespace Zenvibex.Charging.ChargePoint.Drivers.Ofono
{
	[DBusInterface("org.ofono.AllowedAccessPoints")]
	internal interface IAllowedAccessPoints : IDBusObject
	{
		Task<string[]> GetAllowedAccessPointsAsync();
	}

	[DBusInterface("org.ofono.ConnectionContext")]
	internal interface IConnectionContext : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task SetPropertyAsync(string Property, object Value);
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.ConnectionManager")]
	internal interface IConnectionManager : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task SetPropertyAsync(string Property, object Value);
		/// <summary>
		/// Returns the object path of the newly created context. GetContextsAsync lists paths of
		/// the same kind, and RemoveContextAsync expects one.
		/// </summary>
		Task<ObjectPath> AddContextAsync(string Type);
		Task RemoveContextAsync(ObjectPath Path);
		Task DeactivateAllAsync();
		Task<(ObjectPath, IDictionary<string, object>)[]> GetContextsAsync();
		Task ResetContextsAsync();
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
		/// <summary>
		/// ContextAdded delivers the new context's path together with its whole property set, while
		/// ContextRemoved delivers only the path, so anything cached per context has to be keyed by
		/// path.
		/// </summary>
		Task<IDisposable> WatchContextAddedAsync(Action<(ObjectPath, IDictionary<string, object>)> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchContextRemovedAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.LongTermEvolution")]
	internal interface ILongTermEvolution : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task SetPropertyAsync(string Property, object Value);
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}

	/// <summary>
	/// The paths returned here and in ModemAdded identify modems, and ModemRemoved reports only the
	/// path of the modem that went away.
	/// </summary>
	[DBusInterface("org.ofono.Manager")]
	internal interface IManager : IDBusObject
	{
		Task<(ObjectPath, IDictionary<string, object>)[]> GetModemsAsync();
		Task<IDisposable> WatchModemAddedAsync(Action<(ObjectPath, IDictionary<string, object>)> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchModemRemovedAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.MessageManager")]
	internal interface IMessageManager : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task SetPropertyAsync(string Property, object Value);
		Task<ObjectPath> SendMessageAsync(string To, string Text);
		Task<(ObjectPath, IDictionary<string, object>)[]> GetMessagesAsync();
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
		/// <summary>
		/// IncomingMessage and ImmediateMessage carry the message text with an info dictionary and
		/// no object path, whereas MessageAdded and MessageRemoved carry message object paths.
		/// </summary>
		Task<IDisposable> WatchIncomingMessageAsync(Action<(string, IDictionary<string, object>)> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchImmediateMessageAsync(Action<(string, IDictionary<string, object>)> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchMessageAddedAsync(Action<(ObjectPath, IDictionary<string, object>)> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchMessageRemovedAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.MessageWaiting")]
	internal interface IMessageWaiting : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task SetPropertyAsync(string Property, object Value);
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.Modem")]
	internal interface IModem : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		/// <summary>
		/// Value travels as a variant typed by its runtime type, so it must be boxed as the exact
		/// .NET type matching the property's D-Bus type, for example a bool for a boolean property.
		/// </summary>
		Task SetPropertyAsync(string Property, object Value);
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.NetworkMonitor")]
	internal interface INetworkMonitor : IDBusObject
	{
		Task<IDictionary<string, object>> GetServingCellInformationAsync();
		/// <summary>
		/// Path is an agent object exported by the caller, and UnregisterAgentAsync expects that
		/// same path back.
		/// </summary>
		Task RegisterAgentAsync(ObjectPath Path, uint Period);
		Task UnregisterAgentAsync(ObjectPath Agent);
		/// <summary>
		/// Each neighbouring cell arrives as a one-field tuple wrapping its property dictionary.
		/// Tmds.DBus maps every D-Bus struct to a tuple, so a struct holding only a dictionary
		/// becomes ValueTuple&lt;T&gt;, read through Item1.
		/// </summary>
		Task<ValueTuple<IDictionary<string, object>>[]> GetNeighbouringCellInformationAsync();
	}

	[DBusInterface("org.ofono.NetworkOperator")]
	internal interface INetworkOperator : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task RegisterAsync();
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.NetworkRegistration")]
	internal interface INetworkRegistration : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task RegisterAsync();
		Task<(ObjectPath, IDictionary<string, object>)[]> GetOperatorsAsync();
		/// <summary>
		/// Returns operator paths with their properties in the same shape as GetOperatorsAsync, and
		/// each path can be bound to INetworkOperator.
		/// </summary>
		Task<(ObjectPath, IDictionary<string, object>)[]> ScanAsync();
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.PushNotification")]
	internal interface IPushNotification : IDBusObject
	{
		Task RegisterAgentAsync(ObjectPath Path);
		Task UnregisterAgentAsync(ObjectPath Path);
	}

	[DBusInterface("org.ofono.RadioSettings")]
	internal interface IRadioSettings : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task SetPropertyAsync(string Property, object Value);
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.SimManager")]
	internal interface ISimManager : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task SetPropertyAsync(string Property, object Value);
		/// <summary>
		/// Each PIN operation names the PIN type as its first string and then takes the values it
		/// checks or sets.
		/// </summary>
		Task ChangePinAsync(string Type, string Oldpin, string Newpin);
		Task EnterPinAsync(string Type, string Pin);
		Task ResetPinAsync(string Type, string Puk, string Newpin);
		Task LockPinAsync(string Type, string Pin);
		Task UnlockPinAsync(string Type, string Pin);
		/// <summary>
		/// Id is a single byte, so an icon id can only range from 0 to 255, and the icon comes back
		/// as raw bytes.
		/// </summary>
		Task<byte[]> GetIconAsync(byte Id);
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.SmartMessaging")]
	internal interface ISmartMessaging : IDBusObject
	{
		/// <summary>
		/// The same agent path registered here must be passed to UnregisterAgentAsync.
		/// </summary>
		Task RegisterAgentAsync(ObjectPath Path);
		Task UnregisterAgentAsync(ObjectPath Path);
		/// <summary>
		/// Card and Appointment are marshalled as D-Bus byte arrays, and each call returns an
		/// object path for the outgoing message.
		/// </summary>
		Task<ObjectPath> SendBusinessCardAsync(string To, byte[] Card);
		Task<ObjectPath> SendAppointmentAsync(string To, byte[] Appointment);
	}

	[DBusInterface("org.ofono.SupplementaryServices")]
	internal interface ISupplementaryServices : IDBusObject
	{
		/// <summary>
		/// The second element is a D-Bus variant surfaced as object, so its concrete type must be
		/// checked before casting.
		/// </summary>
		Task<(string, object)> InitiateAsync(string Command);
		Task<string> RespondAsync(string Reply);
		Task CancelAsync();
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task<IDisposable> WatchNotificationReceivedAsync(Action<string> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchRequestReceivedAsync(Action<string> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
	}

	[DBusInterface("org.ofono.VoiceCallManager")]
	internal interface IVoiceCallManager : IDBusObject
	{
		Task<IDictionary<string, object>> GetPropertiesAsync();
		Task<ObjectPath> DialAsync(string Number, string HideCallerid);
		Task DialLastAsync();
		Task DialMemoryAsync(uint MemoryLocation);
		Task TransferAsync();
		Task SwapCallsAsync();
		Task ReleaseAndAnswerAsync();
		Task ReleaseAndSwapAsync();
		Task HoldAndAnswerAsync();
		Task HangupAllAsync();
		Task<ObjectPath[]> PrivateChatAsync(ObjectPath Call);
		Task<ObjectPath[]> CreateMultipartyAsync();
		Task HangupMultipartyAsync();
		Task SendTonesAsync(string SendTones);
		Task<(ObjectPath, IDictionary<string, object>)[]> GetCallsAsync();
		/// <summary>
		/// Forwarded and BarringActive each deliver one string per signal. The handler runs for
		/// every signal until the returned object is disposed, and onError, if given, receives
		/// failures of the subscription.
		/// </summary>
		Task<IDisposable> WatchForwardedAsync(Action<string> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchBarringActiveAsync(Action<string> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchPropertyChangedAsync(Action<(string, object)> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchCallAddedAsync(Action<(ObjectPath, IDictionary<string, object>)> handler, Action<Exception> onError = null);
		Task<IDisposable> WatchCallRemovedAsync(Action<ObjectPath> handler, Action<Exception> onError = null);
	}
}
