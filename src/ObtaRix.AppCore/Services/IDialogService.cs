namespace ObtaRix.AppCore.Services;

/// <summary>
/// Service for displaying dialogs and message boxes to the user.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// Shows a warning message dialog.
    /// </summary>
    /// <param name="title">The dialog title.</param>
    /// <param name="message">The warning message to display.</param>
    void ShowWarning(string title, string message);

    /// <summary>
    /// Shows an error message dialog.
    /// </summary>
    /// <param name="title">The dialog title.</param>
    /// <param name="message">The error message to display.</param>
    void ShowError(string title, string message);

    /// <summary>
    /// Shows a confirmation dialog with Yes and No buttons.
    /// </summary>
    /// <param name="title">The dialog title.</param>
    /// <param name="message">The confirmation question to display.</param>
    /// <returns>True if user clicked Yes, false if user clicked No.</returns>
    bool ShowConfirmation(string title, string message);
}
