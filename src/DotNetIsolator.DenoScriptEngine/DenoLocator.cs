using System.Runtime.InteropServices;

namespace DotNetIsolator;

/// <summary>
/// Detects and provides access to the bundled Deno runtime.
/// </summary>
public class DenoLocator
{
    /// <summary>
    /// Lazy&lt;T&gt; is thread-safe by default, so the constructor's file-system probing runs at
    /// most once per process, even with concurrent first access.
    /// </summary>
    private static readonly Lazy<DenoLocator> _instance = new(() => new DenoLocator());

    /// <summary>
    /// Gets the singleton instance of the DenoLocator.
    /// </summary>
    public static DenoLocator Instance => _instance.Value;

    /// <summary>
    /// Both paths are fixed when the singleton is built, while the availability properties check
    /// existence again on every read.
    /// </summary>
    private readonly string? _denoPath;
    private readonly string? _denoCachePath;

    private DenoLocator()
    {
        _denoPath = FindDenoExecutable();
        _denoCachePath = FindDenoCacheDirectory();
    }

    /// <summary>
    /// Gets the path to the bundled Deno executable.
    /// </summary>
    public string? DenoPath => _denoPath;

    /// <summary>
    /// Gets the path to the Deno cache directory.
    /// </summary>
    public string? DenoCachePath => _denoCachePath;

    /// <summary>
    /// Gets a value indicating whether the bundled Deno runtime is available.
    /// </summary>
    public bool IsBundledDenoAvailable => !string.IsNullOrEmpty(_denoPath) && File.Exists(_denoPath);

    /// <summary>
    /// Gets a value indicating whether the Deno cache is available.
    /// </summary>
    public bool IsCacheAvailable => !string.IsNullOrEmpty(_denoCachePath) && Directory.Exists(_denoCachePath);

