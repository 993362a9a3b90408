using Zenvibex.Charging.Common;

namespace Zenvibex.Charging.PowerManagement.DAL.Repositories
{
    public static class SessionDurationRepositoryFactory
    {
        /// <summary>
        /// Uses a null reporter, so failures are only visible through the rethrown exceptions.
        /// </summary>
        public static ISessionDurationRepository Create()
        {
            var dbSettings = DatabaseSettingsProvider.GetSettings();
            var eventReporter = new NullDiagnosticEventReporter();
            return new SessionDurationRepository(dbSettings, eventReporter);
        }
    }
}
