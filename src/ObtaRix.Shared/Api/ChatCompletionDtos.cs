/*
 * Data shapes for one chat completion exchange between a client and the server. A request carries
 * a list of messages and optional tuning through the tier, the options, and file extensions; a
 * response returns one message with optional usage. A message holds plain text in Content, typed
 * parts in Contents, or both, and each part can carry text, a tool call or a tool result. Tool
 * results point back to their calls by id.
 */
namespace ObtaRix.Shared.Api;

// ---------------------------------------------------------------------------
// Request
// ---------------------------------------------------------------------------

public class ChatCompletionRequest
{
    public required List<ChatMessageDto> Messages { get; set; }
    /// <summary>
    /// A tier can also be set on Options.ModelTier, and both are nullable, so a request may carry
    /// either, both or neither.
    /// </summary>
    public ModelTier? ModelTier { get; set; }
    public ChatOptionsDto? Options { get; set; }

    /// <summary>
    /// Optional file extensions for context (e.g. ["cs", "csproj"]).
    /// </summary>
    public List<string>? FileExtensions { get; set; }
}

// ---------------------------------------------------------------------------
// Response
// ---------------------------------------------------------------------------

public class ChatCompletionResponse
{
    public required ChatMessageDto Message { get; set; }
    public UsageDto? Usage { get; set; }
    public string? ModelId { get; set; }
    public string? FinishReason { get; set; }
}

/// <summary>
/// Token usage of one completion.
/// </summary>
public class UsageDto
{
    /// <summary>
    /// Counts are long, and TotalTokens is stored as sent rather than computed from the two fields
    /// above.
    /// </summary>
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long TotalTokens { get; set; }
}

// ---------------------------------------------------------------------------
// Chat message DTOs
// ---------------------------------------------------------------------------

public class ChatMessageDto
{
    public required string Role { get; set; }
    public string? Content { get; set; }
    /// <summary>
    /// Nothing here stops both Content and Contents from being set, or requires either.
    /// </summary>
    public List<ContentPartDto>? Contents { get; set; }
    /// <summary>
    /// Links this message to the Id of an earlier ToolCallDto.
    /// </summary>
    public string? ToolCallId { get; set; }
}

public class ContentPartDto
{
    /// <summary>
    /// Type is a free string, and nothing here enforces which of Text, ToolCall or ToolResult goes
    /// with it.
    /// </summary>
    public required string Type { get; set; }
    public string? Text { get; set; }
    public ToolCallDto? ToolCall { get; set; }
    public ToolResultDto? ToolResult { get; set; }
}

public class ToolCallDto
{
    public required string Id { get; set; }
    public required string Name { get; set; }
    /// <summary>
    /// Arguments is kept as a raw string, not parsed into objects.
    /// </summary>
    public string? Arguments { get; set; }
}

public class ToolResultDto
{
    /// <summary>
    /// Matches the Id of the ToolCallDto this result answers.
    /// </summary>
    public required string CallId { get; set; }
    public string? Result { get; set; }
}

// ---------------------------------------------------------------------------
// Options DTOs
// ---------------------------------------------------------------------------

public class ChatOptionsDto
{
    public ModelTier? ModelTier { get; set; }
    public float? Temperature { get; set; }
    public int? MaxOutputTokens { get; set; }
    public List<ToolDefinitionDto>? Tools { get; set; }
}

public class ToolDefinitionDto
{
    public required string Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// The schema travels as a plain string and is not parsed or checked here.
    /// </summary>
    public string? ParametersSchema { get; set; }
}
