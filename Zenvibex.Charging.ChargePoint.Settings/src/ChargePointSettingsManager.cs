/*
 * Loads every settings section from a directory through the base class Read, then repairs the
 * result. The repairs fix the EVSE count, an unknown time zone, a missing operators file and
 * incomplete identification methods, and each repair writes back only the section it changed. Save
 * rereads the directory, compares each section deeply and writes only the sections that differ.
 * ForceSaveAll writes all fifteen sections unconditionally.
 */
using System.IO;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;
using TimeZoneConverter;

namespace Zenvibex.Charging.ChargePoint.Settings
{
	public class ChargePointSettingsManager : SettingsManagerBase, IChargePointSettingsManager
	{
		private static readonly ILogger _log = LoggerFactory.CreateLogger();

		public ChargePointSettingsManager(SettingsConverter settingsConverter)
			: base(settingsConverter)
		{
		}

		/// <summary>
		/// Authorization and Network get factories that take the model, so their defaults depend on
		/// it; every other section is read without one.
		/// </summary>
		public ChargePointSettings ReadSettings(string dir, string model)
		{
			var settings = new ChargePointSettings
			{
				Authorization = Read<AuthorizationSettings>(dir, () => new AuthorizationSettings(model)),
				CentralSystem = Read<CentralSystemCommunicationSettings>(dir),
				Dal = Read<DalSettings>(dir),
				Evses = Read<EvsesSettings>(dir),
				Gui = Read<GuiSettings>(dir),
				Network = Read<NetworkSettings>(dir, () => new NetworkSettings(model)),
				Operators = Read<OperatorsSettings>(dir),
				PowerManagement = Read<PowerManagementSettings>(dir),
				Reservation = Read<ReservationSettings>(dir),
				Session = Read<SessionSettings>(dir),
				SmartHome = Read<SmartHomeSettings>(dir),
				Time = Read<TimeSettings>(dir),
				Web = Read<WebSettings>(dir),
				Aux = Read<AuxiliarySettings>(dir),
				Payment = Read<PaymentSettings>(dir)
			};

			// The four repairs share one try block, so an exception in one skips the later ones.
			// The partly repaired settings are still returned after the error is logged.
			try
			{
				RenumberEvsesAndConnectors(settings, dir, model);
				UpdateTimeZoneRegion(settings, dir);
				MoveOperatorsToSettings(settings, dir);
				EnsureGoodIdentificationsSettings(settings, dir, model);
			}
			catch (System.Exception ex)
			{
				_log.Error(ex);
			}

			return settings;
		}

		/// <summary>
		/// The target count comes from ChargePointModelProvider.Model rather than the model
		/// argument: 2 EVSEs for G6P and 1 otherwise. With one stored EVSE on a G6P,
		/// EvseSettings(2, model) is appended, the list is renumbered and saved. With three stored
		/// on another model, the list is renumbered, entries 1 and 2 are removed and the rest is
		/// saved. An equal count is renumbered but not saved.
		/// </summary>
		private void RenumberEvsesAndConnectors(ChargePointSettings settings, string dir, string model)
		{
			int evseCount = ChargePointModelProvider.Model == ChargePointModel.G6P ? 2 : 1;
			if (settings.Evses.Count < evseCount)
			{
				while (settings.Evses.Count < evseCount)
				{
					settings.Evses.Add(new EvseSettings(1 + settings.Evses.Count, model));
				}
				settings.Evses.Renumber();
				Save(settings.Evses, dir);
			}
			else if (settings.Evses.Count > evseCount)
			{
				settings.Evses.Renumber();
				settings.Evses.RemoveRange(evseCount, settings.Evses.Count - evseCount);
				Save(settings.Evses, dir);
			}
			else
			{
				settings.Evses.Renumber();
			}
		}

		/// <summary>
		/// Leaves the setting alone when TimeZoneConverter can resolve the stored region name.
		/// Otherwise it replaces the name with "UTC" and persists the Time section right away.
		/// </summary>
		private void UpdateTimeZoneRegion(ChargePointSettings settings, string dir)
		{
			if (TZConvert.TryGetTimeZoneInfo(settings.Time.TimeZoneRegion, out _))
			{
				return;
			}

			settings.Time.TimeZoneRegion = "UTC";

			Save(settings.Time, dir);

			_log.Debug("Updated TimeZoneRegion setting");
		}

		/// <summary>
		/// Skips everything if any versioned operators file already exists in dir. If the file at
		/// the legacy path exists, it is moved into dir as version 4 and reread, and a leftover
		/// ".old" copy is deleted with any failure ignored. If not, the highest factory version is
		/// copied in instead. Each branch logs its own failures so settings loading continues.
		/// </summary>
		private void MoveOperatorsToSettings(ChargePointSettings settings, string dir)
		{
			try
			{
				if (OperatorsFile(dir).HasValue)
				{
					return; // the new file already exists
				}

				// Both fixed paths are relative, so they resolve against the process's current
				// directory.
				var oldFile = "state/zenvibex/Operators.json";
				var dirTarget = Path.Combine(dir, "Operations_OperatorsSettings_v4.json");

				if (File.Exists(oldFile))
				{
					try
					{
						File.Move(oldFile, dirTarget);
						settings.Operators = Read<OperatorsSettings>(dir);
						try
						{
							File.Delete($"{oldFile}.old");
						}
						catch
						{ }
					}
					catch (System.Exception ex)
					{
						_log.Error(ex, "Cannot move `{0}' to `{1}'", oldFile, dirTarget);
					}
				}
				else
				{
					try
					{
						Option<string> dirFacory = FactoryOperatorsFile();
						if (dirFacory.HasValue)
						{
							// The copy cannot collide with an existing v4 target here, because
							// OperatorsFile found no v1 to v9 file in dir.
							File.Copy(dirFacory.Value, dirTarget);
							settings.Operators = Read<OperatorsSettings>(dir);
						}
						else
						{
							_log.Warn($"Missing factory defaults for operators");
						}						
					}
					catch (System.Exception ex)
					{
						_log.Error(ex, "Cannot restore operators settings from factory defaults");
					}
				}
			}
			catch (System.Exception ex)
			{
				_log.Error(ex, "Error restoring operators settings");
			}
		}

