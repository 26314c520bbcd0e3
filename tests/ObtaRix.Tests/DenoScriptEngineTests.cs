/*
 * Runs real scripts through the script engine on the Deno binary at TestEnvironment.DenoPath and
 * checks the result objects: output streams, exit codes, timeouts and the permission sandbox. Each
 * test builds its own options, granting folders as read-only or read-write. Outcomes are read from
 * what the script prints to the console or from files left on disk. The last two tests look at the
 * engine's locating and default-option helpers instead of script output.
 */
using DotNetIsolator;

namespace ObtaRix.Tests;

/// <summary>
/// The script engine library's calls, over the Deno binary that npm installed.
/// </summary>
public class DenoScriptEngineTests
{
    /// <summary>
    /// Built with an explicit binary path, which skips the lookup for a bundled runtime that the
    /// parameterless constructor needs.
    /// </summary>
    private readonly DenoScriptEngine _engine = new(TestEnvironment.DenoPath);

    [Fact]
    public async Task ExecuteAsync_ReturnsOutputAndExitCode()
    {
        var ok = await _engine.ExecuteAsync("console.log('out'); console.error('err');");
        Assert.True(ok.Success);
        Assert.Equal(0, ok.ExitCode);
        // The two streams are captured separately, each printed line ending in a newline.
        Assert.Equal("out\n", ok.StandardOutput);
        Assert.Equal("err\n", ok.StandardError);

        // A nonzero exit comes back as a result with Success false, not as an exception.
        var failed = await _engine.ExecuteAsync("Deno.exit(3);");
        Assert.False(failed.Success);
        Assert.Equal(3, failed.ExitCode);
    }

    [Fact]
    public async Task ExecuteAsync_TimeoutKillsTheScript()
    {
        var result = await _engine.ExecuteAsync("while (true) {}", new ScriptExecutionOptions().WithTimeout(TimeSpan.FromSeconds(2)));

        Assert.False(result.Success);
        // A timed-out run reports exit code -1 and this exact message in StandardError.
        Assert.Equal(-1, result.ExitCode);
        Assert.Equal("Script execution timed out after 2 seconds", result.StandardError);
    }

    [Fact]
    public async Task ExecuteAsync_DeniesNetworkAndEnvironment()
    {
        // Each denied call is caught inside the script and prints the error's name, so the run
        // itself still succeeds.
        var result = await _engine.ExecuteAsync("""
            try { await fetch('http://localhost:8080/'); console.log('fetched'); } catch (e) { console.log(e.name); }
            try { Deno.env.get('HOME'); console.log('env'); } catch (e) { console.log(e.name); }
            """);

        // The error text is passed as the failure message, so a failed run shows why it failed.
        Assert.True(result.Success, result.StandardError);
        Assert.Equal("NotCapable\nNotCapable\n", result.StandardOutput);
    }

    [Fact]
    public async Task ExecuteAsync_HonoursReadAndWritePermissions()
    {
        var readOnly = TestEnvironment.CreateFolder(("data.txt", "data"));
        var readWrite = TestEnvironment.CreateFolder();
        var outside = TestEnvironment.CreateFolder();
        var options = new ScriptExecutionOptions().WithReadOnlyDirectory(readOnly).WithReadWriteDirectory(readWrite);

        // The doubled dollar sign makes double braces the interpolation, so the script's own
        // single braces stay literal.
        var result = await _engine.ExecuteAsync($$"""
            const data = Deno.readTextFileSync('{{readOnly}}/data.txt');
            Deno.writeTextFileSync('{{readWrite}}/copy.txt', data);
            for (const path of ['{{readOnly}}/x.txt', '{{outside}}/x.txt']) {
              try { Deno.writeTextFileSync(path, 'x'); console.log('written'); } catch (e) { console.log(e.name); }
            }
            try { Deno.readTextFileSync('{{outside}}/x.txt'); } catch (e) { console.log(e.name); }
            """, options);

        Assert.True(result.Success, result.StandardError);
        Assert.Equal("data", File.ReadAllText(Path.Combine(readWrite, "copy.txt")));
        // Three denials: writing in the read-only folder, writing outside, and reading outside.
        Assert.Equal("NotCapable\nNotCapable\nNotCapable\n", result.StandardOutput);
        // The outside folder stays empty, so the denied write left nothing behind.
        Assert.Empty(Directory.GetFiles(outside));
    }

    [Fact]
    public async Task ExecuteFileAsync_CanReadTheScriptsFolder()
    {
        var folder = TestEnvironment.CreateFolder(
            ("main.ts", "console.log(Deno.readTextFileSync(new URL('./data.txt', import.meta.url)));"),
            ("data.txt", "beside"));

        var options = new ScriptExecutionOptions();
        var result = await _engine.ExecuteFileAsync(Path.Combine(folder, "main.ts"), options);

        Assert.True(result.Success, result.StandardError);
        Assert.Equal("beside\n", result.StandardOutput);
        // Running a file does not add to the options, yet reading beside the script still works
        // without a granted directory.
        Assert.Empty(options.AllowedDirectories);

        var missing = await _engine.ExecuteFileAsync(Path.Combine(folder, "missing.ts"));
        // A missing script comes back as a result carrying the exception, rather than throwing.
        Assert.IsType<FileNotFoundException>(missing.Exception);
    }

    [Fact]
    public async Task Availability_VersionAndInstallationInfo()
    {
        Assert.True(await _engine.IsDenoAvailableAsync());
        // Only the major version is pinned.
        Assert.StartsWith("deno 2.", await _engine.GetDenoVersionAsync());

        // DenoLocator knows the bundled runtimes of Windows and macOS only
        var info = _engine.GetInstallationInfo();
        Assert.Null(info.RuntimeIdentifier);
        Assert.False(info.IsBundledDenoAvailable);
        // An explicit path that does not exist fails in the constructor.
        Assert.Throws<FileNotFoundException>(() => new DenoScriptEngine("/no/such/deno"));
        // Without a path, the engine looks for a bundled runtime and throws on a platform that has
        // none.
        Assert.StartsWith("Bundled Deno runtime not found", Assert.Throws<InvalidOperationException>(() => new DenoScriptEngine()).Message);
    }

    [Fact]
    public void CreateDefaultOptions_GrantsTheDataFolderWithFiveMinutesAndCacheOnly()
    {
        var folder = TestEnvironment.CreateFolder();

        var options = DenoScriptEngine.CreateDefaultOptions(folder);

        // Exactly one directory is granted, and it must be both readable and writable.
        var access = Assert.Single(options.AllowedDirectories).Value;
        Assert.True(access.CanRead && access.CanWrite);
        Assert.Equal(folder, access.HostPath);
        Assert.Equal(TimeSpan.FromMinutes(5), options.Timeout);
        // CachedOnly must be on, so scripts can only use modules that are already cached.
        Assert.True(options.CachedOnly);
    }
}
