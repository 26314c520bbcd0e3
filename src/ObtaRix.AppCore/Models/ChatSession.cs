/*
 * Holds the observable state of one chat: the displayed messages, the separate model-facing
 * history, the working folder, the task plan, the snapshot/undo state and any pending agent
 * question. Generated property notifications keep the computed flags (HasFolder, CanUndo,
 * CanViewChanges and others) in sync with the properties they read. A pending question is answered
 * through a TaskCompletionSource that RespondToQuestion completes. Reset returns the
 * per-conversation state to defaults but keeps Id and FolderPath.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.AI;
using ObtaRix.AppCore.Services.Implementation;
using ObtaRix.AppCore.ViewModels;

namespace ObtaRix.AppCore.Models;

public partial class ChatSession : ObservableObject
{
    public ChatSession()
    {
        // The "N" format yields 32 hex digits with no hyphens; the Id never changes afterwards,
        // not even on Reset.
        Id = Guid.NewGuid().ToString("N");
        Messages = [];
        // Messages holds view models for display, while ApiChatHistory holds the
        // Microsoft.Extensions.AI messages, so the two lists are kept and cleared side by side.
        ApiChatHistory = [];
    }

    public string Id { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFolder))]
    [NotifyPropertyChangedFor(nameof(DisplayPath))]
    public partial string? FolderPath { get; set; }

    [ObservableProperty]
    public partial string Title { get; set; } = "New Chat";

    /// <summary>
    /// Trailing separators are trimmed first because Path.GetFileName returns an empty string for a
    /// path ending in a separator; for example "C:\repo\app\" becomes "C:\repo\app", giving the
    /// title "app".
    /// </summary>
    partial void OnFolderPathChanged(string? value)
    {
        // Only auto-set title when this is the very first folder opened in the session
        // (i.e. no messages yet). Subsequent folder switches keep the original title.
        if (IsEmpty && !string.IsNullOrEmpty(value))
            Title = Path.GetFileName(value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? value;
    }

    public string DisplayPath => FolderPath ?? "No folder";
    public bool HasFolder => !string.IsNullOrEmpty(FolderPath);

    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial string? ErrorMessage { get; set; }

    public ObservableCollection<ChatMessageViewModel> Messages { get; }

    // ── Task plan ─────────────────────────────────────────────────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActivePlan))]
    public partial IReadOnlyList<PlanStep> PlanSteps { get; set; } = Array.Empty<PlanStep>();

    /// <summary>Step number currently being executed (null = not running or plan complete).</summary>
    [ObservableProperty] public partial int? CurrentPlanStepNumber { get; set; }

    // ── Snapshot & Undo ───────────────────────────────────────────────────────

    [ObservableProperty] public partial string? ActiveSnapshotId { get; set; }

    /// <summary>
    /// Changing SnapshotState raises change notifications for HasActiveSnapshot, CanUndo and
    /// CanViewChanges.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveSnapshot))]
    [NotifyPropertyChangedFor(nameof(CanUndo))]
    [NotifyPropertyChangedFor(nameof(CanViewChanges))]
    public partial SnapshotState SnapshotState { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanViewChanges))]
    public partial IReadOnlyList<FileChange> PendingChanges { get; set; } = Array.Empty<FileChange>();

    // ── Agent Q&A ─────────────────────────────────────────────────────────────

    /// <summary>Workspace-relative or absolute paths that the user has individually attached to this message.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> SelectedFiles { get; set; } = Array.Empty<string>();

    [ObservableProperty] public partial bool IsAskingQuestion { get; set; }
    [ObservableProperty] public partial string? CurrentQuestionText { get; set; }
    [ObservableProperty] public partial IReadOnlyList<string> CurrentQuestionOptions { get; set; } = Array.Empty<string>();

    /// <summary>Internal: set by the Ask Question tool to resume the agent after the user responds.</summary>
    internal TaskCompletionSource<string>? QuestionResponseSource { get; set; }

    /// <summary>Unblocks the Ask Question tool with the user's chosen answer.</summary>
    public void RespondToQuestion(string answer) =>
        QuestionResponseSource?.TrySetResult(answer);

    internal List<ChatMessage> ApiChatHistory { get; }

    public bool IsEmpty => Messages.Count == 0;

    public bool HasActivePlan => PlanSteps.Count > 0;
    public bool HasActiveSnapshot => SnapshotState is not SnapshotState.None;
    /// <summary>
    /// Undo is offered in both the Active and HasChanges states, so a snapshot can be restored even
    /// before any change is recorded.
    /// </summary>
    public bool CanUndo => SnapshotState is SnapshotState.Active or SnapshotState.HasChanges;
    /// <summary>
    /// Both conditions must hold, and PendingChanges also notifies this property, so a change to
    /// either input refreshes it.
    /// </summary>
    public bool CanViewChanges => SnapshotState is SnapshotState.HasChanges && PendingChanges.Count > 0;

    /// <summary>
    /// FolderPath is left as it is, so the title stays "New Chat" afterwards because
    /// OnFolderPathChanged only runs when the folder actually changes.
    /// </summary>
    public void Reset()
    {
        Messages.Clear();
        ApiChatHistory.Clear();
        Title = "New Chat";
        ErrorMessage = null;
        IsBusy = false;
        PlanSteps = Array.Empty<PlanStep>();
        CurrentPlanStepNumber = null;
        SnapshotState = SnapshotState.None;
        ActiveSnapshotId = null;
        PendingChanges = Array.Empty<FileChange>();
        SelectedFiles = Array.Empty<string>();
        IsAskingQuestion = false;
        CurrentQuestionText = null;
        CurrentQuestionOptions = Array.Empty<string>();
        QuestionResponseSource = null;
    }
}
