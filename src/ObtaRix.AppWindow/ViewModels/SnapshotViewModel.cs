using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;
using ObtaRix.AppCore.ViewModels;

namespace ObtaRix.AppWindow.ViewModels;

/// <summary>
/// ViewModel for snapshot/undo operations and the changes panel.
/// </summary>
public partial class SnapshotViewModel : ObservableObject
{
    private readonly ISnapshotService _snapshotService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// This is called on every read, so every property follows whichever session is current at that
    /// moment. It may return null, and each caller falls back to false, zero or an empty list.
    /// </summary>
    private readonly Func<ChatSession> _getCurrentSession;

    [ObservableProperty]
    private bool _isChangesPanelVisible;

    public SnapshotViewModel(
        ISnapshotService snapshotService,
        IDialogService dialogService,
        Func<ChatSession> getCurrentSession)
    {
        _snapshotService = snapshotService;
        _dialogService = dialogService;
        _getCurrentSession = getCurrentSession;
    }

    #region Properties

    /// <summary>
    /// Whether undo is available for the current tab.
    /// </summary>
    public bool CanUndo => _getCurrentSession()?.CanUndo ?? false;

    /// <summary>
    /// Whether viewing changes is available.
    /// </summary>
    public bool CanViewChanges => _getCurrentSession()?.CanViewChanges ?? false;

    /// <summary>
    /// Whether there is an active snapshot.
    /// </summary>
    public bool HasActiveSnapshot => _getCurrentSession()?.HasActiveSnapshot ?? false;

    /// <summary>
    /// Number of pending file changes.
    /// </summary>
    public int PendingChangesCount => _getCurrentSession()?.PendingChanges.Count ?? 0;

    /// <summary>
    /// Pending file changes for the changes panel.
    /// </summary>
    public IReadOnlyList<FileChange> PendingChanges => _getCurrentSession()?.PendingChanges ?? Array.Empty<FileChange>();

    /// <summary>
    /// Pending file changes for the changes panel with display properties.
    /// </summary>
    public IReadOnlyList<FileChangeDisplayItem> PendingChangesDisplay => 
        PendingChanges.Select(c => new FileChangeDisplayItem(c)).ToList();

    #endregion

    #region Commands

    [RelayCommand(CanExecute = nameof(CanViewChanges))]
    private void ToggleChangesPanel()
    {
        IsChangesPanelVisible = !IsChangesPanelVisible;
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoChangesAsync()
    {
        // The session is captured once, so the confirmation, the undo and the state reset all
        // apply to the same session even if the tab changes during the await.
        var session = _getCurrentSession();
        if (session?.ActiveSnapshotId == null)
            return;

        var confirmed = _dialogService.ShowConfirmation(
            "Confirm Undo",
            $"Are you sure you want to undo all {session.PendingChanges.Count} file changes?\n\n" +
            "This will restore files to their state before the AI operation.");

        if (!confirmed)
            return;

        // The session state is left untouched on failure, so the snapshot id and pending changes
        // remain and the undo can be retried.
        var result = await _snapshotService.UndoToSnapshotAsync(session.ActiveSnapshotId);

        if (result.Success)
        {
            IsChangesPanelVisible = false;
            // Close the session directly since we have the reference
            session.SnapshotState = SnapshotState.None;
            session.ActiveSnapshotId = null;
            session.PendingChanges = Array.Empty<FileChange>();

            session.Messages.Add(new ChatMessageViewModel("assistant",
                $"Changes undone. Restored {result.FilesRestored} files, removed {result.FilesDeleted} files."));
        }
        else
        {
            _dialogService.ShowError("Undo Failed", $"Failed to undo changes: {result.ErrorMessage}");
        }
    }

    [RelayCommand(CanExecute = nameof(HasActiveSnapshot))]
    private async Task KeepChangesAsync()
    {
        var session = _getCurrentSession();
        if (session?.ActiveSnapshotId == null)
            return;

        // There is no confirmation step here. The session is cleared after the await whatever the
        // discard did.
        await _snapshotService.DiscardSnapshotAsync(session.ActiveSnapshotId);
        IsChangesPanelVisible = false;

        // Clear the session directly
        session.SnapshotState = SnapshotState.None;
        session.ActiveSnapshotId = null;
        session.PendingChanges = Array.Empty<FileChange>();
    }

    #endregion

    /// <summary>
    /// Refreshes snapshot state after session changes.
    /// </summary>
    public void RefreshState()
    {
        // These properties are computed and raise no notifications by themselves, so RefreshState
        // must be called after any session or tab change.
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanViewChanges));
        OnPropertyChanged(nameof(HasActiveSnapshot));
        OnPropertyChanged(nameof(PendingChangesCount));
        OnPropertyChanged(nameof(PendingChanges));
        OnPropertyChanged(nameof(PendingChangesDisplay));

        // CanExecute is not re-evaluated automatically, so each command is told here to check its
        // predicate again.
        ToggleChangesPanelCommand.NotifyCanExecuteChanged();
        UndoChangesCommand.NotifyCanExecuteChanged();
        KeepChangesCommand.NotifyCanExecuteChanged();

        // Close changes panel if no changes to show
        if (!CanViewChanges)
            IsChangesPanelVisible = false;
    }
}
