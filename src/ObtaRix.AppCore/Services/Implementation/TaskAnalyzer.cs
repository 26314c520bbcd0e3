/*
 * Classifies a user's chat request by filling a fixed JSON-answer prompt with a description of the
 * selected files, sending it to a chat client on the low model tier, and parsing the reply into a
 * TaskAnalysisResult. AnalyzeAsync builds the message list, which is the system prompt followed
 * either by filtered and shortened history or by the latest message alone. It calls the client and
 * passes the trimmed reply to ParseAnalysisResponse, which falls back to defaults on missing
 * fields or malformed JSON. GetModelTierForComplexity turns the parsed complexity into a tier for
 * later calls. FindSimilarTaskAsync asks the same client whether a new summary matches one of an
 * indexed list of existing descriptions.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using ObtaRix.Shared.Api;

namespace ObtaRix.AppCore.Services.Implementation;

/// <summary>
/// Outcome of one analysis. Title and Summary are null when the model omits them or parsing fails,
/// and the three trailing parameters take the defaults shown when a caller leaves them out.
/// </summary>
public record TaskAnalysisResult(
    string? Title,
    TaskComplexity Complexity,
    string? Summary,
    bool RequiresPlan,
    bool IsTaskClear,
    SnapshotNeed SnapshotNeed = SnapshotNeed.Required,
    bool IsFolderSpecific = false,
    bool IsActionableTask = false);

public class TaskAnalyzer
{
    private readonly IChatClient _chatClient;
    private readonly ILogger<TaskAnalyzer> _logger;
    /// <summary>
    /// Built once in the constructor and reused unchanged by every AnalyzeAsync call;
    /// FindSimilarTaskAsync builds its own options instead.
    /// </summary>
    private readonly ChatOptions _analyzeOptions;

    public TaskAnalyzer(IChatClient chatClient, ILogger<TaskAnalyzer> logger)
    {
        _chatClient = chatClient;
        _logger = logger;

        // Always use Fast tier for analysis (low token usage)
        _analyzeOptions = new ChatOptions
        {
            ModelId = ModelTier.Low.ToString(),
            MaxOutputTokens = 250, // Sufficient for JSON with all fields
            Temperature = 0.1f
        };
    }

    /// <summary>
    /// Prompt template for task analysis with {{FILE_CONTEXT}} placeholder
    /// </summary>
    private const string AnalysisPromptTemplate = """
        You are a task analyzer. Analyze the user's message and respond with a JSON object.

        {{FILE_CONTEXT}}

        Determine:
        1. A short title (3-6 words) for this conversation/task
        2. The complexity level: "low", "medium", or "advanced"
        3. A brief one-line summary of what the user wants
        4. Whether this task requires a multi-step plan
        5. Whether the task is clear enough to proceed
        6. Whether the task requires a safety snapshot (for undo capability)
        7. Whether the task is folder-specific (references specific file names, folder names, or paths that make it only meaningful for this particular folder)
        8. Whether this is an actionable task (something that performs an action on files) vs a greeting, question, or read-only query

        Complexity guidelines:
        - LOW: Simple questions, single file operations, basic queries, greetings, clarifications
          Examples: "What files are here?", "Rename this file", "Hello", "Thanks"
        - MEDIUM: Multi-file operations, data transformations, content analysis, format conversions
          Examples: "Merge these Excel files", "Create a PDF from this data", "Summarize these documents"
        - ADVANCED: Complex multi-step workflows, data extraction with processing, template generation
          Examples: "Extract tables from PDFs and create a summary report", "Analyze these files and organize them"

        Snapshot guidelines:
        - requires_snapshot = "required" when the task clearly modifies, renames, moves, or deletes EXISTING files
          Examples: "rename all files", "organize files into folders", "delete duplicates", "convert files to PDF"
        - requires_snapshot = "not_required" when the task ONLY creates NEW files without touching existing ones, or is read-only
          Examples: "merge files into a new spreadsheet", "extract data and create a report", "list files", "what files are here", "summarize these documents"
        - requires_snapshot = "ask" when you're not sure whether existing files will be modified
          Examples: "process these files", "work with these documents" (ambiguous whether in-place or new output)

        File context guidance:
        - If specific files are SELECTED: The user is referring to those files when they say "this file", "these files", etc.
        - If NO files are selected: The user is likely referring to ALL files in the workspace, or asking to discover/list files first
        - Tasks like "list files", "what files are here", "rename files based on content", "organize files into folders"
          are CLEAR even without selected files - they operate on the workspace

        Only mark "is_task_clear" as false if:
        - The message is just a greeting ("hi", "hello") with no request
        - The message is genuinely vague or ambiguous about what to do
        - The user is asking for clarification or more information

        DO NOT mark as unclear just because no files are selected - many valid tasks work on all workspace files.

        Folder-specific guidelines:
        - is_folder_specific = true when the task mentions specific file names, folder names, or paths
          Examples: "rename report_2024.pdf to annual_report.pdf", "merge invoice1.xlsx and invoice2.xlsx", "move the Photos folder into Archives"
        - is_folder_specific = false when the task is generic and could apply to any folder
          Examples: "rename all files based on content", "organize files into folders", "merge Excel files", "list files"

        Actionable task guidelines:
        - is_actionable_task = true when the user wants to PERFORM an action on files (rename, merge, organize, convert, delete, move, etc.)
          Examples: "rename all files based on content", "merge Excel files into one", "organize files into folders by type"
        - is_actionable_task = false for greetings, questions, read-only queries, or vague messages
          Examples: "Hello", "Thanks", "What files are here?", "List files", "How many PDFs?", "Summarize these documents"

        Respond ONLY with valid JSON in this exact format:
        {
            "title": "Short Title Here",
            "complexity": "low|medium|advanced",
            "summary": "Brief description of the task",
            "requires_plan": true|false,
            "is_task_clear": true|false,
            "requires_snapshot": "required|not_required|ask",
            "is_folder_specific": true|false,
            "is_actionable_task": true|false
        }
        """;

    /// <summary>
    /// Passes null history, so the chat request holds only the system prompt and this message.
    /// </summary>
    public Task<TaskAnalysisResult> AnalyzeAsync(string userMessage, IReadOnlyList<string>? selectedFiles = null)
    {
        return AnalyzeAsync(userMessage, null, selectedFiles);
    }

    /// <summary>
    /// Analyzes the latest user message with optional chat history for better context.
    /// This helps understand references like "do the same thing" or "apply that to X".
    /// </summary>
    /// <param name="latestUserMessage">The newest user message to analyze</param>
    /// <param name="chatHistory">Previous messages in the conversation (optional)</param>
    /// <param name="selectedFiles">Paths of files selected by the user (optional)</param>
    public async Task<TaskAnalysisResult> AnalyzeAsync(
        string latestUserMessage, 
        IReadOnlyList<ChatMessage>? chatHistory, 
        IReadOnlyList<string>? selectedFiles = null)
    {
        // The template contains the placeholder once, so the file description lands between the
        // opening instruction and the list of questions.
        var fileContext = BuildFileContext(selectedFiles);
        var promptWithContext = AnalysisPromptTemplate.Replace("{{FILE_CONTEXT}}", fileContext);

        // The system prompt goes first so the instructions come before any conversation turns.
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, promptWithContext)
        };

        // Add chat history if available to give context for contextual references
        if (chatHistory != null && chatHistory.Count > 0)
        {
            // History system messages are dropped so the analyzer's prompt stays the only system
            // message in the request.
            var historyToInclude = chatHistory
                .Where(m => m.Role != ChatRole.System) // Skip system messages
                .ToList();

            foreach (var msg in historyToInclude)
            {
                // For assistant messages, limit length to save tokens
                if (msg.Role == ChatRole.Assistant)
                {
                    // A null Text is treated as empty, so the length check below cannot fail.
                    var text = msg.Text ?? "";
                    // Long assistant replies are cut to save tokens: a 350-character reply becomes
                    // its first 200 characters plus "...", 203 in all, while a reply of exactly
                    // 200 characters is kept whole.
                    var truncated = text.Length > 200 ? text.Substring(0, 200) + "..." : text;
                    messages.Add(new ChatMessage(ChatRole.Assistant, truncated));
                }
                else
                {
                    // Only the text is copied into a fresh message with the same role; any
                    // non-text content of the original message is not carried over.
                    messages.Add(new ChatMessage(msg.Role, msg.Text ?? ""));
                }
            }
        }
        else
        {
            // No history, just add the current message
            messages.Add(new ChatMessage(ChatRole.User, latestUserMessage));
        }

        // Exceptions from the client call are not caught here and propagate out of AnalyzeAsync;
        // only parsing failures get the fallback result.
        var response = await _chatClient.GetResponseAsync(
            messages,
            _analyzeOptions);
        // An empty or null reply becomes "", which JsonDocument.Parse rejects with a
        // JsonException, giving the fallback result.
        var responseText = response.Text?.Trim() ?? "";

        // The history note appears whenever history is non-null, even with a count of 0, while the
        // file note appears only when at least one file is selected.
        _logger.LogInformation("Task analysis for: {UserMessage}{HistoryInfo}{FileInfo}", 
            TruncateForLog(latestUserMessage, 50),
            chatHistory != null ? $" (with {chatHistory.Count} messages history)" : "",
            selectedFiles?.Count > 0 ? $" ({selectedFiles.Count} files selected)" : "");
        _logger.LogDebug("Task analysis response: {Response}", responseText);

        return ParseAnalysisResponse(responseText);
    }

    private TaskAnalysisResult ParseAnalysisResponse(string jsonResponse)
    {
        try
        {
            // Handle potential markdown code blocks
            var json = jsonResponse;
            // The outer braces are extracted only when a code fence is present; a reply with plain
            // prose around the JSON but no fence is parsed as is.
            if (json.Contains("```"))
            {
                var startIndex = json.IndexOf('{');
                var endIndex = json.LastIndexOf('}');
                // With no braces, or with the last '}' before the first '{', the text is left
                // unchanged and the parse below throws.
                if (startIndex >= 0 && endIndex > startIndex)
                {
                    // Keeps both braces: with '{' at index 8 and '}' at index 40, the substring is
                    // 33 characters long.
                    json = json.Substring(startIndex, endIndex - startIndex + 1);
                }
            }

            // JsonDocument rents pooled memory, so the using declaration returns it when the
            // method exits.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // GetString returns null for a JSON null but throws InvalidOperationException for a
            // number or object, which sends the whole parse to the fallback.
            var title = root.TryGetProperty("title", out var titleProp)
                ? titleProp.GetString()
                : null;

            // A missing field counts as "low", while a JSON null gives null and ends up as
            // Unknown; ToLower makes matching case-insensitive.
            var complexityStr = root.TryGetProperty("complexity", out var complexityProp)
                ? complexityProp.GetString()?.ToLower()
                : "low";

            var summary = root.TryGetProperty("summary", out var summaryProp)
                ? summaryProp.GetString()
                : null;

            // A missing field means false; a non-boolean such as the string "true" makes
            // GetBoolean throw InvalidOperationException and triggers the fallback.
            var requiresPlan = root.TryGetProperty("requires_plan", out var planProp) && planProp.GetBoolean();

            var isTaskClear = root.TryGetProperty("is_task_clear", out var clearProp) && clearProp.GetBoolean();

            // Parse requires_snapshot field (tri-state)
            var snapshotNeedStr = root.TryGetProperty("requires_snapshot", out var snapshotProp)
                ? snapshotProp.GetString()?.ToLower()
                : null;
            // Anything other than "not_required" or "ask", including a missing field, maps to
            // Required.
            var snapshotNeed = snapshotNeedStr switch
            {
                "not_required" => SnapshotNeed.NotRequired,
                "ask" => SnapshotNeed.Ask,
                _ => SnapshotNeed.Required // Default to Required for safety
            };

            // Values outside the three known levels, for example "high" or null, become Unknown,
            // which GetModelTierForComplexity then maps to Low.
            var complexity = complexityStr switch
            {
                "low" => TaskComplexity.Low,
                "medium" => TaskComplexity.Medium,
                "advanced" => TaskComplexity.Advanced,
                _ => TaskComplexity.Unknown
            };

            var isFolderSpecific = root.TryGetProperty("is_folder_specific", out var folderSpecificProp) && folderSpecificProp.GetBoolean();

            var isActionableTask = root.TryGetProperty("is_actionable_task", out var actionableProp) && actionableProp.GetBoolean();

            _logger.LogDebug("Task analysis result: Title={Title}, Complexity={Complexity}, RequiresPlan={RequiresPlan}, TaskClear={TaskClear}, SnapshotNeed={SnapshotNeed}, FolderSpecific={FolderSpecific}, Actionable={Actionable}",
                title, complexity, requiresPlan, isTaskClear, snapshotNeed, isFolderSpecific, isActionableTask);

            return new TaskAnalysisResult(title, complexity, summary, requiresPlan, isTaskClear, snapshotNeed, isFolderSpecific, isActionableTask);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Only JSON and type-mismatch errors are caught here; the fallback marks the task
            // unclear, Unknown in complexity, not needing a plan and not actionable, while still
            // requiring a snapshot.
            _logger.LogWarning(ex, "Failed to parse analysis JSON");
            // Default to requiring snapshot, not folder specific
            return new TaskAnalysisResult(null, TaskComplexity.Unknown, null, false, false, SnapshotNeed.Required, false, false);
        }
    }

    /// <summary>
    /// Maps task complexity to model tier
    /// </summary>
    public static ModelTier GetModelTierForComplexity(TaskComplexity complexity)
    {
        // Unknown, and any other value not listed, falls back to the Low tier.
        return complexity switch
        {
            TaskComplexity.Low => ModelTier.Low,
            TaskComplexity.Medium => ModelTier.Medium,
            TaskComplexity.Advanced => ModelTier.Advanced,
            _ => ModelTier.Low
        };
    }

    /// <summary>
    /// Determines if a new task is semantically similar to existing tasks.
    /// Returns the index of the matching task, or -1 if no match.
    /// </summary>
    public async Task<int> FindSimilarTaskAsync(string newSummary, IReadOnlyList<string> existingDescriptions)
    {
        // An empty list returns -1 without calling the model.
        if (existingDescriptions.Count == 0)
            return -1;

        // Builds zero-based numbered lines: ["a", "b"] becomes 0: "a" and 1: "b" on separate
        // lines, and these numbers are the indices the model is asked to return.
        var taskList = string.Join("\n", existingDescriptions.Select((d, i) => $"{i}: \"{d}\""));

        // The $$ raw string takes double braces for interpolation, so single braces in the text
        // stay literal.
        var prompt = $$"""
            Given a NEW task and a list of EXISTING tasks, determine if the new task is semantically
            the same as any existing task (even with different wording).

            NEW TASK: "{{newSummary}}"

            EXISTING TASKS:
            {{taskList}}

            If the new task means the same thing as an existing task, respond with ONLY the index number.
            If no match, respond with -1.
            """;

        try
        {
            var messages = new List<ChatMessage> { new(ChatRole.User, prompt) };
            // Ten output tokens at zero temperature are enough for a bare index and keep the
            // answer as repeatable as the model allows.
            var options = new ChatOptions
            {
                ModelId = ModelTier.Low.ToString(),
                MaxOutputTokens = 10,
                Temperature = 0.0f
            };

            var response = await _chatClient.GetResponseAsync(messages, options);
            var text = response.Text?.Trim() ?? "";

            // The trimmed reply must be a bare integer in range: "2" with three descriptions
            // returns 2, while "5", "-1" or "Index: 2" all fall through to -1.
            if (int.TryParse(text, out var index) && index >= 0 && index < existingDescriptions.Count)
            {
                _logger.LogDebug("Similar task found at index {Index} for: {Summary}", index, newSummary);
                return index;
            }
        }
        catch (Exception ex)
        {
            // Any failure, including a client error or cancellation, is logged and treated as no
            // match rather than thrown.
            _logger.LogWarning(ex, "FindSimilarTaskAsync failed, treating as no match");
        }

        return -1;
    }

    private static string TruncateForLog(string text, int maxLength)
    {
        // Null or empty input logs as an empty string instead of throwing on Length.
        if (string.IsNullOrEmpty(text)) return "";
        // An 80-character message logs as its first 50 characters plus "...".
        return text.Length > maxLength ? text.Substring(0, maxLength) + "..." : text;
    }

    /// <summary>
    /// Builds a context string describing the files the user has selected in the workspace.
    /// This helps the analyzer understand what files the user is referring to with pronouns like "these" or "this".
    /// </summary>
    private static string BuildFileContext(IReadOnlyList<string>? selectedFiles)
    {
        // Even with nothing selected the placeholder gets an explicit sentence, so the prompt's
        // file guidance still has a context line to refer to.
        if (selectedFiles == null || selectedFiles.Count == 0)
        {
            return "CONTEXT: No files are currently selected in the workspace.";
        }

        var context = new StringBuilder();
        context.AppendLine("CONTEXT: The user has the following files SELECTED in the workspace:");
        context.AppendLine();

        // Show full paths for small selections, names only for large ones
        if (selectedFiles.Count <= 10)
        {
            // Up to ten selected files are listed with their full paths as given.
            context.AppendLine($"SELECTED FILES ({selectedFiles.Count} files):");
            foreach (var file in selectedFiles)
            {
                context.AppendLine($"  - {file}");
            }
        }
        else
        {
            // Eleven or more files are listed by file name only, so twelve selected paths become
            // twelve bare names.
            context.AppendLine($"SELECTED FILES ({selectedFiles.Count} files - showing names only):");
            foreach (var file in selectedFiles)
            {
                // GetFileName keeps only the part after the last directory separator, so files
                // with the same name in different folders look identical in this list.
                var name = System.IO.Path.GetFileName(file);
                context.AppendLine($"  - {name}");
            }
        }

        return context.ToString();
    }
}
