namespace ObtaRix.AppCore.Services;

/// <summary>
/// Diagnostics service interface for anonymous exception tracking.
/// Sends anonymous crash reports to the backend if user has opted-in.
/// </summary>
public interface IDiagnosticsService
{
    /// <summary>
    /// Reports an exception to the backend if opt-in is enabled.
    /// </summary>
    /// <param name="exception">The exception to report.</param>
    void ReportException(Exception exception);

    /// <summary>
    /// Enables or disables diagnostics opt-in.
    /// </summary>
    /// <param name="optIn">True to enable, false to disable.</param>
    void SetOptIn(bool optIn);

    /// <summary>
    /// Gets whether diagnostics are enabled.
    /// </summary>
    bool IsEnabled { get; }
}
