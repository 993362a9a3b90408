/*
 * Brings the charge point database up to version 11 by running numbered conversion steps in order.
 * It starts from the version stored in the version table, or from 0 when that table is missing.
 * Each step applies its schema or data changes through a DirectCommandRepository or a repository,
 * then writes its own target number to the version table, so the stored version only moves forward
 * after a step finishes. An exception escaping a step stops the remaining steps and is logged, not
 * rethrown, which leaves the stored version at the last completed step.
 */
using System;
using Zenvibex.Charging.ChargePoint.DAL.Repositories;
using Zenvibex.Charging.ChargePoint.Settings;
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;

namespace Zenvibex.Charging.ChargePoint.DAL
{
    public static class DatabaseVersionCheckerFactory
    {
        /// <summary>
        /// Wires the checker to the version repository from VersionRepositoryFactory; callers see
        /// only the interface, because the class itself is internal.
        /// </summary>
        public static IDatabaseVersionChecker Create()
        {
            return new DatabaseVersionChecker(VersionRepositoryFactory.Create());
        }
    }

    internal class DatabaseVersionChecker : IDatabaseVersionChecker
    {
        public DatabaseVersionChecker(IVersionRepository versionRepository)
        {
            _versionRepository = versionRepository;
        }

        /// <summary>
        /// Failures are logged here and never reach the caller, so startup carries on even when the
        /// database is left at an older version.
        /// </summary>
        public void UpgradeIfNeeded()
        {
            try
            {
                // A missing version table counts as version 0, which makes the loop below start
                // with ConvertFrom0To1, the step that creates the table.
                int databaseVersion = _versionRepository.TableExists() ? _versionRepository.Get() : 0;
                if (databaseVersion < 11)
                {
                    Action[] conversions = GetConversions();
                    int conversionNumber = 11;
                    // Guards against the target needing more steps than GetConversions lists; with
                    // 11 entries and a target of 11 the check passes.
                    if (conversionNumber > conversions.Length)
                    {
                        throw new NotImplementedException(
                            $"Only {conversions.Length} conversions were found, but desired database version is {11}!");
                    }

                    // Entry i converts from version i to i + 1, so the stored version is the index
                    // of the first step to run. Example: a stored version of 8 runs entries 8, 9
                    // and 10, that is ConvertFrom8To9, ConvertFrom9To10 and ConvertFrom10To11,
                    // ending at 11.
                    for (int i = databaseVersion; i < conversions.Length; i++)
                    {
                        conversions[i]();
                    }
                }
            }
            catch (Exception ex)
            {
                // Catching here means UpgradeIfNeeded returns normally after a failed step, and
                // the steps after it are not attempted.
                _log.Error(ex, "Database conversion failed");
            }
        }

        /// <summary>
        /// The position of each delegate must equal the version it converts from, because
        /// UpgradeIfNeeded indexes this array by the stored version.
        /// </summary>
        private Action[] GetConversions()
        {
            return new Action[]
            {
                ConvertFrom0To1,
                ConvertFrom1To2,
                ConvertFrom2To3,
                ConvertFrom3To4,
                ConvertFrom4To5,
                ConvertFrom5To6,
                ConvertFrom6To7,
                ConvertFrom7To8,
                ConvertFrom8To9,
                ConvertFrom9To10,
                ConvertFrom10To11
            };
        }

        private void ConvertFrom0To1()
        {
            // Unlike the later steps this one never calls Set; the version row is written first,
            // at 1, before the event type updates below run.
            _log.Info("Converting database from version 0 to 1...");

            _log.Info("Creating Version table...");
            // Creates the version table holding 1; later steps set 2, 3 and so on, so a failed
            // step is run again at the next start.
            _versionRepository.CreateVersionTable(1);

            _log.Info("Updating FirmwareDownloadFailed event");
            // Goes through the shared cached repository; each UpdateEventType clears its cache, so
            // later reads in this process see both changed rows.
            var eventTypeRepository = CachedEventTypeRepositoryProvider.Instance;
            var firmwareDownloadFailed = eventTypeRepository.GetEventType(EventTypeEnum.FirmwareDownloadFailed);
            firmwareDownloadFailed.SendToBackend = true;
            eventTypeRepository.UpdateEventType(firmwareDownloadFailed);

            _log.Info("Updating DiagnosticsFileUploadFailed event");
            var diagnosticsFileUploadFailed =
                eventTypeRepository.GetEventType(EventTypeEnum.DiagnosticsFileUploadFailed);
            diagnosticsFileUploadFailed.SendToBackend = true;
            eventTypeRepository.UpdateEventType(diagnosticsFileUploadFailed);
        }

