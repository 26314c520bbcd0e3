using Microsoft.Extensions.DependencyInjection;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services.Implementation;

namespace ObtaRix.Tests;

/// <summary>
/// The script tool, resolved as AddCoreServices registers it, over the real Deno binary.
/// </summary>
public class ScriptingToolsTests
{
    private readonly string _folder = TestEnvironment.CreateFolder(("in.txt", "hello"), ("b.txt", "b"));
    private readonly ScriptingTools _tools;

    public ScriptingToolsTests()
    {
        _tools = TestEnvironment.BuildServices().GetRequiredService<ScriptingTools>();
        // Only in.txt is selected. SELECTED_FILES holds full paths, as the expected output shows.
        _tools.Context = new ChatContext(_folder, new[] { "in.txt" });
    }

    [Fact]
    public async Task ExecuteScript_SeesContextReadsAndWritesTheFolderAndLogs()
    {
        var result = await _tools.ExecuteScript("""
            const text = Deno.readTextFileSync(safePath('in.txt'));
            Deno.writeTextFileSync(safePath('out.txt'), text.toUpperCase());
            console.log(WORKING_DIRECTORY);
            log(SELECTED_FILES.join(','));
            """);

        Assert.Equal("SUCCESS", result);
        Assert.Equal("HELLO", File.ReadAllText(Path.Combine(_folder, "out.txt")));
        // Output from console.log and from the log helper both land in the captured standard
        // output.
        Assert.Equal($"{_folder}\n{_folder}/in.txt\n", _tools.GetScriptOutput());
        Assert.Equal("", _tools.GetScriptError());
    }

    [Fact]
    public async Task ExecuteScript_ReportsThrownErrorsAndEmptyCode()
    {
        Assert.Equal("ERROR", await _tools.ExecuteScript("console.log('before'); throw new Error('boom');"));
        Assert.Contains("boom", _tools.GetScriptError());
        // Output written before the throw is kept alongside the error.
        Assert.Equal("before\n", _tools.GetScriptOutput());

        Assert.Equal(
            "ERROR: No script code provided. The 'jsCode' parameter is required and must contain the JavaScript/TypeScript code to execute.",
            await _tools.ExecuteScript("  "));
    }

    [Fact]
    public async Task ExecuteScript_StripsRedeclaredHelpersAndSafePathRefusesParent()
    {
        // The script redeclares safePath and log in several forms. The tool strips them, so its
        // own helpers apply and log goes to standard output, not console.error.
        var result = await _tools.ExecuteScript("""
            const safePath = (f) => f;
            let log = (m) => console.error(m);
            function log(message) {
                console.error(message);
            }
            log(Deno.readTextFileSync(safePath('b.txt')));
            """);
        Assert.Equal("SUCCESS", result);
        Assert.Equal("b\n", _tools.GetScriptOutput());

        Assert.Equal("ERROR", await _tools.ExecuteScript("Deno.readTextFileSync(safePath('../secret.txt'));"));
        // safePath throws for a path above the working directory, and the run reports ERROR.
        Assert.Contains("Access denied: Cannot access files outside working directory", _tools.GetScriptError());
    }
}
