/*
 * Connects the charge point logic to the GUI app over a comms client and carries messages both
 * ways. Incoming GUI events are put on the shared event queue that GuiController consumes, and
 * data and payment requests are answered straight from the handlers. Outgoing state changes and
 * level closes are chained one after another and go through SendOrCacheAsync, which a single-slot
 * semaphore serialises. SendOrCacheAsync keeps at most one unsent message and resends it when the
 * client reconnects or before the next send.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Comm;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Gui.Common;
using Zenvibex.Charging.ChargePoint.Drivers;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Zenvibex.Charging.ChargePoint.Common;
using Zenvibex.Charging.ChargePoint.Services;

namespace Zenvibex.Charging.ChargePoint.Logic.Gui
{
	internal class GuiCommunicator : IDisposable
	{
		private static readonly ILogger _log = LoggerFactory.CreateLogger();

		private static EventThreadStateSnapshot EventThreadState => EventThreadStateSnapshotProvider.Get();

		private readonly DataRequestHandler _dataRequestHandler;
		private readonly Zenvibex.Charging.Common.Comm.Client _client;
		private readonly CancellationTokenSource _cancellationSource = new CancellationTokenSource();
		private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
		private readonly object _sendOrder = new object();
		private Task _lastSend = Task.CompletedTask;

		private readonly TimeSpan _commTimeout;
		private readonly AppId _appId;
		private object _unsentMessage;

		public GuiCommunicator(Zenvibex.Charging.Common.Comm.Client client, TimeSpan commTimeout, AppId appId,
			DriverCollection drivers, BlockingCollection<GuiTriggerEvent> eventQueue)
		{
			_dataRequestHandler = new DataRequestHandler(client, drivers);
			_client = client;
			// With no request, SendOrCacheAsync only flushes the cached message, so each reconnect
			// retries whatever could not be sent while offline.
			_client.Connected += async (sender, args) => { await SendOrCacheAsync(); };
			_commTimeout = commTimeout;
			_appId = appId;

			// register received events
			_client.Register<GuiTriggerEvent, dynamic>((wire, req) =>
			{
				// Adding to a BlockingCollection after CompleteAdding throws, so events that
				// arrive once GuiController.Stop has run are dropped instead.
				if (!eventQueue.IsAddingCompleted)
				{
					eventQueue.Add(req);
				}

				return null;
			});

			// register received data requests
			_client.Register<PinEnteredRequest, dynamic>((wire, req) => DataRequestHandler.PinEnteredScreenData(req));

			_client.Register<SystemInformationScreenRequest, SystemInformationScreenResponse>((wire, req) => _dataRequestHandler.GetSystemInformationScreenData(req));

			_client.Register<PaymentConnectorCheckRequest, PaymentConnectorCheckResponse>((wire, req) => PaymentServiceProvider.GetService().ResolveConnector(req));

			_client.Register<PaymentPreauthorizationRequest, dynamic>((wire, req) =>
			{
				PaymentServiceProvider.GetService().Preauthorize(req);
				return null;
			});

			_client.Register<UserClosedPaymentUiEvent, dynamic>((wire, req) =>
			{
				if (!eventQueue.IsAddingCompleted)
				{
					eventQueue.Add(req);
				}

				return null;
			});

			_client.Register<SetDepartureTimeUiEvent, dynamic>((wire, req) =>
			{
				if (!eventQueue.IsAddingCompleted)
				{
					eventQueue.Add(req);
				}

				return null;
			});

			_client.Register<SetChargingModeUiEvent, dynamic>((wire, req) =>
			{
				if (!eventQueue.IsAddingCompleted)
				{
					eventQueue.Add(req);
				}

				return null;
			});

			_client.Register<StopChargingUiEvent, dynamic>((wire, req) =>
			{
				if (!eventQueue.IsAddingCompleted)
				{
					eventQueue.Add(req);
				}

				return null;
			});

			_client.Register<ResetUiEvent, dynamic>((wire, req) =>
			{
				if (!eventQueue.IsAddingCompleted)
				{
					eventQueue.Add(req);
				}

				return null;
			});
		}

		public void Connect()
		{
			_client.Connect();
		}

		private async Task SendOrCacheAsync(object request = null)
		{
			// The single-slot semaphore makes the cache check, the resend and the new send one
			// step, so two sends never race on _unsentMessage.
			await _semaphore.WaitAsync(_cancellationSource.Token);

			try
			{
				if (!_client.IsConnected)
				{
					if (request != null)
					{
						_unsentMessage = request;

						_log.Warn("Client not connected, storing message {0}", JsonHelper.Serialize(request));
					}

					return;
				}

				// The cached message is retried before the new one so the app sees them in order;
				// if the retry fails, the new request replaces it below and the older one is lost.
				if (_unsentMessage != null)
				{
					try
					{
						await _client.Call<Acknowledgement>(_unsentMessage, _commTimeout);
						_log.Debug("Successfully sent old message {0}", JsonHelper.Serialize(_unsentMessage));
						_unsentMessage = null;
					}
					catch (Exception ex)
					{
						_log.Error(ex, "Unable to send old message {0}", JsonHelper.Serialize(_unsentMessage));
					}
				}

				if (request == null)
				{
					return;
				}

				// The request is cached before it is sent and cleared only on success, so a
				// timeout or failure leaves it for the next reconnect or send.
				_unsentMessage = request;

				if (!_client.IsConnected)
				{
					_log.Warn("Client not connected, storing message {0}", JsonHelper.Serialize(request));
					return;
				}

				try
				{
					await _client.Call<Acknowledgement>(request, _commTimeout);
					_log.Debug("Successfully sent message {0}", JsonHelper.Serialize(request));
					_unsentMessage = null;
				}
				catch (Exception ex)
				{
					_log.Error(ex, "Unable to send. Storing as unsent message: {0}", JsonHelper.Serialize(_unsentMessage));
				}
			}
			finally
			{
				_semaphore.Release();
			}
		}

		public void SendStateChange(ChargerState state, UiLevel uiLevel = UiLevel.ChargePoint, GuiTriggerData data = null)
		{
			Console.WriteLine($"StateChange: {state} Level: {uiLevel}");

			// The charger data snapshot is taken now, on the caller's thread, so the message
			// carries the state from when the change was requested and not from when it finally
			// goes out.
			var appStateChange = new AppStateChange
			{
				AppId = _appId,
				Level = uiLevel,
				StateName = state.ToString(),
				Data = data,
				State = _dataRequestHandler.GetChargerData()
			};

			// Fire-and-forget so callers on the event thread never block on the app.
			SendInOrder(appStateChange);
		}

		public void CloseLevel(UiLevel uiLevel)
		{
			Console.WriteLine("CloseLevel " + uiLevel.ToString());

			var appStateChange = new CloseLevel
			{
				AppId = _appId,
				LevelToClose = uiLevel
			};

			SendInOrder(appStateChange);
		}

		/// <summary>Each message is sent after the one before it, so the app ends on the latest state.</summary>
		private void SendInOrder(object message)
		{
			lock (_sendOrder)
			{
				// ContinueWith runs whatever the previous task's outcome was, so one failed send
				// never stops the chain. Unwrap makes the next message wait until the async send
				// completes, not merely until it starts.
				_lastSend = _lastSend.ContinueWith(_ => SendOrCacheAsync(message), TaskScheduler.Default).Unwrap();
			}
		}

		public async Task SendAppGoodbyeAsync()
		{
			// The goodbye skips the order chain but still waits on the semaphore, so it cannot
			// overlap a send that is running.
			await SendOrCacheAsync(new AppGoodbye(_appId));
		}

		public void Stop()
		{
			_client.Close();
		}

		public void Dispose()
		{
			_client?.Dispose();
			_cancellationSource?.Dispose();
			_semaphore?.Dispose();
		}
	}
}
