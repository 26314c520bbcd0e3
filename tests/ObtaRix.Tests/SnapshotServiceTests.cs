/*
 * Drives the snapshot service on real folders. Each snapshot is a git repository in a workspace
 * under LocalApplicationData, keyed by a hash of the folder path. Tests snapshot a folder, change
 * it, then read changes, undo or discard, and check both the folder and the workspace. Others
 * cover folder locks seen across instances and the cleanup of old snapshots and of locks left by
 * exited processes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;

namespace ObtaRix.Tests;

/// <summary>
/// Snapshot protection over real git sidecar folders under LocalApplicationData.
/// </summary>
public class SnapshotServiceTests
{
    private readonly ISnapshotService _service = NewInstance();
    /// <summary>
    /// Three files, so a snapshot tracks 3. a.txt is 9 bytes and b.txt is 13.
    /// </summary>
    private readonly string _folder = TestEnvironment.CreateFolder(
        ("a.txt", "line one\n"),
        ("b.txt", "to be deleted"),
        ("docs/keep.md", "kept"));

    /// <summary>
    /// Each call builds a separate provider and so a separate service instance, which the lock
    /// tests need.
    /// </summary>
    private static ISnapshotService NewInstance() => TestEnvironment.BuildServices().GetRequiredService<ISnapshotService>();

    /// <summary>The sidecar folder that SnapshotService keeps for a folder.</summary>
    private static string WorkspaceOf(string folder)
    {
        // The full path is lowercased, hashed with SHA-256 and hex-encoded to 64 characters, of
        // which the first 16 are kept. Paths that differ only in letter case share one workspace.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(folder).ToLowerInvariant())))[..16];
        return Path.Combine(TestEnvironment.LocalAppData, "ObtaRix", "workspaces", hash);
    }

    private void ChangeFolder()
    {
        // Covers each change kind: a.txt grows from 9 to 18 bytes, b.txt is deleted, c.txt is
        // added two folders deep, and image.png is added with bytes that make it count as binary.
        File.WriteAllText(Path.Combine(_folder, "a.txt"), "line one\nline two\n");
        File.Delete(Path.Combine(_folder, "b.txt"));
        Directory.CreateDirectory(Path.Combine(_folder, "new", "deep"));
        File.WriteAllText(Path.Combine(_folder, "new", "deep", "c.txt"), "added");
        File.WriteAllBytes(Path.Combine(_folder, "image.png"), new byte[] { 137, 80, 78, 71, 0, 1, 2 });
    }

    [Fact]
    public async Task CreateSnapshot_CommitsFilesAndRefusesMissingGitAndEmptyFolders()
    {
        var result = await _service.CreateSnapshotAsync(_folder, "session1", "rename files");
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(3, result.FilesTracked);
        Assert.True(Directory.Exists(Path.Combine(WorkspaceOf(_folder), "snapshots", result.SnapshotId!, ".git")));

        var info = _service.GetSnapshotInfo(result.SnapshotId)!;
        Assert.Equal(("session1", _folder, "rename files"), (info.SessionId, info.FolderPath, info.Description));
        Assert.Null(_service.GetSnapshotInfo("unknown"));

        // Three refusals come back as results with ErrorMessage set: a folder that does not exist,
        // one that already has a .git folder, and one with no files.
        var missing = await _service.CreateSnapshotAsync(Path.Combine(_folder, "missing"), "s", "d");
        Assert.StartsWith("Folder does not exist", missing.ErrorMessage);

        var withGit = TestEnvironment.CreateFolder(("x.txt", "x"));
        Directory.CreateDirectory(Path.Combine(withGit, ".git"));
        Assert.Equal("Folder has existing git repository", (await _service.CreateSnapshotAsync(withGit, "s", "d")).ErrorMessage);

        var empty = TestEnvironment.CreateFolder();
        var none = await _service.CreateSnapshotAsync(empty, "s", "d");
        Assert.Equal("No files to track in folder", none.ErrorMessage);
        Assert.False(none.Success);
    }

    [Fact]
    public async Task GetChanges_ListsAddedModifiedDeletedWithSizesAndDiffs()
    {
        var snapshot = await _service.CreateSnapshotAsync(_folder, "s", "d");
        ChangeFolder();

        // Keys are relative paths with forward slashes. ToDictionary would throw on a duplicate,
        // so each file appears once.
        var changes = (await _service.GetChangesAsync(snapshot.SnapshotId)).ToDictionary(c => c.FilePath);

        Assert.Equal(new[] { "a.txt", "b.txt", "image.png", "new/deep/c.txt" }, changes.Keys.Order());
        var modified = changes["a.txt"];
        // Sizes follow ChangeFolder: a.txt goes from 9 to 18 bytes, the deleted b.txt from 13 to
        // null, and the added c.txt from null to 5. The binary file gets no text diff.
        Assert.Equal((FileChangeType.Modified, 9L, 18L), (modified.ChangeType, modified.OldSizeBytes, modified.NewSizeBytes));
        Assert.Contains("+line two", modified.ContentDiff);
        Assert.False(modified.IsBinary);
        Assert.Equal((FileChangeType.Deleted, 13L, (long?)null), (changes["b.txt"].ChangeType, changes["b.txt"].OldSizeBytes, changes["b.txt"].NewSizeBytes));
        Assert.Equal((FileChangeType.Added, (long?)null, 5L), (changes["new/deep/c.txt"].ChangeType, changes["new/deep/c.txt"].OldSizeBytes, changes["new/deep/c.txt"].NewSizeBytes));
        Assert.True(changes["image.png"].IsBinary);
        Assert.Null(changes["image.png"].ContentDiff);

        Assert.Empty(await _service.GetChangesAsync("unknown"));
    }

    [Fact]
    public async Task Undo_RestoresFilesRemovesAddedOnesAndDiscardsTheSnapshot()
    {
        // This empty folder exists before the snapshot, and undo must leave it in place even
        // though git records no empty folders.
        Directory.CreateDirectory(Path.Combine(_folder, "empty"));
        var snapshot = await _service.CreateSnapshotAsync(_folder, "s", "d");
        ChangeFolder();

        var result = await _service.UndoToSnapshotAsync(snapshot.SnapshotId);

        Assert.True(result.Success, result.ErrorMessage);
        // Two files are restored (the modified a.txt and the deleted b.txt) and two are deleted
        // (the added image.png and c.txt). The emptied new folder goes too, and docs/keep.md is
        // untouched.
        Assert.Equal(2, result.FilesRestored);
        Assert.Equal(2, result.FilesDeleted);
        Assert.Equal("line one\n", File.ReadAllText(Path.Combine(_folder, "a.txt")));
        Assert.Equal("to be deleted", File.ReadAllText(Path.Combine(_folder, "b.txt")));
        Assert.False(File.Exists(Path.Combine(_folder, "image.png")));
        Assert.False(Directory.Exists(Path.Combine(_folder, "new")));
        Assert.True(File.Exists(Path.Combine(_folder, "docs", "keep.md")));
        Assert.True(Directory.Exists(Path.Combine(_folder, "empty")));
        // Undo also drops the snapshot and its workspace, so a second undo reports not found.
        Assert.Null(_service.GetSnapshotInfo(snapshot.SnapshotId));
        Assert.False(Directory.Exists(WorkspaceOf(_folder)));

        Assert.Equal("Snapshot not found", (await _service.UndoToSnapshotAsync(snapshot.SnapshotId)).ErrorMessage);
    }

    [Fact]
    public async Task TwoSnapshotsOfOneSession_KeepTheirOwnState()
    {
        var a = Path.Combine(_folder, "a.txt");
        var first = await _service.CreateSnapshotAsync(_folder, "s", "first");
        File.WriteAllText(a, "line one\nline two\n");
        var second = await _service.CreateSnapshotAsync(_folder, "s", "second");
        File.WriteAllText(a, "third\n");

        // The second snapshot saw two lines, so against "third" its diff removes line two. The
        // first saw only line one, so after the second is discarded its diff never mentions line
        // two: each snapshot keeps its own baseline.
        Assert.Contains("-line two", Assert.Single(await _service.GetChangesAsync(second.SnapshotId)).ContentDiff);
        await _service.DiscardSnapshotAsync(second.SnapshotId);
        Assert.DoesNotContain("line two", Assert.Single(await _service.GetChangesAsync(first.SnapshotId)).ContentDiff);

        var undo = await _service.UndoToSnapshotAsync(first.SnapshotId);
        Assert.True(undo.Success, undo.ErrorMessage);
        Assert.Equal("line one\n", File.ReadAllText(a));
    }

    [Fact]
    public async Task Discard_KeepsTheChangesAndRemovesTheWorkspace()
    {
        var snapshot = await _service.CreateSnapshotAsync(_folder, "s", "d");
        ChangeFolder();

        // Discard removes the snapshot and its workspace but leaves the folder as changed.
        await _service.DiscardSnapshotAsync(snapshot.SnapshotId);

        Assert.False(Directory.Exists(WorkspaceOf(_folder)));
        Assert.Null(_service.GetSnapshotInfo(snapshot.SnapshotId));
        Assert.False(File.Exists(Path.Combine(_folder, "b.txt")));
        Assert.Equal("added", File.ReadAllText(Path.Combine(_folder, "new", "deep", "c.txt")));
    }

    [Fact]
    public void FolderLock_IsSeenByAnotherInstanceUntilReleased()
    {
        var other = NewInstance();

        Assert.True(_service.AcquireFolderLock(_folder));
        // An instance ignores its own lock. Another instance sees the holder's InstanceId and this
        // process's id and cannot acquire the lock.
        Assert.False(_service.CheckFolderLock(_folder).IsLocked); // its own lock does not count

        var seen = other.CheckFolderLock(_folder);
        Assert.True(seen.IsLocked);
        Assert.Equal((_service.InstanceId, Environment.ProcessId), (seen.LockingInstanceId, seen.LockingProcessId));
        Assert.False(other.AcquireFolderLock(_folder));

        _service.ReleaseFolderLock(_folder);
        Assert.False(other.CheckFolderLock(_folder).IsLocked);
        // Releasing the only lock also removes the workspace here, where no snapshot exists.
        Assert.False(Directory.Exists(WorkspaceOf(_folder)));

        var second = TestEnvironment.CreateFolder();
        Assert.True(_service.AcquireFolderLock(_folder));
        Assert.True(_service.AcquireFolderLock(second));
        _service.ReleaseAllLocks();
        Assert.False(other.CheckFolderLock(_folder).IsLocked);
        Assert.False(other.CheckFolderLock(second).IsLocked);
    }

    private static string WriteLockOfAGoneProcess(string folder)
    {
        // Runs the true command and waits for it to exit, so the recorded process id belongs to an
        // exited process. This needs a true command on PATH.
        using var gone = Process.Start("true")!;
        gone.WaitForExit();
        var locks = Path.Combine(WorkspaceOf(folder), "locks");
        Directory.CreateDirectory(locks);
        var lockFile = Path.Combine(locks, "deadbeef.lock");
        File.WriteAllText(lockFile, JsonSerializer.Serialize(new { InstanceId = "deadbeef", ProcessId = gone.Id, AcquiredAt = DateTime.UtcNow }));
        return lockFile;
    }

    [Fact]
    public void FolderLock_OfAGoneProcessIsStaleAndCleared()
    {
        var lockFile = WriteLockOfAGoneProcess(_folder);

        // Checking finds the recorded process gone, treats the lock as stale and deletes its file,
        // so acquiring then succeeds.
        Assert.False(_service.CheckFolderLock(_folder).IsLocked);
        Assert.False(File.Exists(lockFile));
        Assert.True(_service.AcquireFolderLock(_folder));
        _service.ReleaseFolderLock(_folder);
    }

    [Fact]
    public async Task CleanupStaleWorkspaces_RemovesOldSnapshotsAndStaleLocks()
    {
        var old = await _service.CreateSnapshotAsync(_folder, "old", "d");
        var recentFolder = TestEnvironment.CreateFolder(("r.txt", "r"));
        var recent = await _service.CreateSnapshotAsync(recentFolder, "recent", "d");
        // Backdating the old snapshot folder by 3 hours puts it past the 1 hour limit, while the
        // newly made one stays within it.
        Directory.SetLastWriteTimeUtc(Path.Combine(WorkspaceOf(_folder), "snapshots", old.SnapshotId!), DateTime.UtcNow.AddHours(-3));
        var staleLockFolder = TestEnvironment.CreateFolder();
        WriteLockOfAGoneProcess(staleLockFolder);

        await _service.CleanupStaleWorkspacesAsync(TimeSpan.FromHours(1));

        // Cleanup removes the old workspace and the one holding only a stale lock, and keeps the
        // recent snapshot.
        Assert.False(Directory.Exists(WorkspaceOf(_folder)));
        Assert.Null(_service.GetSnapshotInfo(old.SnapshotId));
        Assert.False(Directory.Exists(WorkspaceOf(staleLockFolder)));
        Assert.NotNull(_service.GetSnapshotInfo(recent.SnapshotId));
        Assert.True(Directory.Exists(Path.Combine(WorkspaceOf(recentFolder), "snapshots", recent.SnapshotId!)));
    }
}
