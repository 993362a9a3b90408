/*
 * Builds a HistoryRepository from DatabaseSettingsProvider settings and a
 * NullDiagnosticEventReporter. Repository errors are still rethrown after being reported to that
 * reporter.
 */
using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public static class HistoryRepositoryFactory
    {
        public static IHistoryRepository Create()
        {
            var dbSettings = DatabaseSettingsProvider.GetSettings();
            var eventReporter = new NullDiagnosticEventReporter();
            return new HistoryRepository(dbSettings, eventReporter);
        }
    }
}
