using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DotNetIsolator;

/// <summary>
/// Runs Deno TypeScript/JavaScript files with sandboxed permissions using the system-installed Deno runtime.
/// </summary>
public class DenoScriptRunner
{
    private readonly string _denoPath;
    private readonly string? _denoCachePath;
    private readonly ILogger<DenoScriptRunner> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="DenoScriptRunner"/> class.
    /// </summary>
    /// <param name="denoPath">The path to the Deno executable.</param>
    /// <param name="denoCachePath">Optional path to the Deno cache directory.</param>
    /// <param name="logger">Optional logger instance.</param>
    /// <exception cref="FileNotFoundException">Thrown when the specified Deno executable is not found.</exception>
    public DenoScriptRunner(string denoPath, string? denoCachePath = null, ILogger<DenoScriptRunner>? logger = null)
    {
        // Checked once here; if the file disappears later, the failure surfaces as an error result
        // from ExecuteDenoAsync.
        if (!File.Exists(denoPath))
        {
            throw new FileNotFoundException($"Deno executable not found: {denoPath}");
        }
        _denoPath = denoPath;
        _denoCachePath = denoCachePath;
        _logger = logger ?? NullLogger<DenoScriptRunner>.Instance;
    }

    /// <summary>
    /// Runs a TypeScript/JavaScript file with the specified permissions and options.
    /// </summary>
    /// <param name="scriptPath">The path to the script file to execute.</param>
    /// <param name="options">Execution options including directory restrictions and timeouts.</param>
    /// <returns>The result of the script execution.</returns>
    public async Task<ScriptExecutionResult> RunFileAsync(string scriptPath, ScriptExecutionOptions? options = null)
    {
        options ??= new ScriptExecutionOptions();

        if (!File.Exists(scriptPath))
        {
            return ScriptExecutionResult.Error(new FileNotFoundException($"Script file not found: {scriptPath}"));
        }

        var arguments = BuildArguments(scriptPath, options);
        return await ExecuteDenoAsync(arguments, options);
    }

