/*
 * Registers the core application services in a dependency-injection container, each as a
 * singleton, so every consumer shares one instance for the container's lifetime. The chat client
 * and the task analyzer each build their own ApiChatClient from the container's HttpClient,
 * authentication service and AuthOptions. The caller must register those three, or resolving
 * either service throws. The task history service gets a fixed JSON file path under the user's
 * local application data folder.
 */
using System;
using System.IO;
using DotNetIsolator;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services;
using ObtaRix.AppCore.Services.Implementation;

namespace ObtaRix.AppCore;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCoreServices(
        this IServiceCollection services,
        Func<SnapshotMode> getSnapshotMode)
    {
        // The delegate itself is registered rather than a value, so consumers such as
        // MainWindowViewModel read the current snapshot mode each time they call it.
        services.AddSingleton(getSnapshotMode);
        
        // Authentication services
        services.AddSingleton<ITokenStorageService, WindowsTokenStorageService>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        
        services.AddSingleton<ISnapshotService, SnapshotService>();
        services.AddDenoScriptEngine();
        services.AddSingleton<FileTools>();
        services.AddSingleton<DirectoryTools>();
        services.AddSingleton<ScriptingTools>();
        
        // Register chat client that uses the remote API
        services.AddSingleton<IChatClient>(sp =>
        {
            var httpClient = sp.GetRequiredService<System.Net.Http.HttpClient>();
            var authService = sp.GetRequiredService<IAuthenticationService>();
            var options = sp.GetRequiredService<AuthOptions>();
            
            // The function-invocation wrapper runs tool calls that the model returns and sends
            // their results back before the final response is handed to the caller.
            return new ObtaRix.AppCore.Services.Implementation.ApiChatClient(httpClient, authService, options)
                .AsBuilder()
                .UseFunctionInvocation()
                .Build();
        });
        
        // Plan system services
        services.AddSingleton<TaskAnalyzer>(sp =>
        {
            // TaskAnalyzer gets its own client without the function-invocation wrapper, so tool
            // calls in its responses are returned rather than invoked automatically.
            var client = new ObtaRix.AppCore.Services.Implementation.ApiChatClient(
                sp.GetRequiredService<System.Net.Http.HttpClient>(),
                sp.GetRequiredService<IAuthenticationService>(),
                sp.GetRequiredService<AuthOptions>());
            
            var logger = sp.GetRequiredService<ILogger<TaskAnalyzer>>();
            return new TaskAnalyzer(client, logger);
        });
        services.AddSingleton<IChatService, ChatService>();
        services.AddSingleton<ITaskHistoryService>(sp =>
        {
            // The path resolves per user: the local application data folder, then an ObtaRix
            // folder, then task-history.json.
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObtaRix",
                "task-history.json");
            var analyzer = sp.GetRequiredService<TaskAnalyzer>();
            var logger = sp.GetRequiredService<ILogger<TaskHistoryService>>();
            return new TaskHistoryService(analyzer, logger, appDataPath);
        });
        
        return services;
    }
}
