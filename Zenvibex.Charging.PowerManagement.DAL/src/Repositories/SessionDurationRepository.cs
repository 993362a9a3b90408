/*
 * Stores one PeriodP as a single sessionDuration row under the fixed id 1, with each part kept as
 * JSON text. Its three two-dimensional float tables are flattened row-major into one-dimensional
 * arrays for storage and rebuilt on load, using the fixed dimensions declared below. pDuration and
 * the idMap dictionary are serialized directly. Get returns a default PeriodP when no row exists,
 * and every failure is reported through ReportDatabaseError and rethrown.
 */
using Zenvibex.Charging.Common;
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.DAL;
using Zenvibex.Charging.Common.PowerManagement.BE;
using System;
using System.Collections.Generic;


namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    internal class SessionDurationRepository : RepositoryBase, ISessionDurationRepository
    {
        /// <summary>
        /// This is the first dimension shared by all three tables. Get and Save both loop over it,
        /// so stored data must have been written with these same sizes.
        /// </summary>
        private const int DurationSize = 47;
        /// <summary>
        /// With this dimension the flattened id table holds 47 * 64 = 3008 floats.
        /// </summary>
        private const int IdSize = 64;
        /// <summary>
        /// With this dimension the flattened arrival table holds 47 * 6 = 282 floats.
        /// </summary>
        private const int ArrivalSize = 6;
        /// <summary>
        /// With this dimension the flattened day table holds 47 * 7 = 329 floats.
        /// </summary>
        private const int DaySize = 7;

        public SessionDurationRepository(DatabaseSettings settings, IGenericDiagnosticEventReporter dbErrorReporter) :
            base(settings, dbErrorReporter)
        {
        }

        public PeriodP Get()
        {
            try
            {
                using SqlCommand command = CreateCommand("SELECT\n" +
                    "    pDuration,\n" +
                    "    pIdAtDuration,\n" +
                    "    pArrivalAtDuration,\n" +
                    "    pDayAtDuration,\n" +
                    "    idMap\n" +
                    "FROM sessionDuration");
                using SqlReader reader = command.ExecuteReader();
                // Only the first row is used. With no row, execution falls through to the default
                // PeriodP below.
                if (reader.Read())
                {
                    string pDuration;
                    string pIdAtDuration;
                    string pArrivalAtDuration;
                    string pDayAtDuration;
                    string idMap;
                    // The values are read in the same order as the columns in the SELECT.
                    reader.Read(out pDuration);
                    reader.Read(out pIdAtDuration);
                    reader.Read(out pArrivalAtDuration);
                    reader.Read(out pDayAtDuration);
                    reader.Read(out idMap);
                    // pDuration is passed through as deserialized, with no reshaping and no length
                    // check.
                    float[] pDurationArray = 
                        JsonHelper.Deserialize<float[]>(pDuration);
                    // These buffers are sized from the constants, not from the stored JSON length.
                    float[,] pIdAtDurationArray = new float[DurationSize, IdSize];
                    float[] pIdAtDurationString = 
                        JsonHelper.Deserialize<float[]>(pIdAtDuration);
                    float[,] pArrivalAtDurationArray = new float[DurationSize, ArrivalSize];
                    float[] pArrivalAtDurationString =
                        JsonHelper.Deserialize<float[]>(pArrivalAtDuration);
                    float[,] pDayAtDurationArray = new float[DurationSize, DaySize];
                    float[] pDayAtDurationString =
                        JsonHelper.Deserialize<float[]>(pDayAtDuration);
                    var idMapDictionary =
                        JsonHelper.Deserialize<Dictionary<string, PeriodP.IndexStep>>(idMap);
                    for (int i = 0; i < DurationSize; i++)
                    {
                        for (int j = 0; j < IdSize; j++)
                        {
                            // Element [i, j] comes from flat index i * IdSize + j; for example,
                            // [2, 5] reads index 2 * 64 + 5 = 133. A stored array shorter than
                            // 3008 throws IndexOutOfRangeException, which is reported and
                            // rethrown, and extra stored elements are ignored.
                            pIdAtDurationArray[i, j] = pIdAtDurationString[i * IdSize + j];
                        }
                        for (int j = 0; j < ArrivalSize; j++)
                        {
                            // Uses the same row-major layout with width 6, so [1, 3] reads index 1
                            // * 6 + 3 = 9.
                            pArrivalAtDurationArray[i, j] = pArrivalAtDurationString[i * ArrivalSize + j];
                        }
                        for (int j = 0; j < DaySize; j++)
                        {
                            // Uses the same layout with width 7, so [1, 3] reads index 1 * 7 + 3 =
                            // 10.
                            pDayAtDurationArray[i, j] = pDayAtDurationString[i * DaySize + j];
                        }
                    }
                    return new PeriodP(pDurationArray, pIdAtDurationArray, pArrivalAtDurationArray, pDayAtDurationArray, idMapDictionary);
                }
                // No stored row exists, so a PeriodP from the parameterless constructor is
                // returned.
                return new PeriodP();
            }
            catch (Exception exception)
            {
                ReportDatabaseError(exception);
                throw;
            }
        }

        /// <summary>
        /// Flattens with the same i * width + j formula that Get uses to rebuild, so saved tables
        /// load back into the same cells. Each table in p must be at least 47 by its width, or
        /// indexing throws; cells beyond those bounds are not saved.
        /// </summary>
        public void Save(PeriodP p)
        {
            try
            {
                float[] pIdAtDuration= new float[DurationSize * IdSize];
                float [] pArrivalAtDuration = new float [DurationSize * ArrivalSize];
                float [] pDayAtDuration = new float[DurationSize * DaySize];
                for (int i = 0; i < DurationSize; i++)
                {
                    for (int j = 0; j < IdSize; j++)
                    {
                        pIdAtDuration[i * IdSize + j] = p.PIdAtDuration[i, j];
                    }
                    for (int j = 0; j < ArrivalSize; j++)
                    {
                        pArrivalAtDuration[i * ArrivalSize + j] = p.PArrivalAtDuration[i, j];
                    }
                    for (int j = 0; j < DaySize; j++)
                    {
                        pDayAtDuration[i * DaySize + j] = p.PDayAtDuration[i, j];
                    }
                }
                using SqlCommand command = CreateCommand("REPLACE INTO sessionDuration (\n" +
                    "    id,\n" +
                    "    pDuration,\n" +
                    "    pIdAtDuration,\n" +
                    "    pArrivalAtDuration,\n" +
                    "    pDayAtDuration,\n" +
                    "    idMap\n" +
                    ") VALUES (1, ?, ?, ?, ?, ?)",
                    JsonHelper.Serialize(p.PDuration),
                    JsonHelper.Serialize(pIdAtDuration),
                    JsonHelper.Serialize(pArrivalAtDuration),
                    JsonHelper.Serialize(pDayAtDuration),
                    JsonHelper.Serialize(p.IdMap));
                // The returned value is not used; the call only runs the statement.
                command.ExecuteScalar();
            }
            catch (Exception exception)
            {
                ReportDatabaseError(exception);
                throw;
            }
        }
    }
}
