using Sentry;
using ObtaRix.AppCore.Services;

namespace ObtaRix.AppWindow.Services;

/// <summary>
/// IDiagnosticsService implementation that reports unhandled exceptions to Sentry.
/// Diagnostics collection is opt-in and only enabled when the user has consented.
/// </summary>
class SentryDiagnosticsService : IDiagnosticsService
{
    /// <summary>
    /// A null setting counts as not consented, so nothing is reported until the user opts in.
    /// </summary>
    public bool IsEnabled => AppSettings.DiagnosticsOptIn == true;

    public void ReportException(Exception exception)
    {
        if (!IsEnabled)
            return;

        SentrySdk.CaptureException(exception);
    }

    public void SetOptIn(bool optIn)
    {
        AppSettings.DiagnosticsOptIn = optIn;
        AppSettings.Save();
    }
}
