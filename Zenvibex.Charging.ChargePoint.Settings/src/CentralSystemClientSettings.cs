/*
 * Configures the client link to the central system. It covers the server list, connection, retry,
 * heartbeat and WebSocket timing, per-message-type call limits, authorize and event counters,
 * meter value settings and OCPP rule switches. Nearly every scalar is marked RestartRequired and
 * bounded by an IntRange or TimeSpanRange attribute next to its default.
 * CommunicationCheckerSettings groups the intervals for recovering from lost communication.
 */
using System;
using Zenvibex.Charging.Common.Settings;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class CentralSystemClientSettings
	{
		/// <summary>
		/// Starts with exactly one server whose URL is empty.
		/// CentralSystemCommunicationSettings.GetPrimaryCenterProtocol reads only index 0, so the
		/// order of this array decides which protocol counts as primary.
		/// </summary>
		public CentralSystemClientCommunicationSettings[] Servers { get; set; } = new CentralSystemClientCommunicationSettings[]
		{
			new CentralSystemClientCommunicationSettings()
		};

		/// <summary>
		/// Has no default, so it stays null until it is set or read from a stored file.
		/// </summary>
		[RestartRequired]
		[ObfuscateAttribute]
		public string AuthorizationKey { get; set; }

		[RestartRequired]
		[TimeSpanRange(2, 300)]
		public TimeSpan ConnectionTimeOut { get; set; } = TimeSpan.FromSeconds(30);

		public CommunicationCheckerSettings CommunicationChecker { get; set; } = new CommunicationCheckerSettings();

		[RestartRequired]
		[TimeSpanRange(1, 120)]
		public TimeSpan FirstSendingTimeout { get; set; } = TimeSpan.FromSeconds(60);

		[RestartRequired]
		[TimeSpanRange(10, 1800)]
		public TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(30);

		[RestartRequired]
		[TimeSpanRange(10, 1800)]
		public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromMinutes(30);

		[RestartRequired]
		[TimeSpanRange(10, 1800)]
		public TimeSpan WebSocketPingInterval { get; set; } = TimeSpan.FromMinutes(1);

		[RestartRequired]
		[TimeSpanRange(2, 60)]

		public TimeSpan WebSocketMessageTimeOut { get; set; } = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Defaults to 2 within the 1 to 10 range.
		/// </summary>
		[RestartRequired]
		[IntRange(1, 10)]
		public int NumRetries { get; set; } = 2;

		[RestartRequired]
		[IntRange(10, 100)]
		public int MaxAuthorizeCounter { get; set; } = 30;

		[RestartRequired]
		[IntRange(50, 1000)]
		public int MaxEventCounter { get; set; } = 500;

		[RestartRequired]
		[TimeSpanRange(60, 3600)]
		public TimeSpan AuthorizeCounterInterval { get; set; } = TimeSpan.FromMinutes(30);

		[RestartRequired]
		[TimeSpanRange(60, 3600)]
		public TimeSpan EventCounterInterval { get; set; } = TimeSpan.FromDays(1);

		[RestartRequired]
		[IntRange(10, 100)]
		public int MaxAuthorizeCalls { get; set; } = 100;

		[RestartRequired]
		[IntRange(10, 100)]
		public int MaxDataTransferCalls { get; set; } = 100;

		[RestartRequired]
		[IntRange(10, 100)]
		public int MaxDiagnosticsStatusCalls { get; set; } = 50;

		[RestartRequired]
		[IntRange(10, 100)]
		public int MaxFirmwareStatusCalls { get; set; } = 50;

		/// <summary>
		/// Allows up to 2000 calls, a higher ceiling than the other call limits, and defaults to
		/// 720.
		/// </summary>
		[RestartRequired]
		[IntRange(10, 2000)]
		public int MaxMeterValuesCalls
		{
			get; set;
		} = 720;

		[RestartRequired]
		[IntRange(10, 1000)]
		public int MaxStatusNotificationCalls { get; set; } = 200;

		[RestartRequired]
		[IntRange(10, 1000)]
		public int MaxEventNotificationCalls { get; set; } = 200;

		[RestartRequired]
		[IntRange(10, 1000)]
		public int MaxStartStopTransactionCalls { get; set; } = 100;

		[RestartRequired]
		public bool WebSocketSendNullValues { get; set; }

		/// <summary>
		/// MeterValues has no RestartRequired attribute, unlike most of the scalar members above.
		/// </summary>
		public MeterValuesSettings MeterValues { get; set; } = new MeterValuesSettings();

		[RestartRequired]
		public bool ObeyOcppNotificationRules { get; set; }

		[RestartRequired]
		public bool ObeyOcppInfoFieldLength { get; set; }
	} // CentralSystemClientSettings

	/// <summary>
	/// Intervals used when the central system cannot be reached. Each one is marked
	/// RestartRequired.
	/// </summary>
	public class CommunicationCheckerSettings
	{
		[RestartRequired]
		[TimeSpanRange(60, 86400)]
		public TimeSpan NoCommunicationEthernetResetInterval { get; set; } = TimeSpan.FromMinutes(15);

		/// <summary>
		/// The upper bound 7*24*3600 evaluates to 604800, the number of seconds in a week. The
		/// default of eight hours lies inside that range.
		/// </summary>
		[RestartRequired]
		[TimeSpanRange(60, 7*24*3600)]
		public TimeSpan NoCommunicationResetInterval { get; set; } = TimeSpan.FromHours(8);

		[RestartRequired]
		[TimeSpanRange(1, 7200)]
		public TimeSpan AfterChargingWaitInterval { get; set; } = TimeSpan.FromHours(1);
	}
} // Zenvibex.Charging.ChargePoint.Settings