        private void ConvertFrom1To2()
        {
            _log.Info("Converting database from version 1 to 2...");
            _log.Info("Transferring operator list from database to file");

            var oldDbRepository = OperatorRepositoryFactory.CreateOldDbRepository();
            var operators = oldDbRepository.ListOperators(false);

            // The file repository is built from the database list and then read back to compare
            // counts; a mismatch only produces a warning, and the step still sets version 2.
            var fileRepository = new OperatorFileRepository(operators);
            int programatilyReadOperatorsCount = fileRepository.ListOperators(false).Count;

            if (operators.Count != programatilyReadOperatorsCount)
            {
                _log.Warn("Operators in database: {0} Operators in file {1}",
                    operators.Count, programatilyReadOperatorsCount);
            }

            _log.Info("Updating db version to 2");
            _versionRepository.Set(2);

            // Called only after the version is stored, so a step that throws earlier leaves
            // ChargePointSettingsProvider untouched.
            ChargePointSettingsProvider.Reset();
        }

        private void ConvertFrom2To3()
        {
            _log.Info("Converting database from version 2 to 3...");

            // Each step from here builds its own DirectCommandRepository on the current
            // DatabaseSettingsProvider settings, with a NullDiagnosticEventReporter.
            var cmdRepo = new DirectCommandRepository(DatabaseSettingsProvider.GetSettings(),
                new NullDiagnosticEventReporter());

            _log.Info("Fixing eventType table");
            // None of the statements in this step is wrapped in try/catch. The first failing one,
            // for example an ALTER TABLE whose column already exists, throws out to
            // UpgradeIfNeeded before Set(3) runs.
            cmdRepo.ExecuteNonQuery(
                "UPDATE eventType SET Title = 'SWOvercurrentProtection' WHERE eventTypeId = 42");
            cmdRepo.ExecuteNonQuery(
                "DELETE from eventType WHERE eventTypeId = 43");

            _log.Info("Adding identitationCode in chargingSession");
            cmdRepo.ExecuteNonQuery(
                "ALTER TABLE chargingSession ADD identificationCode TEXT");

            _log.Info("Adding parentIdentitationCode in chargingReservation");
            cmdRepo.ExecuteNonQuery(
                "ALTER TABLE chargingReservation ADD parentIdentificationCode TEXT");

            _log.Info("Adding power table");
            // Creates the power table with a timestamp, total and per-phase L1 to L3 power, a
            // nullable chargingSessionId and a required connectorId.
            cmdRepo.ExecuteNonQuery("\nCREATE TABLE \"power\" (\n\t`timestamp`\tINTEGER NOT NULL,\n\t`totalPower`\tREAL NOT NULL,\n\t`phaseL1Power`\tREAL NOT NULL,\n\t`phaseL2Power`\tREAL NOT NULL,\n\t`phaseL3Power`\tREAL NOT NULL,\n\t`chargingSessionId`\tINTEGER,\n\t`connectorId`\tINTEGER NOT NULL\n);");

            _log.Info("Updating db version to 3");
            _versionRepository.Set(3);

            ChargePointSettingsProvider.Reset();
        }

        private void ConvertFrom3To4()
        {
            _log.Info("Converting database from version 3 to 4...");

            var cmdRepo = new DirectCommandRepository(DatabaseSettingsProvider.GetSettings(),
                new NullDiagnosticEventReporter());

            _log.Info("Adding connectorId in unsentMessage");
            // Has no catch, so any failure ends the upgrade with the version still at 3.
            cmdRepo.ExecuteNonQuery(
                "ALTER TABLE unsentMessage ADD connectorId INTEGER");

            _log.Info("Updating db version to 4");
            _versionRepository.Set(4);
        }

        private void ConvertFrom4To5()
        {
            _log.Info("Converting database from version 4 to 5...");

            var cmdRepo = new DirectCommandRepository(DatabaseSettingsProvider.GetSettings(),
                new NullDiagnosticEventReporter());

            _log.Info("Updating eventType table");
            // This UPDATE sits outside the try below, so its failure aborts the step. A failed
            // insert of event type 155, such as one whose row already exists, is only logged, and
            // the step still reaches Set(5).
            cmdRepo.ExecuteNonQuery(
                "UPDATE eventType SET sendToBackend = 1 WHERE eventTypeId = 99");
            try
            {
                cmdRepo.ExecuteNonQuery(
                    "INSERT INTO eventType (eventTypeId, title, eventCategoryId, eventPriorityId, sendToBackend, ocppErrorCode, maxPerDay) VALUES (155,'ConnectorReservationStarted',7,1,1,'NoError',100);");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not insert EventType ConnectorReservationStarted.");
            }

            _log.Info("Updating db version to 5");
            _versionRepository.Set(5);
        }

