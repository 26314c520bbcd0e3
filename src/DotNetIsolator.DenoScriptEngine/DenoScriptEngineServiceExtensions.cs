using Microsoft.Extensions.DependencyInjection;

namespace DotNetIsolator;

/// <summary>
/// Extension methods for registering Deno Script Engine services with dependency injection.
/// </summary>
public static class DenoScriptEngineServiceExtensions
{
    /// <summary>
    /// Adds Deno script engine services to the service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddDenoScriptEngine(this IServiceCollection services)
    {
        // A singleton, so all consumers share one engine. Resolving it needs an ILoggerFactory
        // registration, or GetRequiredService throws.
        services.AddSingleton<DenoScriptEngine>(sp => 
            new DenoScriptEngine(sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));
        
        return services;
    }
}