    /// <summary>
    /// Runs TypeScript/JavaScript code directly with the specified permissions and options.
    /// The code is written to a temporary file and executed.
    /// </summary>
    /// <param name="scriptCode">The code to execute.</param>
    /// <param name="options">Execution options including directory restrictions and timeouts.</param>
    /// <returns>The result of the script execution.</returns>
    public async Task<ScriptExecutionResult> RunCodeAsync(string scriptCode, ScriptExecutionOptions? options = null)
    {
        options ??= new ScriptExecutionOptions();

        // A fresh directory per call keeps concurrent runs from overwriting each other's script;
        // the whole directory is deleted afterwards.
        var tempDir = Path.Combine(Path.GetTempPath(), $"deno_script_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);

        try
        {
            // Deno picks the language from the extension, so the code is always compiled as
            // TypeScript.
            var scriptPath = Path.Combine(tempDir, "script.ts");
            await File.WriteAllTextAsync(scriptPath, scriptCode);

            // Automatically add script directory if it's not already explicitly specified
            var scriptAccessOptions = CloneOptionsWithScriptDir(options, tempDir);

            var arguments = BuildArguments(scriptPath, scriptAccessOptions);
            return await ExecuteDenoAsync(arguments, scriptAccessOptions);
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace the script result or the
            // exception already in flight.
            try
            {
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                }
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
    }

    /// <summary>
    /// Gets the version of the system-installed Deno runtime.
    /// </summary>
    /// <returns>The Deno version string, or null if Deno is not available.</returns>
    public async Task<string?> GetVersionAsync()
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = _denoPath,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);
            if (process == null) return null;

            // Output is read before waiting for exit; waiting first could block once the pipe
            // buffer fills.
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();

            // Keeps only the first line; Trim removes the '\r' left by Windows line endings.
            return output.Split('\n').FirstOrDefault()?.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks if Deno is available and working.
    /// </summary>
    /// <returns>True if Deno is available; otherwise, false.</returns>
    public async Task<bool> IsAvailableAsync()
    {
        var version = await GetVersionAsync();
        return !string.IsNullOrEmpty(version);
    }

    internal ScriptExecutionOptions CloneOptionsWithScriptDir(ScriptExecutionOptions original, string scriptDir)
    {
        // Rebuilt property by property, so any new option added to ScriptExecutionOptions is
        // dropped here unless it is copied too.
        var clone = new ScriptExecutionOptions()
            .WithTimeout(original.Timeout)
            .WithCachedOnly(original.CachedOnly)
            .WithArguments(original.Arguments);

        // Add script directory first; explicitly specified settings override it
        clone.AllowedDirectories[scriptDir] = new DirectoryAccess(scriptDir, canRead: true, canWrite: false);

        // Copy existing directories
        foreach (var kvp in original.AllowedDirectories)
        {
            // Runs after the script directory entry, so a caller entry with the same key replaces
            // the read-only default, e.g. to grant write access.
            clone.AllowedDirectories[kvp.Key] = kvp.Value;
        }

        // Copy npm packages
        foreach (var package in original.NpmPackages)
        {
            clone.WithNpmPackage(package);
        }

        // Copy denied directories
        foreach (var deniedDir in original.DeniedDirectories)
        {
            clone.WithDeniedDirectory(deniedDir);
        }

        return clone;
    }

    /// <summary>
    /// All permission flags must come before the script path; anything after it is passed to the
    /// script as its own arguments. Example: C:\data read-write gives run --deny-net --deny-env
    /// --deny-run --deny-ffi "--allow-read=C:/data" "--allow-write=C:/data" "script.ts".
    /// </summary>
    private string BuildArguments(string scriptPath, ScriptExecutionOptions options)
    {
        var args = new StringBuilder();

        // Deno run command
        args.Append("run ");

        // Always restrict network access
        args.Append("--deny-net ");

        // Always restrict environment variable access
        args.Append("--deny-env ");

        // Always restrict subprocess execution
        args.Append("--deny-run ");

        // Always restrict foreign function interface
        args.Append("--deny-ffi ");

        // Build file system permissions
        var readPaths = new List<string>();
        var writePaths = new List<string>();

        // Add explicitly allowed directories
        foreach (var kvp in options.AllowedDirectories)
        {
            var access = kvp.Value;
            var normalizedPath = access.HostPath.Replace('\\', '/');

            if (access.CanRead)
            {
                readPaths.Add(normalizedPath);
            }

            if (access.CanWrite)
            {
                writePaths.Add(normalizedPath);
            }
        }

        // Add read permissions if any directories are allowed
        if (readPaths.Count > 0)
        {
            args.Append(QuoteArgument($"--allow-read={string.Join(",", readPaths)}")).Append(' ');
        }

        // Add write permissions if any directories are allowed
        if (writePaths.Count > 0)
        {
            args.Append(QuoteArgument($"--allow-write={string.Join(",", writePaths)}")).Append(' ');
        }

        // Handle explicitly denied directories
        var deniedReadPaths = new List<string>();
        var deniedWritePaths = new List<string>();

        foreach (var deniedDir in options.DeniedDirectories)
        {
            var normalizedPath = deniedDir.Replace('\\', '/');
            // A denied directory is denied for both read and write.
            deniedReadPaths.Add(normalizedPath);
            deniedWritePaths.Add(normalizedPath);
        }

        // Add explicit denials
        if (deniedReadPaths.Count > 0)
        {
            args.Append(QuoteArgument($"--deny-read={string.Join(",", deniedReadPaths)}")).Append(' ');
        }

        if (deniedWritePaths.Count > 0)
        {
            args.Append(QuoteArgument($"--deny-write={string.Join(",", deniedWritePaths)}")).Append(' ');
        }

        // Always use cache-only mode to prevent package downloads
        if (options.CachedOnly)
        {
            // Added only when CachedOnly is set; the default runner options may leave it off.
            args.Append("--cached-only ");
        }

        // Add the script file path
        args.Append(QuoteArgument(scriptPath));

        // Add additional arguments
        foreach (var arg in options.Arguments)
        {
            args.Append(' ').Append(QuoteArgument(arg));
        }

        return args.ToString();
    }

    /// <summary>
    /// Quotes for the Windows command-line parser, where backslashes are literal unless they
    /// precede a quote. Examples: a"b becomes "a\"b", C:\dir\ becomes "C:\dir\\".
    /// </summary>
    private static string QuoteArgument(string value)
    {
        var result = new StringBuilder("\"");
        var backslashes = 0;

        foreach (var c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            // n backslashes before a quote become 2n+1 so they stay literal and the quote is
            // escaped; before any other character they are copied unchanged.
            result.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            result.Append(c);
        }

        // Trailing backslashes are doubled so the closing quote is not escaped.
        result.Append('\\', backslashes * 2);
        return result.Append('"').ToString();
    }

    private async Task<ScriptExecutionResult> ExecuteDenoAsync(string arguments, ScriptExecutionOptions options)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = _denoPath,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Set up environment variables for optimal performance
            if (!string.IsNullOrEmpty(_denoCachePath) && Directory.Exists(_denoCachePath))
            {
                // Set only when the directory exists; otherwise Deno uses its own default cache
                // location.
                startInfo.Environment["DENO_DIR"] = _denoCachePath;
            }

            // Disable colored output for easier parsing
            startInfo.Environment["NO_COLOR"] = "1";

            using var process = new Process { StartInfo = startInfo };

            var stdoutBuilder = new StringBuilder();
            var stderrBuilder = new StringBuilder();

            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    stdoutBuilder.AppendLine(e.Data);
                }
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data != null)
                {
                    stderrBuilder.AppendLine(e.Data);
                }
            };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Wait for completion with timeout
            var completed = await Task.Run(() => process.WaitForExit((int)options.Timeout.TotalMilliseconds));
            stopwatch.Stop();

            if (!completed)
            {
                _logger.LogWarning("Deno process timed out after {Timeout}s", options.Timeout.TotalSeconds);
                try
                {
                    // true kills the whole process tree, including anything Deno started.
                    process.Kill(true);
                    process.WaitForExit(); // let the output handlers finish before the output is read
                }
                catch
                {
                    // Process might already be dead
                }

                // Keeps the partial stdout, but stderr is replaced by the timeout message and
                // ExitCode is always -1.
                return new ScriptExecutionResult
                {
                    Success = false,
                    ExitCode = -1,
                    StandardOutput = stdoutBuilder.ToString(),
                    StandardError = $"Script execution timed out after {options.Timeout.TotalSeconds} seconds",
                    ExecutionTime = stopwatch.Elapsed
                };
            }

            // The parameterless wait lets the async output handlers finish; after only the timed
            // wait, the builders could miss the last lines.
            process.WaitForExit();
            var stdout = stdoutBuilder.ToString();
            var stderr = stderrBuilder.ToString();

            if (process.ExitCode == 0)
            {
                _logger.LogInformation("Deno process completed successfully in {ElapsedMs}ms", stopwatch.ElapsedMilliseconds);
                return ScriptExecutionResult.Succeeded(stdout, stderr, stopwatch.Elapsed);
            }
            else
            {
                _logger.LogWarning("Deno process failed with exit code {ExitCode} in {ElapsedMs}ms", process.ExitCode, stopwatch.ElapsedMilliseconds);
                return ScriptExecutionResult.Failed(process.ExitCode, stdout, stderr, stopwatch.Elapsed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deno process execution failed");
            stopwatch.Stop();
            return ScriptExecutionResult.Error(ex);
        }
    }
}