        private void ConvertFrom5To6()
        {
            _log.Info("Converting database from version 5 to 6...");

            var cmdRepo = new DirectCommandRepository(DatabaseSettingsProvider.GetSettings(),
                new NullDiagnosticEventReporter());

            try
            {
                _log.Info("Adding hasErrorCode in unsentMessage");
                cmdRepo.ExecuteNonQuery(
                    "ALTER TABLE unsentMessage ADD hasErrorCode INTEGER NOT NULL DEFAULT 0");
            }
            catch (Exception ex)
            {
                // A duplicate column means the column is already present, so the step treats it as
                // done and still sets version 6, which lets the step run again after a partial
                // run. Other errors are rethrown and stop the upgrade at 5.
                if (ex.Message.Contains("duplicate column name"))
                {
                    _log.Warn(ex, "While adding hasErrorCode in unsentMessage: ");
                }
                else
                {
                    throw;
                }
            }

            _log.Info("Updating db version to 6");
            _versionRepository.Set(6);
        }

        private void ConvertFrom6To7()
        {
            _log.Info("Converting database from version 6 to 7...");

            var cmdRepo = new DirectCommandRepository(DatabaseSettingsProvider.GetSettings(),
                new NullDiagnosticEventReporter());

            _log.Info("Updating eventType table");
            // The two inserts, ids 156 and 157, are caught separately, so one failing stops
            // neither the other nor the version update.
            try
            {
                cmdRepo.ExecuteNonQuery(
                    "INSERT INTO eventType (eventTypeId, title, eventCategoryId, eventPriorityId, sendToBackend, ocppErrorCode, maxPerDay) VALUES (156,'LeakageDeviceTestFailed',9,3,1,'GroundFailure',100);");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not insert EventType LeakageDeviceTestFailed.");
            }

            try
            {
                cmdRepo.ExecuteNonQuery(
                    "INSERT INTO eventType (eventTypeId, title, eventCategoryId, eventPriorityId, sendToBackend, ocppErrorCode, maxPerDay) VALUES (157,'LeakageDetected',9,3,1,'GroundFailure',100);");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not insert EventType LeakageDetected.");
            }

            _log.Info("Updating db version to 7");
            _versionRepository.Set(7);
        }

        private void ConvertFrom7To8()
        {
            _log.Info("Converting database from version 7 to 8...");

            var dbSettings = DatabaseSettingsProvider.GetSettings();
            var cmdRepo = new DirectCommandRepository(dbSettings, new NullDiagnosticEventReporter());

            _log.Info("Updating eventType table");
            try
            {
                cmdRepo.ExecuteNonQuery(
                    "INSERT INTO eventType (eventTypeId, title, eventCategoryId, eventPriorityId, sendToBackend, ocppErrorCode, maxPerDay) VALUES (158,'DecreaseChargingPowerSignal',6,1,1,'NoError',100);");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not insert EventType DecreaseChargingPowerSignal.");
            }

            _log.Info("Updating default vehicle's capacity");
            var userVehicleRepo = new UserVehicleRepository(dbSettings, new NullDiagnosticEventReporter());
            try
            {
                // Works on user vehicle id 0; a lookup or update failure is logged, and version 8
                // is still set.
                var defaultVehicle = userVehicleRepo.GetUserVehicle(0L);
                defaultVehicle.MaximumRange = 343;
                defaultVehicle.BatteryCapacity = 60;
                userVehicleRepo.UpdateUserVehicle(defaultVehicle);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not update default vehicle's battery capacity");
            }

            _log.Info("Updating db version to 8");
            _versionRepository.Set(8);
        }

