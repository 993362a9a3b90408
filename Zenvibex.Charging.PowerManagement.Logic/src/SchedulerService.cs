/*
 * Runs the power-management loops. A self-rearming one-shot timer performs the instant update
 * every InstantUpdatePeriod, and an aligned timer rebuilds the schedule every ScheduleInterval.
 * Each run takes a fresh cluster snapshot from ClusterStatusManager, lets Scheduler modify it and
 * hands it back to be saved. _instantLock and _instantRunning coordinate Start, Stop and the timer
 * callback, so a stopped loop is not rearmed.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Modbus;
using Zenvibex.Charging.Common.PowerManagement.Settings;
using System;
using System.Threading;

namespace Zenvibex.Charging.PowerManagement.Logic
{
	public class SchedulerService
	{
		private static readonly TimeSpan InstantUpdatePeriod = 2.Seconds();
		private static readonly TimeSpan ScheduleInterval = 5.Minutes();

		private static readonly ILogger _log = LoggerFactory.CreateLogger();

		private readonly Scheduler _scheduler;
		private readonly ClusterStatusManager _clusterStatusManager;
		/// <summary>
		/// One-shot timer with no period; each callback run schedules the next one itself.
		/// </summary>
		private readonly Timer _instantTimer;
		private readonly object _instantLock = new object();
		/// <summary>
		/// Guarded by _instantLock and read in the callback's finally block to decide whether to
		/// rearm.
		/// </summary>
		private bool _instantRunning;
		private readonly AlignedTimer _schedulerTimer;
		private readonly IHistory _history;
		private readonly IPriceResampler _priceResampler;
		private readonly IModbusServer _modbus;

		public SchedulerService(ClusterStatusManager clusterStatusManager, SolverType solverType, IHistory history, 
			IPriceResampler priceResampler, IModbusServer modbus)
		{
			var solverFactory = new SolverFactory(solverType);
			_scheduler = new Scheduler(solverFactory);
			_clusterStatusManager = clusterStatusManager;
			_history = history;
			_priceResampler = priceResampler;
			_modbus = modbus;
			_instantTimer = new Timer(OnInstantUpdate);
			_schedulerTimer = new AlignedTimer(OnSchedulerUpdate);
		}

		public void Start()
		{
			lock (_instantLock)
			{
				_instantRunning = true;
				// The first instant update runs InstantUpdatePeriod after Start, as a single shot.
				_instantTimer.Change(InstantUpdatePeriod, Timeout.InfiniteTimeSpan);
			}
			_schedulerTimer.Start(ScheduleInterval);
		}

		public void Stop()
		{
			_schedulerTimer.Stop();
			// -1 disables the one-shot timer; a callback already running sees the cleared flag and
			// does not re-arm it in its finally block.
			lock (_instantLock)
			{
				_instantRunning = false;
				_instantTimer.Change(-1, -1);
			}
		}

		/// <summary>
		/// Results are saved, and max-current detection is considered, only when at least one
		/// connector took part in the solve. The Modbus cluster data are updated on every run that
		/// gets that far without an exception.
		/// </summary>
		private void OnInstantUpdate(object state)
		{
			try
			{
				_clusterStatusManager.UpdateBuckets();
				var cluster = _clusterStatusManager.GetSnapshot();
				var now = DateTime.UtcNow;
				if (_scheduler.InstantUpdate(cluster, now))
				{
					_clusterStatusManager.SaveInstantResult(cluster);

					// detecting max current
					var maxCurrentPermissions = _scheduler.MeasureMaxCurrent(cluster, now);
					if (maxCurrentPermissions != null)
						_clusterStatusManager.TriggerMaxCurrentDetection(maxCurrentPermissions.ConnectorIdentity,
							maxCurrentPermissions.MaxCurrent);
				}

				_clusterStatusManager.UpdateModbusCusterData(_modbus);
			}
			catch (Exception exc)
			{
				_log.Error(exc, "Error processing PM instant update");
			}
			finally
			{
				// Rearming in finally keeps the loop alive after an exception, until Stop.
				lock (_instantLock)
				{
					if (_instantRunning)
						_instantTimer.Change(InstantUpdatePeriod, Timeout.InfiniteTimeSpan);
				}
			}
		}

		/// <summary>
		/// now is passed both as the schedule start and as the evaluation time. Prices are reloaded
		/// before every run, and any exception is logged so that this run produces no schedule.
		/// </summary>
		private void OnSchedulerUpdate(DateTime now)
		{
			try
			{
				var cluster = _clusterStatusManager.GetSnapshot();

				// scheduler should never use stale prices therefore it requires a fresh snapshot of resampled prices
				_priceResampler.UpdateTariffs(DateTime.UtcNow);
				_history.SetPrices(_priceResampler.Prices);

				_scheduler.CreateSchedule(cluster, _history, now, now);
				_clusterStatusManager.SaveScheduleResult(cluster);
			}
			catch (Exception exc)
			{
				_log.Error(exc, "Error processing PM schedule");
			}
		}
	}
}
