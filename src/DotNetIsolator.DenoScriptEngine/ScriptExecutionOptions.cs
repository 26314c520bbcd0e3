namespace DotNetIsolator;

/// <summary>
/// Options for configuring Deno script execution.
/// </summary>
public class ScriptExecutionOptions
{
    /// <summary>
    /// Gets the allowed directories with their access permissions.
    /// Key is the host path, value is the directory access configuration.
    /// </summary>
    public Dictionary<string, DirectoryAccess> AllowedDirectories { get; } = new();

    /// <summary>
    /// Gets the directories that are explicitly denied access.
    /// </summary>
    public List<string> DeniedDirectories { get; } = new();

    /// <summary>
    /// Gets the execution timeout.
    /// </summary>
    public TimeSpan Timeout { get; private set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets the arguments to pass to the script.
    /// </summary>
    public string[] Arguments { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Gets a value indicating whether only cached dependencies should be used.
    /// </summary>
    public bool CachedOnly { get; private set; } = true;

    /// <summary>
    /// Gets the list of npm packages that are allowed to be imported.
    /// </summary>
    public List<string> NpmPackages { get; } = new();

    /// <summary>
    /// Adds a read-only directory that scripts can access.
    /// </summary>
    /// <param name="hostPath">The path on the host system.</param>
    /// <returns>This instance for method chaining.</returns>
    public ScriptExecutionOptions WithReadOnlyDirectory(string hostPath)
    {
        // A relative path is made absolute against the current directory at call time, so "data"
        // and "./x/../data" share one key. Adding an existing path replaces its access, so the
        // last call wins: read-only then read-write yields read-write.
        var normalizedPath = Path.GetFullPath(hostPath);
        AllowedDirectories[normalizedPath] = new DirectoryAccess(normalizedPath, canRead: true, canWrite: false);
        return this;
    }

    /// <summary>
    /// Adds a read-write directory that scripts can access.
    /// </summary>
    /// <param name="hostPath">The path on the host system.</param>
    /// <returns>This instance for method chaining.</returns>
    public ScriptExecutionOptions WithReadWriteDirectory(string hostPath)
    {
        var normalizedPath = Path.GetFullPath(hostPath);
        // This uses the same key as WithReadOnlyDirectory, so whichever of the two is called last
        // for a path decides its access.
        AllowedDirectories[normalizedPath] = new DirectoryAccess(normalizedPath, canRead: true, canWrite: true);
        return this;
    }

    /// <summary>
    /// Explicitly denies access to a directory.
    /// This takes precedence over any other allow settings.
    /// </summary>
    /// <param name="hostPath">The path on the host system to deny access to.</param>
    /// <returns>This instance for method chaining.</returns>
    public ScriptExecutionOptions WithDeniedDirectory(string hostPath)
    {
        // The duplicate check compares normalised strings exactly and case-sensitively, so
        // "C:\Data" and "c:\data" stay separate entries. A denied path is not removed from
        // AllowedDirectories; both collections keep it.
        var normalizedPath = Path.GetFullPath(hostPath);
        if (!DeniedDirectories.Contains(normalizedPath))
        {
            DeniedDirectories.Add(normalizedPath);
        }
        return this;
    }

    /// <summary>
    /// Sets the execution timeout.
    /// </summary>
    /// <param name="timeout">The maximum time the script is allowed to run.</param>
    /// <returns>This instance for method chaining.</returns>
    public ScriptExecutionOptions WithTimeout(TimeSpan timeout)
    {
        // The value is stored as given, without range checks.
        Timeout = timeout;
        return this;
    }

    /// <summary>
    /// Sets arguments to pass to the script.
    /// </summary>
    /// <param name="arguments">The arguments to pass to the script.</param>
    /// <returns>This instance for method chaining.</returns>
    public ScriptExecutionOptions WithArguments(params string[] arguments)
    {
        // The array is kept by reference, not copied, so later changes to a caller-supplied array
        // show here. A call with no arguments stores an empty array.
        Arguments = arguments;
        return this;
    }

    /// <summary>
    /// Configures cache-only mode to prevent dependency downloads.
    /// </summary>
    /// <param name="cachedOnly">Whether to only use cached dependencies.</param>
    /// <returns>This instance for method chaining.</returns>
    public ScriptExecutionOptions WithCachedOnly(bool cachedOnly)
    {
        // The default is true, so downloads stay disabled unless this is called with false.
        CachedOnly = cachedOnly;
        return this;
    }

    /// <summary>
    /// Specifies npm packages that are allowed to be imported.
    /// </summary>
    /// <param name="packageName">The name of the npm package (e.g., "left-pad@1.3.0").</param>
    /// <returns>This instance for method chaining.</returns>
    public ScriptExecutionOptions WithNpmPackage(string packageName)
    {
        if (!NpmPackages.Contains(packageName))
        {
            NpmPackages.Add(packageName);
        }
        return this;
    }
}

/// <summary>
/// Represents access permissions for a directory.
/// </summary>
public class DirectoryAccess
{
    /// <summary>
    /// Gets the host path of the directory.
    /// </summary>
    public string HostPath { get; }

    /// <summary>
    /// Gets a value indicating whether the directory can be read.
    /// </summary>
    public bool CanRead { get; }

    /// <summary>
    /// Gets a value indicating whether the directory can be written to.
    /// </summary>
    public bool CanWrite { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DirectoryAccess"/> class.
    /// </summary>
    /// <param name="hostPath">The host path of the directory.</param>
    /// <param name="canRead">Whether the directory can be read.</param>
    /// <param name="canWrite">Whether the directory can be written to.</param>
    public DirectoryAccess(string hostPath, bool canRead, bool canWrite)
    {
        // The values are stored as given. The options builders pass a path already run through
        // GetFullPath.
        HostPath = hostPath;
        CanRead = canRead;
        CanWrite = canWrite;
    }
}

/// <summary>
/// Represents the result of a script execution.
/// </summary>
public class ScriptExecutionResult
{
    /// <summary>
    /// Gets a value indicating whether the execution was successful.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Gets the captured standard output from the script.
    /// </summary>
    public string StandardOutput { get; init; } = string.Empty;

    /// <summary>
    /// Gets the captured standard error from the script.
    /// </summary>
    public string StandardError { get; init; } = string.Empty;

    /// <summary>
    /// Gets the exit code of the script process.
    /// </summary>
    public int ExitCode { get; init; }

    /// <summary>
    /// Gets the time taken to execute the script.
    /// </summary>
    public TimeSpan ExecutionTime { get; init; }

    /// <summary>
    /// Gets any exception that occurred during execution.
    /// </summary>
    public Exception? Exception { get; init; }

    /// <summary>
    /// Creates a successful execution result.
    /// </summary>
    /// <param name="stdout">The standard output.</param>
    /// <param name="stderr">The standard error.</param>
    /// <param name="executionTime">The time taken to execute.</param>
    /// <returns>A successful execution result.</returns>
    public static ScriptExecutionResult Succeeded(string stdout, string stderr, TimeSpan executionTime) => new()
    {
        Success = true,
        ExitCode = 0,
        StandardOutput = stdout,
        StandardError = stderr,
        ExecutionTime = executionTime
    };

    /// <summary>
    /// Creates a failed execution result.
    /// </summary>
    /// <param name="exitCode">The exit code.</param>
    /// <param name="stdout">The standard output.</param>
    /// <param name="stderr">The standard error.</param>
    /// <param name="executionTime">The time taken to execute.</param>
    /// <returns>A failed execution result.</returns>
    public static ScriptExecutionResult Failed(int exitCode, string stdout, string stderr, TimeSpan executionTime) => new()
    {
        Success = false,
        ExitCode = exitCode,
        StandardOutput = stdout,
        StandardError = stderr,
        ExecutionTime = executionTime
    };

    /// <summary>
    /// Creates an error result from an exception.
    /// </summary>
    /// <param name="exception">The exception that occurred.</param>
    /// <returns>An error execution result.</returns>
    public static ScriptExecutionResult Error(Exception exception) => new()
    {
        Success = false,
        ExitCode = -1,
        StandardError = exception.Message,
        Exception = exception,
        ExecutionTime = TimeSpan.Zero
    };
}
