/*
 * Exposes directory queries on the folder in the ChatContext that ChatService sets for each turn.
 * Each query reads WorkingFolder, which throws when no context is set. ListFilesAsync instead
 * works on any folder passed in.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using ObtaRix.AppCore.Models;

namespace ObtaRix.AppCore.Services.Implementation;

public class DirectoryTools
{
    private readonly ILogger<DirectoryTools> _logger;

    public DirectoryTools(ILogger<DirectoryTools> logger)
    {
        _logger = logger;
    }

    public ChatContext? Context { get; set; }

    /// <summary>
    /// Throws once ChatService has cleared Context at the end of a turn.
    /// </summary>
    private string WorkingFolder => Context?.WorkingFolder ?? throw new InvalidOperationException("No context set");

    public string ListDirectories(bool includeSubfolders = false)
    {
        _logger.LogInformation("AI tool called: ListDirectories(includeSubfolders={IncludeSubfolders})", includeSubfolders);

        try
        {
            var searchOption = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var directories = Directory.GetDirectories(WorkingFolder, "*", searchOption);

            // Paths are relative to the working folder with "/" separators, so "sub\inner" becomes
            // "sub/inner". FileCount counts only files directly inside each directory.
            var results = directories.Select(d => new
            {
                Path = Path.GetRelativePath(WorkingFolder, d).Replace('\\', '/'),
                FileCount = Directory.GetFiles(d).Length
            }).ToList();

            return System.Text.Json.JsonSerializer.Serialize(new
            {
                WorkingFolder,
                TotalDirectories = results.Count,
                Directories = results
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            // Failures come back to the model as a JSON object with an error field instead of an
            // exception.
            return System.Text.Json.JsonSerializer.Serialize(new { error = $"Failed to list directories: {ex.Message}" });
        }
    }

    /// <summary>
    /// Lists the files of a folder and its subfolders that match a glob filter (all files when null).
    /// </summary>
    public Task<FileTreeItem[]> ListFilesAsync(string folderPath, string? filter) =>
        Task.Run(() => Directory.GetFiles(folderPath, filter ?? "*", SearchOption.AllDirectories)
            .Select(f => new FileTreeItem(Path.GetFileName(f), Path.GetRelativePath(folderPath, f), new FileInfo(f).Length))
            .ToArray());

    /// <summary>
    /// Unlike ListDirectories, failures here are thrown, wrapped in InvalidOperationException with
    /// the original as inner exception.
    /// </summary>
    public int CountDirectories(bool includeSubfolders = false)
    {
        _logger.LogInformation("AI tool called: CountDirectories(includeSubfolders={IncludeSubfolders})", includeSubfolders);

        try
        {
            var searchOption = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            return Directory.GetDirectories(WorkingFolder, "*", searchOption).Length;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Failed to count directories: {ex.Message}", ex);
        }
    }
}
