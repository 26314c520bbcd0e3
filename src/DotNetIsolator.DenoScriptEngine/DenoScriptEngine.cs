using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DotNetIsolator;

/// <summary>
/// High-level engine for executing Deno TypeScript/JavaScript code with automatic Deno runtime detection.
/// </summary>
public class DenoScriptEngine : IDisposable
{
    private readonly DenoScriptRunner _runner;
    private readonly DenoLocator _locator;
    private readonly ILogger<DenoScriptEngine> _logger;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="DenoScriptEngine"/> class using the bundled Deno runtime.
    /// </summary>
    /// <param name="loggerFactory">Optional logger factory to create logger instances.</param>
    /// <exception cref="InvalidOperationException">Thrown when the bundled Deno runtime is not found.</exception>
    public DenoScriptEngine(ILoggerFactory? loggerFactory = null)
    {
        _logger = loggerFactory?.CreateLogger<DenoScriptEngine>() ?? NullLogger<DenoScriptEngine>.Instance;
        _locator = DenoLocator.Instance;
        
        // Checked before the runner is built so that the DenoPath! below is never null; without a
        // bundled runtime the engine is never constructed.
        if (!_locator.IsBundledDenoAvailable)
        {
            throw new InvalidOperationException(
                "Bundled Deno runtime not found. Ensure the runtimes folder is included in your deployment. " +
                $"Expected path pattern: runtimes/{_locator.GetInstallationInfo().RuntimeIdentifier ?? "(unsupported platform)"}/native/{DenoLocator.GetExecutableName()}");
        }

        var runnerLogger = loggerFactory?.CreateLogger<DenoScriptRunner>();
        // DenoScriptRunner throws FileNotFoundException if this path does not exist, so a runtime
        // the locator reports but that is missing on disk also fails here.
        _runner = new DenoScriptRunner(_locator.DenoPath!, _locator.DenoCachePath, runnerLogger);
        _logger.LogInformation("DenoScriptEngine initialized with bundled runtime at {DenoPath}, cache available: {CacheAvailable}", 
            _locator.DenoPath, _locator.IsCacheAvailable);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DenoScriptEngine"/> class with a custom Deno path.
    /// </summary>
    /// <param name="denoPath">The path to the Deno executable.</param>
    /// <param name="cachePath">Optional path to the Deno cache directory.</param>
    /// <param name="loggerFactory">Optional logger factory to create logger instances.</param>
    public DenoScriptEngine(string denoPath, string? cachePath = null, ILoggerFactory? loggerFactory = null)
    {
        _logger = loggerFactory?.CreateLogger<DenoScriptEngine>() ?? NullLogger<DenoScriptEngine>.Instance;
        // GetInstallationInfo and IsCacheAvailable read the locator, so with a custom path they
        // describe the bundled runtime, not denoPath.
        _locator = DenoLocator.Instance; // Still needed for other functionality
        var runnerLogger = loggerFactory?.CreateLogger<DenoScriptRunner>();
        // Throws FileNotFoundException when denoPath does not exist; the cache path is not checked
        // here.
        _runner = new DenoScriptRunner(denoPath, cachePath, runnerLogger);
        _logger.LogInformation("DenoScriptEngine initialized with custom runtime at {DenoPath}", denoPath);
    }

    /// <summary>
    /// Executes TypeScript/JavaScript code using Deno with cache-only restrictions.
    /// </summary>
    /// <param name="scriptCode">The code to execute.</param>
    /// <param name="options">Execution options including directory restrictions and timeouts.</param>
    /// <returns>The result of the script execution.</returns>
    public async Task<ScriptExecutionResult> ExecuteAsync(string scriptCode, ScriptExecutionOptions? options = null)
    {
        ThrowIfDisposed();
        return await _runner.RunCodeAsync(scriptCode, options);
    }

    /// <summary>
    /// Executes a TypeScript/JavaScript file using Deno with cache-only restrictions.
    /// </summary>
    /// <param name="scriptPath">The path to the script file to execute.</param>
    /// <param name="options">Execution options including directory restrictions and timeouts.</param>
    /// <returns>The result of the script execution.</returns>
    public async Task<ScriptExecutionResult> ExecuteFileAsync(string scriptPath, ScriptExecutionOptions? options = null)
    {
        ThrowIfDisposed();

        // Ensure the script's directory is accessible by default
        var scriptDirectory = Path.GetDirectoryName(Path.GetFullPath(scriptPath));
        // Path.GetDirectoryName returns null for a root such as "C:\", which is reported as an
        // error result rather than thrown.
        if (string.IsNullOrEmpty(scriptDirectory))
        {
            return ScriptExecutionResult.Error(new ArgumentException("Invalid script path"));
        }

        // Create default options if not provided, and run with a copy that adds the script directory
        // unless already explicitly specified, so that the caller's options stay as they were
        options = _runner.CloneOptionsWithScriptDir(options ?? new ScriptExecutionOptions(), scriptDirectory);

        // RunFileAsync returns an error result, not an exception, when the file does not exist.
        return await _runner.RunFileAsync(scriptPath, options);
    }

    /// <summary>
    /// Checks if Deno is available and working.
    /// </summary>
    /// <returns>True if Deno is available; otherwise, false.</returns>
    public async Task<bool> IsDenoAvailableAsync()
    {
        ThrowIfDisposed();
        return await _runner.IsAvailableAsync();
    }

    /// <summary>
    /// Gets the Deno version information.
    /// </summary>
    /// <returns>The Deno version string, or null if Deno is not available.</returns>
    public async Task<string?> GetDenoVersionAsync()
    {
        ThrowIfDisposed();
        return await _runner.GetVersionAsync();
    }

    /// <summary>
    /// Gets information about the Deno installation.
    /// </summary>
    /// <returns>Information about the detected Deno installation.</returns>
    public DenoInstallationInfo GetInstallationInfo()
    {
        ThrowIfDisposed();
        return _locator.GetInstallationInfo();
    }

    /// <summary>
    /// Gets a value indicating whether the Deno cache is available.
    /// </summary>
    public bool IsCacheAvailable => _locator.IsCacheAvailable;

    /// <summary>
    /// Creates default execution options with cache-only enabled.
    /// </summary>
    /// <param name="dataDirectory">The data directory to grant read-write access to.</param>
    /// <returns>Configured execution options.</returns>
    public static ScriptExecutionOptions CreateDefaultOptions(string dataDirectory)
    {
        // The five-minute timeout and cache-only mode are the defaults; the data directory is the
        // only one granted, with read and write.
        return new ScriptExecutionOptions()
            .WithReadWriteDirectory(dataDirectory)
            .WithTimeout(TimeSpan.FromMinutes(5))
            .WithCachedOnly(true);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(DenoScriptEngine));
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Only sets the flag; the runner keeps no process between calls. IsCacheAvailable does not
        // check this flag and stays readable after disposal.
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
