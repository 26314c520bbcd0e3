/*
 * Checks the library view model: listing a folder's files through a filter, running a script
 * against the folder, loading a named script, and deriving snapshot flags from SnapshotState.
 * Problems show up in ErrorMessage rather than as exceptions.
 */
using Microsoft.Extensions.DependencyInjection;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.ViewModels;

namespace ObtaRix.Tests;

/// <summary>
/// The older library view model: the folder's file list, running a script, loading a script.
/// </summary>
public class MainWindowViewModelTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test gets its own view model and
    /// provider. ActivatorUtilities fills the constructor from that provider.
    /// </summary>
    private readonly MainWindowViewModel _viewModel =
        ActivatorUtilities.CreateInstance<MainWindowViewModel>(TestEnvironment.BuildServices());

    [Fact]
    public async Task ReloadFiles_ListsMatchingFilesAndReportsProblems()
    {
        // With FolderPath unset, reloading reports a message instead of throwing.
        await _viewModel.ReloadFilesAsync();
        Assert.Equal("No folder selected. Use File > Open Folder to select a folder.", _viewModel.ErrorMessage);

        // The filter keeps both .txt files, including the one in a subfolder, and drops b.csv.
        // Size is a byte count, so "12345" gives 5. Order() makes the check independent of
        // enumeration order.
        _viewModel.FolderPath = TestEnvironment.CreateFolder(("a.txt", "12345"), ("b.csv", "x"), ("sub/c.txt", "c"));
        _viewModel.FileFilter = "*.txt";
        await _viewModel.ReloadFilesAsync();

        Assert.Null(_viewModel.ErrorMessage);
        Assert.Equal(new[] { "a.txt:a.txt:5", "c.txt:sub/c.txt:1" },
            _viewModel.Files!.Select(f => $"{f.Name}:{f.RelativePath}:{f.Size}").Order());

        // A folder that does not exist yields a message naming the path, and IsBusy is false again
        // afterward.
        _viewModel.FolderPath = Path.Combine(_viewModel.FolderPath, "missing");
        await _viewModel.ReloadFilesAsync();
        Assert.Contains("missing", _viewModel.ErrorMessage);
        Assert.False(_viewModel.IsBusy);
    }

    [Fact]
    public async Task RunScript_RunsInTheFolderAndShowsOutputOrError()
    {
        await _viewModel.RunScriptCommand.ExecuteAsync(null);
        Assert.Equal("Please enter a script to run.", _viewModel.ErrorMessage);

        _viewModel.FolderPath = TestEnvironment.CreateFolder(("a.txt", "content"));
        // The script reads a.txt by a path relative to the selected folder. console.log adds the
        // trailing newline.
        _viewModel.ScriptContent = "console.log(Deno.readTextFileSync(safePath('a.txt')));";
        await _viewModel.RunScriptCommand.ExecuteAsync(null);
        Assert.Null(_viewModel.ErrorMessage);
        Assert.Equal("content\n", _viewModel.ScriptOutput);

        // A thrown error reaches ErrorMessage with an "Error: " prefix, and IsScriptRunning is
        // reset.
        _viewModel.ScriptContent = "throw new Error('bad script');";
        await _viewModel.RunScriptCommand.ExecuteAsync(null);
        Assert.StartsWith("Error: ", _viewModel.ErrorMessage);
        Assert.Contains("bad script", _viewModel.ErrorMessage);
        Assert.False(_viewModel.IsScriptRunning);
    }

    [Fact]
    public void LoadScript_ReadsFromTheScriptsFolderBesideTheProgram()
    {
        // Scripts sits beside the test binaries under AppContext.BaseDirectory. An unknown name
        // gives a not-found message.
        var scripts = Path.Combine(AppContext.BaseDirectory, "Scripts");
        Directory.CreateDirectory(scripts);
        File.WriteAllText(Path.Combine(scripts, "hello.js"), "console.log('hi');");

        _viewModel.LoadScript("hello.js");
        Assert.Equal("console.log('hi');", _viewModel.ScriptContent);

        _viewModel.LoadScript("absent.js");
        Assert.Equal("Script file not found: absent.js", _viewModel.ErrorMessage);
    }

    [Fact]
    public void SnapshotState_IsReadAsTheChatSessionReadsIt()
    {
        Assert.False(_viewModel.HasActiveSnapshot || _viewModel.CanUndo);

        _viewModel.SnapshotState = SnapshotState.Active;
        Assert.True(_viewModel.HasActiveSnapshot && _viewModel.CanUndo);
        Assert.False(_viewModel.CanViewChanges);

        _viewModel.SnapshotState = SnapshotState.HasChanges;
        _viewModel.PendingChanges = 2;
        Assert.True(_viewModel.CanViewChanges);

        // PendingChanges is still 2 here, yet CanViewChanges turns false, so that flag depends on
        // the state and not only on the count.
        _viewModel.SnapshotState = SnapshotState.ErrorWithSnapshot;
        Assert.True(_viewModel.HasActiveSnapshot);
        Assert.False(_viewModel.CanUndo || _viewModel.CanViewChanges);
    }
}
