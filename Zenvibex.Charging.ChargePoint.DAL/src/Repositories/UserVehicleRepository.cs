/*
 * Keeps vehicle details for each user in the userVehicle table, with the same pattern of one
 * command per call and report-and-rethrow on failure. Delete and get select by userId rather than
 * by the vehicle's own id, while update targets userVehicleId, so callers need both keys. Saving
 * uses INSERT OR REPLACE, so a row that breaks a uniqueness constraint replaces the existing row
 * instead of failing, and the new rowid is written back into the object. ReadUserVehicle relies on
 * the nineteen-column order that the SELECTs share.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using Zenvibex.Charging.ChargePoint.Common.DiagnosticEvents;
using System;
using System.Collections.Generic;

namespace Zenvibex.Charging.ChargePoint.DAL.Repositories
{
    internal class UserVehicleRepository : RepositoryBase, IUserVehicleRepository
    {
        public UserVehicleRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter)
            : base(settings, dbErrorReporter)
        {
        }

        /// <summary>
        /// Soft-deletes every live vehicle row of the given user, not a single vehicle, and returns
        /// true if changes() reports that any row changed.
        /// </summary>
        public bool DeleteUserVehicle(long userId, long? deletedByOperatorId = null)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE userVehicle SET
    deletedTime = datetime(),
    deletedByOperatorId = ?,
    deleted = 1
WHERE userId = ? AND deleted = 0;
SELECT changes()", deletedByOperatorId, userId))
                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the first row for the user, deleted or not, or null. The query has no ORDER BY,
        /// so if a user has several rows it does not fix which one comes first.
        /// </summary>
        public UserVehicle GetUserVehicle(long userId)
        {
            try
            {
                using (var c = CreateCommand(@"SELECT
    userVehicleId,
    userId,
    brandName,
    modelName,
    modelVersionName,
    hasCustomSettings,
    minCurrent,
    maxCurrent,
    numberOfPhases,
    maximumRange,
    batteryCapacity,
    supportsIEC15118,
    preferredChargingStandard,
    kmPerKWh,
    insertedTime,
    insertedByOperatorId,
    deletedTime,
    deletedByOperatorId,
    deleted
FROM userVehicle WHERE userId = ?", userId))
                using (var r = c.ExecuteReader())
                    return r.Read() ? ReadUserVehicle(r) : null;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        public IList<UserVehicle> ListUserVehicles(bool skipDeleted = false)
        {
            try
            {
                // The column order must match the sequence of Read calls in ReadUserVehicle.
                string query = @"SELECT
    userVehicleId,
    userId,
    brandName,
    modelName,
    modelVersionName,
    hasCustomSettings,
    minCurrent,
    maxCurrent,
    numberOfPhases,
    maximumRange,
    batteryCapacity,
    supportsIEC15118,
    preferredChargingStandard,
    kmPerKWh,
    insertedTime,
    insertedByOperatorId,
    deletedTime,
    deletedByOperatorId,
    deleted
FROM userVehicle";

                // The deleted filter is the only clause that can follow FROM; with skipDeleted
                // false, every row is listed.
                string w = " WHERE ";
                if (skipDeleted)
                {
                    query += w + "deleted = 0";
                }

                using (var c = CreateCommand("" + query))
                {
                    using (var r = c.ExecuteReader())
                    {
                        var uVList = new List<UserVehicle>();
                        while (r.Read())
                        {
                            uVList.Add(ReadUserVehicle(r));
                        }

                        return uVList;
                    }
                }
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the rowid of the written row and stores it in UserVehicleId; any UserVehicleId
        /// already on the object is not sent.
        /// </summary>
        public long SaveUserVehicle(UserVehicle userVehicle)
        {
            try
            {
                // On a uniqueness conflict, OR REPLACE deletes the old row and inserts this one,
                // so the replacement gets a fresh insertedTime and a new rowid, and unlisted
                // columns such as the deleted fields take their defaults.
                using (var c = CreateCommand(@"INSERT OR REPLACE INTO userVehicle (
    userId,
    brandName,
    modelName,
    modelVersionName,
    hasCustomSettings,
    minCurrent,
    maxCurrent,
    numberOfPhases,
    maximumRange,
    batteryCapacity,
    supportsIEC15118,
    preferredChargingStandard,
    kmPerKWh,
    insertedTime,
    insertedByOperatorId)
VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, datetime(), ?);
SELECT last_insert_rowid()",
                    userVehicle.UserId,
                    userVehicle.BrandName,
                    userVehicle.ModelName,
                    userVehicle.ModelVersionName,
                    userVehicle.HasCustomSettings,
                    userVehicle.MinCurrent,
                    userVehicle.MaxCurrent,
                    userVehicle.NumberOfPhases,
                    userVehicle.MaximumRange,
                    userVehicle.BatteryCapacity,
                    userVehicle.SupportsIEC15118,
                    userVehicle.PreferredChargingStandard,
                    userVehicle.KmPerKWh,
                    userVehicle.InsertedByOperatorId))
                    return userVehicle.UserVehicleId = (long)c.ExecuteScalar();
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Targets the row by UserVehicleId and can move it to another user through userId. Returns
        /// false if no row has that id, and leaves the inserted and deleted fields untouched.
        /// </summary>
        public bool UpdateUserVehicle(UserVehicle userVehicle)
        {
            try
            {
                using (var c = CreateCommand(@"UPDATE userVehicle SET
    userId = ?,
    brandName = ?,
    modelName = ?,
    modelVersionName = ?,
    hasCustomSettings = ?,
    minCurrent = ?,
    maxCurrent = ?,
    numberOfPhases = ?,
    maximumRange = ?,
    batteryCapacity = ?,
    supportsIEC15118 = ?,
    preferredChargingStandard = ?,
    kmPerKWh = ?
WHERE userVehicleId = ?;
SELECT changes()",
                    userVehicle.UserId,
                    userVehicle.BrandName,
                    userVehicle.ModelName,
                    userVehicle.ModelVersionName,
                    userVehicle.HasCustomSettings,
                    userVehicle.MinCurrent,
                    userVehicle.MaxCurrent,
                    userVehicle.NumberOfPhases,
                    userVehicle.MaximumRange,
                    userVehicle.BatteryCapacity,
                    userVehicle.SupportsIEC15118,
                    userVehicle.PreferredChargingStandard,
                    userVehicle.KmPerKWh,
                    userVehicle.UserVehicleId))

                    return (long)c.ExecuteScalar() != 0;
            }
            catch (Exception ex)
            {
                ReportDatabaseError(ex);
                throw;
            }
        }

        /// <summary>
        /// Reads the nineteen columns in SELECT order, one per call; PreferredChargingStandard is
        /// read through the typed call as ChargingStandard.
        /// </summary>
        private static UserVehicle ReadUserVehicle(SqlReader reader)
        {
            var userVehicle = new UserVehicle();

            reader.Read(out userVehicle.UserVehicleId);
            reader.Read(out userVehicle.UserId);
            reader.Read(out userVehicle.BrandName);
            reader.Read(out userVehicle.ModelName);
            reader.Read(out userVehicle.ModelVersionName);
            reader.Read(ref userVehicle.HasCustomSettings);
            reader.Read(out userVehicle.MinCurrent);
            reader.Read(out userVehicle.MaxCurrent);
            reader.Read(out userVehicle.NumberOfPhases);
            reader.Read(out userVehicle.MaximumRange);
            reader.Read(ref userVehicle.BatteryCapacity);
            reader.Read(ref userVehicle.SupportsIEC15118);
            reader.Read<ChargingStandard>(ref userVehicle.PreferredChargingStandard);
            reader.Read(ref userVehicle.KmPerKWh);
            reader.Read(ref userVehicle.InsertedTime);
            reader.Read(out userVehicle.InsertedByOperatorId);
            reader.Read(ref userVehicle.DeletedTime);
            reader.Read(out userVehicle.DeletedByOperatorId);
            reader.Read(ref userVehicle.Deleted);

            return userVehicle;
        }
    }
}