        private void ConvertFrom8To9()
        {
            _log.Info("Converting database from version 8 to 9...");

            var cmdRepo = new DirectCommandRepository(DatabaseSettingsProvider.GetSettings(),
                new NullDiagnosticEventReporter());

            _log.Info("Updating eventType table");
            // Adds event types 159 to 168 with one AddEventToDb call each. Every call logs its own
            // failure and carries on, so the step reaches Set(9) even if some inserts fail.
            AddEventToDb(cmdRepo, "PaymentTerminalNotConnected",
                "159,'PaymentTerminalNotConnected',12,3,1,'InternalError',100");
            AddEventToDb(cmdRepo, "PaymentTerminalConnected", "160,'PaymentTerminalConnected',12,1,0,'NoError',100");
            AddEventToDb(cmdRepo, "PaymentError", "161,'PaymentError',12,3,1,'InternalError',100");
            AddEventToDb(cmdRepo, "PaymentBug", "162,'PaymentBug',12,3,1,'InternalError',100");
            AddEventToDb(cmdRepo, "LeakageDetectionError", "163,'LeakageDetectionError',9,3,1,'InternalError',100");
            AddEventToDb(cmdRepo, "DoorOpen", "164,'DoorOpen',9,3,1,'OtherError',100");
            AddEventToDb(cmdRepo, "DoorClosed", "165,'DoorClosed',9,1,1,'NoError',100");
            AddEventToDb(cmdRepo, "CpVoltageOutOfRange", "166,'CpVoltageOutOfRange',2,3,1,'EVCommunicationError',100");
            AddEventToDb(cmdRepo, "CpLineGroundingFault", "167,'CpLineGroundingFault',2,3,1,'EVCommunicationError',100");
            AddEventToDb(cmdRepo, "BenderTestSucceeded", "168,'BenderTestSucceeded',9,1,1,'NoError',100");
            // Also caught, so a failed change to event type 33 does not block the version update.
            try
            {
                cmdRepo.ExecuteNonQuery(
                    "UPDATE eventType SET ocppErrorCode = 'NoError' WHERE eventTypeId = 33");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not update EventType ConnectionWithCentralSystemRestored.");
            }

            _log.Info("Updating db version to 9");
            _versionRepository.Set(9);
        }

        private void ConvertFrom9To10()
        {
            _log.Info("Converting database from version 9 to 10...");

            var cmdRepo = new DirectCommandRepository(DatabaseSettingsProvider.GetSettings(),
                new NullDiagnosticEventReporter());

            _log.Info("Updating eventType table");
            // Follows the same pattern as step 8 to 9, for event types 169 and 170.
            AddEventToDb(cmdRepo, "PowerSupplyPhaseLostDuringCharging",
                "169,'PowerSupplyPhaseLostDuringCharging',5,3,1,'OtherError',100");
            AddEventToDb(cmdRepo, "PowerSupplyPhaseRegained",
                "170,'PowerSupplyPhaseRegained',5,1,1,'NoError',100");

            _log.Info("Updating db version to 10");
            _versionRepository.Set(10);
        }

        private void ConvertFrom10To11()
        {
            _log.Info("Converting database from version 10 to 11...");

            var cmdRepo = new DirectCommandRepository(DatabaseSettingsProvider.GetSettings(),
                new NullDiagnosticEventReporter());

            // Unlike the earlier event type updates, these three statements are not caught. Any
            // failure leaves the version at 10, and the step runs again at the next start.
            cmdRepo.ExecuteNonQuery(
                "UPDATE eventType SET ocppErrorCode = 'NoError' WHERE eventTypeId = 33");

            cmdRepo.ExecuteNonQuery(
                "UPDATE eventType SET ocppErrorCode = 'NoError' WHERE eventTypeId = 164");
            // Only touches vehicle 1 while it still has batteryCapacity 60, so any other capacity
            // is left as it is. Example: a row with 60 becomes range 580 and capacity 100, while a
            // row with 75 is unchanged.
            cmdRepo.ExecuteNonQuery(
                "UPDATE userVehicle SET maximumRange = 580, batteryCapacity = 100 WHERE userVehicleId = 1 AND batteryCapacity = 60");

            _log.Info("Updating db version to 11");
            _versionRepository.Set(11);
        }

        /// <summary>
        /// Inserts one eventType row, splicing values into the statement in column order: id,
        /// title, category, priority, sendToBackend, ocppErrorCode, maxPerDay. Example:
        /// "160,'PaymentTerminalConnected',12,1,0,'NoError',100" gives sendToBackend 0. Errors are
        /// logged with the given name and swallowed.
        /// </summary>
        private void AddEventToDb(DirectCommandRepository repo, string name, string values)
        {
            try
            {
                repo.ExecuteNonQuery(
                    $"INSERT INTO eventType (eventTypeId, title, eventCategoryId, eventPriorityId, sendToBackend, ocppErrorCode, maxPerDay) VALUES ({values});");
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Could not insert EventType {name}.");
            }
        }

        /// <summary>
        /// Read at the start of UpgradeIfNeeded and written by every step; step 0 to 1 creates its
        /// table.
        /// </summary>
        private readonly IVersionRepository _versionRepository;

        private static readonly ILogger _log = LoggerFactory.CreateLogger();
    }
}