		/// <summary>
		/// Replaces a null list, then lets EnsureGoodSettings add missing entries. The section is
		/// saved only when one of these changed something. Saving happens outside the try, so a fix
		/// made before an exception is still persisted.
		/// </summary>
		private void EnsureGoodIdentificationsSettings(ChargePointSettings settings, string dir, string model)
		{
			bool needToSave = false;

			try
			{
				AuthorizationSettings authSettings = settings.Authorization;
				if (authSettings.Identifications == null)
				{
					authSettings.Identifications = new IdentificationTypeSettingsList();
					_log.Warn("Settings.Authorization.Identifications was null. Created new Identifications array.");
					needToSave = true;
				}

				if (authSettings.Identifications.EnsureGoodSettings(model))
				{
					_log.Warn($"Settings.Authorization.Identifications were fixed.");
					needToSave = true;
				}
			}
			catch (System.Exception ex)
			{
				_log.Error(ex);
			}

			if (needToSave)
			{
				Save(settings.Authorization, dir);
			}
		}

		/// <summary>
		/// Probes versions 9 down to 1 and returns the first file that exists, i.e. the highest
		/// version. If v4 and v6 both exist, v6 is returned. The directory is combined with the
		/// template before formatting so that the {0} placeholder survives Path.Combine.
		/// </summary>
		private static Option<string> OperatorsFile(string dir)
		{
			const string OperatorsFileNameTmpl = "Operations_OperatorsSettings_v{0}.json";
			var dirVersion = Path.Combine(dir, OperatorsFileNameTmpl);
			for (int i = 9; i > 0; --i)
			{
				var file = string.Format(dirVersion, i);
				if (File.Exists(file))
					return file;
			}

			return Option.None;
		}

		private static Option<string> FactoryOperatorsFile()
		{
			return OperatorsFile("config/zenvibex/Factory");
		}

		/// <summary>
		/// Writes all fifteen sections whether or not they differ from what is stored.
		/// </summary>
		public void ForceSaveAll(ChargePointSettings settings, string dir)
		{
			Save(settings.Authorization, dir);
			Save(settings.CentralSystem, dir);
			Save(settings.Dal, dir);
			Save(settings.Evses, dir);
			Save(settings.Gui, dir);
			Save(settings.Network, dir);
			Save(settings.Operators, dir);
			Save(settings.PowerManagement, dir);
			Save(settings.Reservation, dir);
			Save(settings.Session, dir);
			Save(settings.SmartHome, dir);
			Save(settings.Time, dir);
			Save(settings.Web, dir);
			Save(settings.Aux, dir);
			Save(settings.Payment, dir);
		}

		/// <summary>
		/// The comparison baseline comes from ReadSettings, which also runs the repairs and may
		/// save some sections itself. A section equal to its repaired on-disk form is therefore not
		/// written again.
		/// </summary>
		public void Save(ChargePointSettings settings, string dir, string model)
		{
			ChargePointSettings current = ReadSettings(dir, model);

			if (!Comparer.DeepEquals(settings.Authorization, current.Authorization))
			{
				Save(settings.Authorization, dir);
			}

			if (!Comparer.DeepEquals(settings.CentralSystem, current.CentralSystem))
			{
				Save(settings.CentralSystem, dir);
			}

			if (!Comparer.DeepEquals(settings.Dal, current.Dal))
			{
				Save(settings.Dal, dir);
			}

			if (!Comparer.DeepEquals(settings.Evses, current.Evses))
			{
				Save(settings.Evses, dir);
			}

			if (!Comparer.DeepEquals(settings.Gui, current.Gui))
			{
				Save(settings.Gui, dir);
			}

			if (!Comparer.DeepEquals(settings.Network, current.Network))
			{
				Save(settings.Network, dir);
			}

			if (!Comparer.DeepEquals(settings.Operators, current.Operators))
			{
				Save(settings.Operators, dir);
			}

			if (!Comparer.DeepEquals(settings.PowerManagement, current.PowerManagement))
			{
				Save(settings.PowerManagement, dir);
			}

			if (!Comparer.DeepEquals(settings.Reservation, current.Reservation))
			{
				Save(settings.Reservation, dir);
			}

			if (!Comparer.DeepEquals(settings.Session, current.Session))
			{
				Save(settings.Session, dir);
			}

			if (!Comparer.DeepEquals(settings.SmartHome, current.SmartHome))
			{
				Save(settings.SmartHome, dir);
			}

			if (!Comparer.DeepEquals(settings.Time, current.Time))
			{
				Save(settings.Time, dir);
			}

			if (!Comparer.DeepEquals(settings.Web, current.Web))
			{
				Save(settings.Web, dir);
			}

			if (!Comparer.DeepEquals(settings.Aux, current.Aux))
			{
				Save(settings.Aux, dir);
			}

			if (!Comparer.DeepEquals(settings.Payment, current.Payment))
			{
				Save(settings.Payment, dir);
			}
		}
	}
}
