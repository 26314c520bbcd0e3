/*
 * Answers file-system queries about the working folder held in Context: listing, counting and
 * reading text files, mostly as JSON strings for the caller. Every public method reads
 * WorkingFolder, which throws while Context is unset. Four methods catch that and other failures
 * and return a JSON error object, while CountFiles wraps them in a new exception. ListFiles and
 * CountFiles match selected files by path relative to the folder, whereas ReadMultipleFiles
 * matches by bare file name. Both read methods accept only a fixed list of text extensions and
 * point other types to GetReadSuggestion.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ObtaRix.AppCore.Models;

namespace ObtaRix.AppCore.Services.Implementation;

/// <summary>
/// AI tools for file system operations, restricted to the current working folder
/// </summary>
public class FileTools
{
    private readonly ILogger<FileTools> _logger;

    public FileTools(ILogger<FileTools> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Context for file tools - provides the working folder and optionally selected files.
    /// Must be set before tools are used.
    /// </summary>
    public ChatContext? Context { get; set; }

    /// <summary>
    /// Evaluated on every access, so each use throws InvalidOperationException while Context is
    /// null.
    /// </summary>
    private string WorkingFolder => Context?.WorkingFolder ?? throw new InvalidOperationException("No context set");
    /// <summary>
    /// A null Context or null SelectedFiles yields an empty list, so any selectedOnly query then
    /// matches nothing.
    /// </summary>
    private IReadOnlyList<string> SelectedFiles => Context?.SelectedFiles ?? Array.Empty<string>();

    /// <summary>
    /// List files in the directory with optional filtering
    /// </summary>
    public string ListFiles(bool selectedOnly = false, bool includeSubfolders = false, string pattern = "*")
    {
        _logger.LogInformation("AI tool called: ListFiles(selectedOnly={SelectedOnly}, includeSubfolders={IncludeSubfolders}, pattern={Pattern})", 
            selectedOnly, includeSubfolders, pattern);
        try
        {
            var searchOption = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // The pattern is passed straight to Directory.GetFiles; a missing folder, a bad
            // pattern or an access error throws and ends up in the JSON error below.
            var allFiles = Directory.GetFiles(WorkingFolder, pattern, searchOption);

            var files = allFiles.Select(f =>
            {
                var info = new FileInfo(f);
                // The relative path keeps the platform separator and is what IsSelected compares,
                // while Name gets forward slashes. For example, a nested file gives Name
                // "sub/a.txt" but is matched as "sub\a.txt" on Windows.
                var relativePath = Path.GetRelativePath(WorkingFolder, f);
                return new
                {
                    Name = includeSubfolders ? relativePath.Replace('\\', '/') : info.Name,
                    Size = info.Length,
                    SizeFormatted = FormatFileSize(info.Length),
                    IsSelected = SelectedFiles.Contains(relativePath)
                };
            }).ToList();

            // Filtering happens after the full list is built, so FileCount below counts only the
            // selected entries.
            if (selectedOnly)
            {
                files = files.Where(f => f.IsSelected).ToList();
            }

            return JsonSerializer.Serialize(new
            {
                WorkingFolder,
                FileCount = files.Count,
                Files = files
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            // Failures come back as JSON with an error property rather than as an exception.
            return JsonSerializer.Serialize(new { error = $"Failed to list files: {ex.Message}" });
        }
    }

    /// <summary>
    /// Get the current working directory
    /// </summary>
    public string GetCurrentDirectory()
    {
        _logger.LogInformation("AI tool called: GetCurrentDirectory()");
        try
        {
            return JsonSerializer.Serialize(new { WorkingFolder });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { error = $"Failed to get directory: {ex.Message}" });
        }
    }

    /// <summary>
    /// Count files matching criteria
    /// </summary>
    public int CountFiles(bool selectedOnly = false, bool includeSubfolders = false, string pattern = "*")
    {
        _logger.LogInformation("AI tool called: CountFiles(selectedOnly={SelectedOnly}, includeSubfolders={IncludeSubfolders}, pattern={Pattern})", 
            selectedOnly, includeSubfolders, pattern);
        try
        {
            var searchOption = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            var allFiles = Directory.GetFiles(WorkingFolder, pattern, searchOption);

            if (selectedOnly)
            {
                // Same relative-path matching as ListFiles, so entries in subfolders count only
                // when the selection holds their relative path.
                return allFiles.Count(f => SelectedFiles.Contains(Path.GetRelativePath(WorkingFolder, f)));
            }

            return allFiles.Length;
        }
        catch (Exception ex)
        {
            // Unlike the other methods, failures here, including an unset Context, propagate as an
            // exception with the original kept as InnerException.
            throw new InvalidOperationException($"Failed to count files: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Read the contents of a text-based file
    /// </summary>
    public string ReadFileContent(string fileName, int maxChars = 50000)
    {
        _logger.LogInformation("AI tool called: ReadFileContent(fileName={FileName}, maxChars={MaxChars})", fileName, maxChars);
        try
        {
            // Security: prevent path traversal
            if (fileName.Contains("..") || Path.IsPathRooted(fileName))
            {
                // Any name containing "..", even "a..b.txt", is refused, as is any rooted path.
                return JsonSerializer.Serialize(new { 
                    Error = "Security: Only files in the working directory can be read" 
                });
            }
            
            var filePath = Path.Combine(WorkingFolder, fileName);
            
            // File.Exists is false for a directory, so a folder name also reports not found.
            if (!File.Exists(filePath))
            {
                return JsonSerializer.Serialize(new { 
                    Error = $"File not found: {fileName}" 
                });
            }
            
            // Lower-casing lets ".TXT" match the list; a name without an extension gives "" and is
            // treated as binary.
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            
            // List of text-based extensions that we can read directly
            var textExtensions = new[]
            {
                ".txt", ".csv", ".json", ".xml", ".html", ".htm", ".md", ".log", 
                ".ini", ".cfg", ".yaml", ".yml", ".cs", ".js", ".ts", ".py", 
                ".sql", ".bat", ".ps1", ".sh"
            };
            
            if (!textExtensions.Contains(extension))
            {
                // Binary files that need special handling
                return JsonSerializer.Serialize(new { 
                    Error = $"Cannot read binary file '{fileName}' directly. " +
                            $"Use ExecuteScript with appropriate library (xlsx for .xlsx, docx for .docx, pdf-lib for .pdf) to extract content.",
                    Suggestion = GetReadSuggestion(extension)
                });
            }
            
            // Clamp maxChars to reasonable bounds
            maxChars = Math.Clamp(maxChars, 1000, 100000);
            
            // maxChars was clamped above to 1000..100000, so 500 becomes 1000 and 200000 becomes
            // 100000. The whole file is read before it is cut, and the cut counts UTF-16 chars.
            var content = File.ReadAllText(filePath);
            // Length in the result is measured after truncation, so a 120000-char file read with
            // the default limit reports Length 50000 and Truncated true.
            var truncated = content.Length > maxChars;
            
            if (truncated)
            {
                content = content.Substring(0, maxChars);
            }
            
            return JsonSerializer.Serialize(new
            {
                FileName = fileName,
                Length = content.Length,
                Truncated = truncated,
                Content = content
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { 
                Error = $"Failed to read file: {ex.Message}" 
            });
        }
    }

    /// <summary>
    /// Read multiple text files at once (up to a limit)
    /// </summary>
    public string ReadMultipleFiles(bool selectedOnly = true, int maxCharsPerFile = 10000)
    {
        _logger.LogInformation("AI tool called: ReadMultipleFiles(selectedOnly={SelectedOnly}, maxCharsPerFile={MaxCharsPerFile})", 
            selectedOnly, maxCharsPerFile);
        try
        {
            // Only top-level files are read here; subfolders are never searched.
            var files = Directory.GetFiles(WorkingFolder);
            
            // This selection compares bare file names, so a selected entry written as a relative
            // path with a folder matches no file.
            if (selectedOnly)
            {
                // Only read files that are both selected AND exist in the directory
                files = files.Where(f => SelectedFiles.Contains(Path.GetFileName(f))).ToArray();
            }
            
            var textExtensions = new[]
            {
                ".txt", ".csv", ".json", ".xml", ".html", ".htm", ".md", ".log", 
                ".ini", ".cfg", ".yaml", ".yml", ".cs", ".js", ".ts", ".py", 
                ".sql", ".bat", ".ps1", ".sh"
            };
            
            // Per-file limit is clamped to 500..50000; for example, 100 becomes 500.
            maxCharsPerFile = Math.Clamp(maxCharsPerFile, 500, 50000);
            
            var results = new List<object>();
            
            foreach (var filePath in files)
            {
                var fileName = Path.GetFileName(filePath);
                var extension = Path.GetExtension(fileName).ToLowerInvariant();
                
                if (textExtensions.Contains(extension))
                {
                    // Errors are caught per file, so one unreadable file adds an Error entry and
                    // the loop goes on.
                    try
                    {
                        var content = File.ReadAllText(filePath);
                        var truncated = content.Length > maxCharsPerFile;
                        
                        if (truncated)
                        {
                            content = content.Substring(0, maxCharsPerFile);
                        }
                        
                        results.Add(new
                        {
                            FileName = fileName,
                            Length = content.Length,
                            Truncated = truncated,
                            Content = content
                        });
                    }
                    catch (Exception ex)
                    {
                        results.Add(new
                        {
                            FileName = fileName,
                            Error = ex.Message
                        });
                    }
                }
                else
                {
                    // Non-text files are still listed, so FileCount counts every file examined,
                    // not just the ones read.
                    results.Add(new
                    {
                        FileName = fileName,
                        Reason = "Binary file - use ExecuteScript to extract content",
                        Suggestion = GetReadSuggestion(extension)
                    });
                }
            }
            
            return JsonSerializer.Serialize(new
            {
                WorkingFolder,
                FileCount = results.Count,
                Files = results
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { 
                Error = $"Failed to read files: {ex.Message}" 
            });
        }
    }

    /// <summary>
    /// Get a suggestion for how to read a binary file using ScriptingTools
    /// </summary>
    private static string GetReadSuggestion(string extension)
    {
        // Expects the lower-cased extension with its leading dot, as both callers pass it;
        // anything unlisted gets the generic advice.
        return extension switch
        {
            ".xlsx" or ".xls" => "Use ExecuteScript with xlsx (SheetJS) to read Excel content",
            ".docx" => "Use ExecuteScript with docx library to read Word document content",
            ".pptx" => "PowerPoint files are not currently supported",
            ".pdf" => "Use ExecuteScript with pdf-lib for PDF operations",
            _ => "Use ExecuteScript with appropriate library to read this file type"
        };
    }

    /// <summary>
    /// Produces a short human-readable size for ListFiles by scaling in steps of 1024.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        // Divides until the value is below 1024 or TB is reached. For example, 1536 bytes gives
        // 1.5 KB, and 1024 gives "1 KB" because the 0.## format drops trailing zeros. Sizes past
        // 1024 TB stay in TB.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
}
