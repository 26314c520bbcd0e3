// Stand-in for the model behind the backend server's /api/chat/complete. It is no language model:
// it computes each answer from the request it is sent, as described on Complete below.
using System.Text.Json;
using System.Text.RegularExpressions;
using ObtaRix.Shared.Api;

namespace ObtaRix.BackendServer;

/// <summary>
/// Answers chat completions from what they carry.
/// </summary>
public static partial class StandInModel
{
    private static readonly string[] Greetings = { "hi", "hello", "hey", "thanks", "thank", "you" };
    private static readonly string[] ModifyingWords = { "rename", "move", "delete", "remove", "organize", "convert", "change", "modify", "edit", "update", "replace", "write" };
    private static readonly string[] AmbiguousWords = { "process", "work" };
    private static readonly string[] CreatingWords = { "merge", "create", "copy", "extract", "generate" };
    private static readonly string[] MediumWords = { "merge", "create", "convert", "summarize", "transform", "write" };
    private static readonly string[] AdvancedWords = { "extract", "analyze", "organize", "plan" };

    /// <summary>
    /// The task-analysis request gets the analysis JSON worked out from the user's words; the similar-task
    /// request gets the index of an existing task with the same words, else -1; a user message with lines
    /// naming offered tools (<c>ListFiles {"pattern":"*"}</c>) gets those tool calls; a turn after tool
    /// results gets a reply quoting each result; any other message gets a reply built from it.
    /// </summary>
    public static ChatCompletionResponse Complete(ChatCompletionRequest request)
    {
        var messages = request.Messages;
        var first = TextOf(messages[0]);
        var last = messages[^1];
        var offered = request.Options?.Tools?.Select(t => t.Name).ToHashSet() ?? new HashSet<string>();

        var answer = messages[0].Role == "system" && first.Contains("You are a task analyzer")
            ? Reply(Analyze(TextOf(messages.Last(m => m.Role == "user"))))
            : first.Contains("Given a NEW task and a list of EXISTING tasks")
                ? Reply(FindSameWords(first).ToString())
                : last.Role == "tool"
                    ? Reply(QuoteResults(messages))
                    : ToolCalls(TextOf(last), offered) ?? Reply($"You wrote: \"{TextOf(last).Trim()}\" ({Words(TextOf(last)).Count} words).");

        var inputWords = messages.Sum(m => Words(TextOf(m)).Count);
        var outputWords = Words(answer.Content ?? "").Count;
        return new ChatCompletionResponse
        {
            Message = answer,
            ModelId = (request.ModelTier ?? request.Options?.ModelTier)?.ToString(),
            FinishReason = answer.Contents != null ? "tool_calls" : "stop",
            Usage = new UsageDto { InputTokens = inputWords, OutputTokens = outputWords, TotalTokens = inputWords + outputWords }
        };
    }

    private static string Analyze(string message)
    {
        var text = string.Join("\n", message.Split('\n').Where(line => !ToolLine().IsMatch(line))).Trim();
        var words = Words(text);
        var greeting = words.Count == 0 || words.All(Greetings.Contains);
        var modifies = words.Any(ModifyingWords.Contains);
        var firstLine = text.Split('\n')[0].Trim();

        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["title"] = string.Join(" ", firstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5)),
            ["complexity"] = words.Any(AdvancedWords.Contains) ? "advanced" : words.Any(MediumWords.Contains) ? "medium" : "low",
            ["summary"] = firstLine,
            ["requires_plan"] = words.Any(AdvancedWords.Contains),
            ["is_task_clear"] = !greeting,
            ["requires_snapshot"] = modifies ? "required" : words.Any(AmbiguousWords.Contains) ? "ask" : "not_required",
            ["is_folder_specific"] = FileName().IsMatch(firstLine),
            ["is_actionable_task"] = !greeting && (modifies || words.Any(CreatingWords.Contains) || words.Any(AmbiguousWords.Contains))
        });
    }

    private static int FindSameWords(string prompt)
    {
        var newTask = WordSet(NewTask().Match(prompt).Groups[1].Value);
        foreach (Match existing in ExistingTask().Matches(prompt))
        {
            if (WordSet(existing.Groups[2].Value) == newTask)
            {
                return int.Parse(existing.Groups[1].Value);
            }
        }
        return -1;
    }

    private static ChatMessageDto? ToolCalls(string message, HashSet<string> offered)
    {
        var calls = message.Split('\n')
            .Select(line => ToolLine().Match(line))
            .Where(m => m.Success && offered.Contains(m.Groups[1].Value))
            .Select((m, i) => new ContentPartDto
            {
                Type = "tool_call",
                ToolCall = new ToolCallDto { Id = $"call_{i + 1}", Name = m.Groups[1].Value, Arguments = m.Groups[2].Value }
            })
            .ToList();
        return calls.Count == 0 ? null : new ChatMessageDto { Role = "assistant", Contents = calls };
    }

    private static string QuoteResults(List<ChatMessageDto> messages)
    {
        var names = messages.SelectMany(m => m.Contents ?? new List<ContentPartDto>())
            .Where(p => p.ToolCall != null)
            .GroupBy(p => p.ToolCall!.Id)
            .ToDictionary(g => g.Key, g => g.Last().ToolCall!.Name);
        var results = messages.AsEnumerable().Reverse().TakeWhile(m => m.Role == "tool").Reverse()
            .SelectMany(m => m.Contents ?? new List<ContentPartDto>())
            .Where(p => p.ToolResult != null)
            .Select(p => $"{names.GetValueOrDefault(p.ToolResult!.CallId, p.ToolResult.CallId)}: {p.ToolResult.Result}");
        return "The tools answered:\n" + string.Join("\n", results);
    }

    private static ChatMessageDto Reply(string text) => new() { Role = "assistant", Content = text };

    private static string TextOf(ChatMessageDto message) =>
        message.Content ?? string.Join("\n", (message.Contents ?? new List<ContentPartDto>()).Select(p => p.Text).Where(t => t != null));

    private static List<string> Words(string text) =>
        WordPattern().Matches(text.ToLowerInvariant()).Select(m => m.Value).ToList();

    private static string WordSet(string text) => string.Join(" ", Words(text).Distinct().Order());

    [GeneratedRegex(@"^\s*([A-Za-z]+)\s+(\{.*\})\s*$")]
    private static partial Regex ToolLine();

    [GeneratedRegex(@"[\p{L}\p{N}']+")]
    private static partial Regex WordPattern();

    [GeneratedRegex(@"\b[\w-]+\.[A-Za-z0-9]{1,5}\b")]
    private static partial Regex FileName();

    [GeneratedRegex("NEW TASK: \"(.*)\"")]
    private static partial Regex NewTask();

    [GeneratedRegex("^\\s*(\\d+): \"(.*)\"\\s*$", RegexOptions.Multiline)]
    private static partial Regex ExistingTask();
}