    /// <summary>
    /// Gets the runtime identifier for the current platform.
    /// </summary>
    /// <returns>The runtime identifier (win-x64, osx-x64, or osx-arm64).</returns>
    /// <exception cref="PlatformNotSupportedException">Thrown when the platform is not supported.</exception>
    public static string GetRuntimeIdentifier()
    {
        // Windows is checked before macOS, and any other OS, including Linux, falls through to the
        // exception at the end.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // This tests the process architecture, not the machine's, so an x86 or Arm64 process
            // on Windows is refused.
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            {
                throw new PlatformNotSupportedException("Only x64 Windows is supported");
            }
            return "win-x64";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // These identifiers must match SupportedRuntimeIdentifiers and the runtimes folder
            // names searched in FindDenoExecutable.
            return RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X64 => "osx-x64",
                Architecture.Arm64 => "osx-arm64",
                _ => throw new PlatformNotSupportedException($"Unsupported macOS architecture: {RuntimeInformation.ProcessArchitecture}")
            };
        }

        throw new PlatformNotSupportedException($"Unsupported platform: {RuntimeInformation.OSDescription}");
    }

    /// <summary>
    /// Gets the executable name for Deno on the current platform.
    /// </summary>
    /// <returns>The Deno executable name.</returns>
    public static string GetExecutableName()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "deno.exe" : "deno";
    }

    /// <summary>
    /// Gets a value indicating whether the platform is supported.
    /// </summary>
    /// <returns>True if the platform is supported; otherwise, false.</returns>
    public static bool IsPlatformSupported()
    {
        // This reuses GetRuntimeIdentifier, so the list of supported platforms lives in one place.
        try
        {
            GetRuntimeIdentifier();
            return true;
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null on unsupported platforms instead of throwing, so building the singleton never
    /// fails for that reason.
    /// </summary>
    private static string? FindDenoExecutable()
    {
        if (!IsPlatformSupported())
        {
            return null;
        }

        var runtimeId = GetRuntimeIdentifier();
        var exeName = GetExecutableName();

        // Search for runtimes folder relative to the application
        var searchPaths = new[]
        {
            // Application base directory (for deployed applications)
            Path.Combine(AppContext.BaseDirectory, "runtimes", runtimeId, "native", exeName),
            
            // Current working directory (for development)
            Path.Combine(Environment.CurrentDirectory, "runtimes", runtimeId, "native", exeName),
            
            // Parent directories (for various development scenarios)
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "runtimes", runtimeId, "native", exeName)
        };

        // The first existing candidate wins, so a copy next to the application beats one in the
        // working directory. For example, "/repo/App/bin/Debug/net8.0/" plus three ".." segments
        // resolves to "/repo/App/runtimes/osx-arm64/native/deno".
        foreach (var path in searchPaths)
        {
            // GetFullPath collapses the ".." segments, so the returned path is absolute.
            var fullPath = Path.GetFullPath(path);
            if (File.Exists(fullPath))
            {
                return fullPath;
            }
        }

        // As a fallback, try to find deno in PATH
        return FindInPath(exeName);
    }

    /// <summary>
    /// Uses the same search order as the executable but looks for a directory. Returns null when
    /// none exists, with no PATH fallback.
    /// </summary>
    private static string? FindDenoCacheDirectory()
    {
        var searchPaths = new[]
        {
            // Application base directory (for deployed applications)
            Path.Combine(AppContext.BaseDirectory, "deno_cache"),
            
            // Current working directory (for development)
            Path.Combine(Environment.CurrentDirectory, "deno_cache"),
            
            // Parent directories (for various development scenarios)
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "deno_cache")
        };

        foreach (var path in searchPaths)
        {
            var fullPath = Path.GetFullPath(path);
            if (Directory.Exists(fullPath))
            {
                return fullPath;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first match in PATH order, and null when PATH is unset or empty.
    /// </summary>
    private static string? FindInPath(string executableName)
    {
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(pathEnv))
        {
            return null;
        }

        // Windows separates PATH entries with ';' and Unix-like systems use ':'.
        var pathSeparator = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':';
        var paths = pathEnv.Split(pathSeparator);

        foreach (var path in paths)
        {
            // Trim drops whitespace around an entry, so "C:\tools; C:\deno" still resolves its
            // second entry.
            var fullPath = Path.Combine(path.Trim(), executableName);
            if (File.Exists(fullPath))
            {
                return fullPath;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets all supported runtime identifiers.
    /// </summary>
    public static readonly string[] SupportedRuntimeIdentifiers = { "win-x64", "osx-x64", "osx-arm64" };

    /// <summary>
    /// Gets information about the current Deno installation.
    /// </summary>
    /// <returns>Information about the Deno installation.</returns>
    public DenoInstallationInfo GetInstallationInfo()
    {
        // RuntimeIdentifier is null on unsupported platforms rather than letting
        // GetRuntimeIdentifier throw. The availability flags are read at call time.
        return new DenoInstallationInfo
        {
            DenoPath = _denoPath,
            DenoCachePath = _denoCachePath,
            IsBundledDenoAvailable = IsBundledDenoAvailable,
            IsCacheAvailable = IsCacheAvailable,
            RuntimeIdentifier = IsPlatformSupported() ? GetRuntimeIdentifier() : null
        };
    }
}

/// <summary>
/// Contains information about the Deno installation.
/// </summary>
public class DenoInstallationInfo
{
    /// <summary>
    /// Gets the path to the Deno executable.
    /// </summary>
    public string? DenoPath { get; init; }

    /// <summary>
    /// Gets the path to the Deno cache directory.
    /// </summary>
    public string? DenoCachePath { get; init; }

    /// <summary>
    /// Gets a value indicating whether the bundled Deno runtime is available.
    /// </summary>
    public bool IsBundledDenoAvailable { get; init; }

    /// <summary>
    /// Gets a value indicating whether the Deno cache is available.
    /// </summary>
    public bool IsCacheAvailable { get; init; }

    /// <summary>
    /// Gets the runtime identifier for the current platform.
    /// </summary>
    public string? RuntimeIdentifier { get; init; }
}
