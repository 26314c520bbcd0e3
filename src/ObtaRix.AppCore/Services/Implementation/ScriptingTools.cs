using System.Text;
using System.Text.Json;
using DotNetIsolator;
using Microsoft.Extensions.Logging;
using ObtaRix.AppCore.Models;

namespace ObtaRix.AppCore.Services.Implementation;

/// <summary>
/// Outcome of <see cref="ScriptingTools.RunScriptAsync"/>: the script's output, or its error.
/// </summary>
public record ScriptRunResult(bool Success, string Result, string Error);

/// <summary>
/// AI tools for executing JavaScript scripts against the files in the working directory.
/// Scripts have full read/write access to the working directory using Node.js APIs.
/// </summary>
public class ScriptingTools : IDisposable
{
    private readonly ILogger<ScriptingTools> _logger;
    private readonly DenoScriptEngine _denoEngine;
    /// <summary>
    /// Guards against disposing the engine twice.
    /// </summary>
    private bool _disposed;
    
    /// <summary>
    /// Context for scripting tools - provides the working folder and optionally selected files.
    /// Must be set before tools are used.
    /// </summary>
    public ChatContext? Context { get; set; }
    
    private string WorkingFolder => Context?.WorkingFolder ?? throw new InvalidOperationException("No context set");
    private IReadOnlyList<string> SelectedFiles => Context?.SelectedFiles ?? Array.Empty<string>();
    
    // Capture stderr from the last execution for error reporting
    private string _lastError = "";
    /// <summary>
    /// These hold only the last run. Each call overwrites them, so read them before the next call
    /// on this instance.
    /// </summary>
    private string _lastOutput = "";

    public ScriptingTools(DenoScriptEngine denoEngine, ILogger<ScriptingTools> logger)
    {
        _denoEngine = denoEngine;
        _logger = logger;
    }

    /// <summary>
    /// Execute a JavaScript script against the files in the working directory.
    /// Use standard Node.js file APIs (fs, path) to read and write files.
    /// Params: working directory and selected files are available as preset JavaScript variables.
    /// The final output SHOULD be displayed to the user with `console.log` calls.
    /// </summary>
    /// <param name="jsCode">The complete JavaScript/TypeScript code to execute.</param>
    public async Task<string> ExecuteScript(string jsCode = "")
    {
        // Returns only "SUCCESS" or a string starting with "ERROR". Details are read afterwards
        // through GetScriptOutput and GetScriptError.
        try
        {
            // Clear previous execution state
            _lastOutput = "";
            // Cleared before validation so an early return never reports the previous run's
            // output.
            _lastError = "";
            
            if (string.IsNullOrWhiteSpace(jsCode))
            {
                _lastError = "No script code provided. The 'jsCode' parameter is required and must contain the JavaScript/TypeScript code to execute.";
                return $"ERROR: {_lastError}";
            }
            
            // Throws when no context is set, and the catch below turns that into an ERROR result.
            var workingDirectory = WorkingFolder;
            
            if (string.IsNullOrEmpty(workingDirectory))
            {
                _lastError = "No working directory set. Please select a folder first.";
                return $"ERROR: {_lastError}";
            }
            
            _logger.LogInformation("Executing JavaScript script in: {WorkingDirectory}", workingDirectory);
            
            // Normalize path for JavaScript (use forward slashes)
            var normalizedPath = workingDirectory.Replace('\\', '/');
            
            // Compute full file paths for selected files
            var selectedFilePaths = SelectedFiles
                .Select(f => Path.Combine(workingDirectory, f).Replace('\\', '/'))
                .ToList();
            
            // Base64 encode the context JSON to avoid escaping issues with special characters
            var contextJson = JsonSerializer.Serialize(new { workingDirectory = normalizedPath, selectedFiles = selectedFilePaths });
            // Base64 keeps quotes, backslashes and newlines in paths from breaking the
            // single-quoted JS literal; atob decodes it inside the script.
            var contextBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(contextJson));
            
            // Strip any accidental variable declarations the AI might include
            jsCode = System.Text.RegularExpressions.Regex.Replace(
                jsCode,
                @"^(?<indent>[ \t]*)(const|let|var|function)\s+(safePath|log|WORKING_DIRECTORY|SELECTED_FILES|_context)\b([^\n]*\{[ \t]*\n[\s\S]*?\n\k<indent>\}[^\n]*|[^;\n]*;?)\s*$",
                "/* (removed: $2 is pre-defined by ObtaRix) */",
                System.Text.RegularExpressions.RegexOptions.Multiline);
            
            // Wrap the AI-generated code with context
            var wrappedCode = $@"
// Context provided by ObtaRix (embedded as Base64-encoded JSON)
const _context = JSON.parse(atob('{contextBase64}'));
const WORKING_DIRECTORY = _context.workingDirectory;
const SELECTED_FILES = _context.selectedFiles;

// Helper function to ensure paths are within working directory
function safePath(filename) {{
    const path = WORKING_DIRECTORY + '/' + filename.replace(/\\/g, '/');
    // Security: Prevent path traversal
    if (path.includes('..') || !path.startsWith(WORKING_DIRECTORY)) {{
        throw new Error('Access denied: Cannot access files outside working directory');
    }}
    return path;
}}

// Log function that writes to stdout (captured as output)
function log(message) {{
    console.log(message);
}}

// Main script execution
{jsCode}";

            // Grants the working folder as the read-write directory, sets a five-minute timeout,
            // and allows package downloads.
            var options = new ScriptExecutionOptions()
                .WithReadWriteDirectory(workingDirectory)
                .WithTimeout(TimeSpan.FromMinutes(5))
                .WithCachedOnly(false); // Allow downloading npm packages if needed

            // The helpers prepended to jsCode shift line numbers, so positions reported in
            // StandardError do not match the caller's script lines.
            var result = await _denoEngine.ExecuteAsync(wrappedCode, options);
            
            // Output is kept even when the run fails, so partial console output is available
            // alongside the error.
            _lastOutput = result.StandardOutput;
            
            if (!result.Success)
            {
                _lastError = result.StandardError;
                // Only "ERROR" is returned; the reason is available through GetScriptError.
                return "ERROR";
            }
            
            _logger.LogInformation("Script execution completed successfully");
            return "SUCCESS";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Script execution error");
            _lastError = $"Execution Error: {ex.Message}";
            // Only one level of inner exception is appended.
            if (ex.InnerException != null)
            {
                _lastError += $" | Inner: {ex.InnerException.Message}";
            }
            return "ERROR";
        }
    }

    /// <summary>
    /// Runs a script in a folder, answering its output, or Deno's error when it fails.
    /// </summary>
    public async Task<ScriptRunResult> RunScriptAsync(string jsCode, string workingFolder)
    {
        // Replaces Context with one for this folder and no selected files. Later tool calls on
        // this instance use this folder too.
        Context = new ChatContext(workingFolder);
        // Compared against the exact "SUCCESS" string that ExecuteScript returns.
        var success = await ExecuteScript(jsCode) == "SUCCESS";
        return new ScriptRunResult(success, GetScriptOutput(), GetScriptError());
    }

    /// <summary>
    /// Get the error output from the last script execution
    /// </summary>
    public string GetScriptError()
    {
        return _lastError;
    }

    /// <summary>
    /// Get the standard output from the last script execution
    /// </summary>
    public string GetScriptOutput()
    {
        return _lastOutput;
    }

    /// <summary>
    /// Disposes the injected DenoScriptEngine, so nothing else may use that engine after this
    /// instance is disposed.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            _denoEngine.Dispose();
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }
}
