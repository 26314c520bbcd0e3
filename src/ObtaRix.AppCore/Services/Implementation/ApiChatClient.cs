/*
 * Adapts Microsoft.Extensions.AI chat calls to an HTTP API. Each request gets a bearer token from
 * the authentication service, converts messages and options to shared DTOs, posts them as JSON to
 * /api/chat/complete under the configured base URL, and turns the JSON reply back into a chat
 * response. Streaming reuses that single request and yields one update holding the final message.
 * Private helpers map content parts by the type strings "text", "tool_call" and "tool_result" in
 * both directions, and parse model tier and finish reason strings with fallbacks. A separate
 * event-args type carries a question, its answer choices and a TaskCompletionSource for the reply.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.AI;
using ObtaRix.Shared.Api;
using AiChatMessage = Microsoft.Extensions.AI.ChatMessage;
using AiChatResponse = Microsoft.Extensions.AI.ChatResponse;
using AiChatResponseUpdate = Microsoft.Extensions.AI.ChatResponseUpdate;
using AiChatRole = Microsoft.Extensions.AI.ChatRole;
using DtoChatMessage = ObtaRix.Shared.Api.ChatMessageDto;

namespace ObtaRix.AppCore.Services.Implementation;

/// <summary>
/// IChatClient implementation that calls the ObtaRix API serverside.
/// </summary>
public class ApiChatClient : IChatClient
{
    private readonly HttpClient _httpClient;
    private readonly IAuthenticationService _authService;
    private readonly AuthOptions _options;

    public ApiChatClient(
        HttpClient httpClient,
        IAuthenticationService authService,
        AuthOptions options)
    {
        _httpClient = httpClient;
        _authService = authService;
        _options = options;
    }

    /// <summary>
    /// A new metadata object is built on every access, and new Uri throws if BaseUrl is not an
    /// absolute URI.
    /// </summary>
    public ChatClientMetadata Metadata => new("ObtaRixClient", new Uri(_options.BaseUrl));

    public async Task<AiChatResponse> GetResponseAsync(
        IEnumerable<AiChatMessage> chatMessages,
        Microsoft.Extensions.AI.ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Get auth token
        var token = await _authService.GetValidAccessTokenAsync();
        // A null or empty token stops the call before any DTO is built or any request is sent.
        if (string.IsNullOrEmpty(token))
        {
            throw new UnauthorizedAccessException("Not authenticated. Please login first.");
        }

        // Determine model tier from options (map ModelId to ModelTier)
        var modelTier = ParseModelTier(options?.ModelId);

        // Create request DTO
        var request = new ChatCompletionRequest
        {
            Messages = chatMessages.Select(ConvertToDto).ToList(),
            Options = options != null ? ConvertOptionsToDto(options) : null,
            ModelTier = modelTier
        };

        // Pass file extensions if provided
        if (options?.AdditionalProperties?.TryGetValue("FileExtensions", out var fileExtObj) == true)
        {
            // Only an actual List<string> is taken, so a string array or other collection under
            // this key is silently ignored.
            if (fileExtObj is List<string> fileExtensions)
            {
                request.FileExtensions = fileExtensions;
            }
        }

        // Send to API
        var endpoint = new Uri(new Uri(_options.BaseUrl), "/api/chat/complete");
        // The relative path starts with a slash, so it replaces any path in BaseUrl: a base ending
        // in /app/ still posts to /api/chat/complete at the host root.
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, endpoint);
        // The token goes on this request message rather than on the HttpClient's default headers,
        // so the injected client is not modified.
        httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        httpRequest.Content = JsonContent.Create(request);

        var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // The error body is read as ApiErrorResponse JSON; if it has no description the status
            // name is used, giving e.g. "Chat API error: Unauthorized".
            var error = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(cancellationToken: cancellationToken);
            throw new HttpRequestException($"Chat API error: {error?.ErrorDescription ?? response.StatusCode.ToString()}");
        }

        var result = await response.Content.ReadFromJsonAsync<ChatCompletionResponse>(cancellationToken: cancellationToken);
        if (result == null)
        {
            throw new InvalidOperationException("Failed to parse chat response");
        }

        // Convert response back to Microsoft.Extensions.AI
        var message = ConvertFromDto(result.Message);
        
        // The response always holds exactly one message, and usage is filled only when the server
        // reports it.
        return new AiChatResponse([message])
        {
            ModelId = result.ModelId,
            FinishReason = ParseFinishReason(result.FinishReason),
            Usage = result.Usage != null 
                ? new UsageDetails 
                { 
                    InputTokenCount = result.Usage.InputTokens,
                    OutputTokenCount = result.Usage.OutputTokens,
                    TotalTokenCount = result.Usage.TotalTokens
                }
                : null
        };
    }

    /// <summary>
    /// No partial text is produced: the whole request is awaited first, and the
    /// EnumeratorCancellation attribute lets a token given through WithCancellation reach that
    /// call.
    /// </summary>
    public async IAsyncEnumerable<AiChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<AiChatMessage> chatMessages,
        Microsoft.Extensions.AI.ChatOptions? options = null,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Non-streaming fallback - call the non-streaming endpoint and return as single update
        var response = await GetResponseAsync(chatMessages, options, cancellationToken);
        
        // Return the final message as a single update
        var lastMessage = response.Messages.LastOrDefault();
        // GetResponseAsync returns one message, so the Assistant role and empty contents fallbacks
        // apply only if that changes.
        yield return new AiChatResponseUpdate
        {
            Role = lastMessage?.Role ?? AiChatRole.Assistant,
            Contents = lastMessage?.Contents ?? new List<AIContent>(),
            FinishReason = response.FinishReason,
            ModelId = response.ModelId
        };
    }

    /// <summary>
    /// Only IChatClient resolves, to this instance; the key is ignored and any other type gives
    /// null.
    /// </summary>
    public object? GetService(Type serviceType, object? key = null)
    {
        if (serviceType == typeof(IChatClient))
        {
            return this;
        }

        return null;
    }

    /// <summary>
    /// Nothing is released here; the injected HttpClient is not disposed by this class.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// The role is sent as its raw string value; messages without content parts go as plain Content
    /// text, others as a Contents list.
    /// </summary>
    private static DtoChatMessage ConvertToDto(AiChatMessage message)
    {
        var dto = new DtoChatMessage
        {
            Role = message.Role.Value
        };

        if (message.Contents == null || message.Contents.Count == 0)
        {
            dto.Content = message.Text;
            return dto;
        }

        dto.Contents = new List<ContentPartDto>();
        // Content kinds other than text, function calls and function results are dropped without
        // error.
        foreach (var content in message.Contents)
        {
            switch (content)
            {
                case TextContent textContent:
                    dto.Contents.Add(new ContentPartDto
                    {
                        Type = "text",
                        Text = textContent.Text
                    });
                    break;

                // Arguments are serialized into one JSON string, so a dictionary with city set to
                // Oslo is sent as {"city":"Oslo"}.
                case FunctionCallContent functionCall:
                    dto.Contents.Add(new ContentPartDto
                    {
                        Type = "tool_call",
                        ToolCall = new ToolCallDto
                        {
                            Id = functionCall.CallId,
                            Name = functionCall.Name,
                            Arguments = functionCall.Arguments != null 
                                ? JsonSerializer.Serialize(functionCall.Arguments) 
                                : null
                        }
                    });
                    break;

                // The result is sent as its ToString text: a string passes unchanged, and other
                // objects send whatever their ToString returns.
                case FunctionResultContent functionResult:
                    dto.Contents.Add(new ContentPartDto
                    {
                        Type = "tool_result",
                        ToolResult = new ToolResultDto
                        {
                            CallId = functionResult.CallId,
                            Result = functionResult.Result?.ToString()
                        }
                    });
                    break;
            }
        }

        return dto;
    }

    /// <summary>
    /// Mirrors ConvertToDto: roles match regardless of case and any unknown role becomes Assistant.
    /// </summary>
    private static AiChatMessage ConvertFromDto(DtoChatMessage dto)
    {
        var role = dto.Role.ToLowerInvariant() switch
        {
            "system" => AiChatRole.System,
            "user" => AiChatRole.User,
            "assistant" => AiChatRole.Assistant,
            "tool" => AiChatRole.Tool,
            _ => AiChatRole.Assistant
        };

        // Simple text message
        if (dto.Contents == null || dto.Contents.Count == 0)
        {
            return new AiChatMessage(role, dto.Content);
        }

        // Complex message with multiple content parts
        var contents = new List<AIContent>();
        foreach (var part in dto.Contents)
        {
            // Type matching ignores case, so "TEXT" counts as text; unknown types and empty text
            // parts are skipped.
            switch (part.Type.ToLowerInvariant())
            {
                case "text":
                    if (!string.IsNullOrEmpty(part.Text))
                    {
                        contents.Add(new TextContent(part.Text));
                    }
                    break;

                case "tool_call":
                    if (part.ToolCall != null)
                    {
                        // The JSON argument string is deserialized into a dictionary whose values
                        // come back as JsonElement instances, not plain numbers or strings.
                        contents.Add(new FunctionCallContent(
                            part.ToolCall.Id,
                            part.ToolCall.Name,
                            part.ToolCall.Arguments != null
                                ? JsonSerializer.Deserialize<Dictionary<string, object?>>(part.ToolCall.Arguments)
                                : null));
                    }
                    break;

                case "tool_result":
                    if (part.ToolResult != null)
                    {
                        contents.Add(new FunctionResultContent(
                            part.ToolResult.CallId,
                            part.ToolResult.Result));
                    }
                    break;
            }
        }

        return new AiChatMessage(role, contents);
    }

    private static ChatOptionsDto ConvertOptionsToDto(Microsoft.Extensions.AI.ChatOptions options)
    {
        // The tier is parsed from ModelId again here, so it appears both on the request and inside
        // its options.
        var dto = new ChatOptionsDto
        {
            ModelTier = ParseModelTier(options.ModelId),
            Temperature = options.Temperature,
            MaxOutputTokens = options.MaxOutputTokens
        };

        // Convert tool definitions
        if (options.Tools != null && options.Tools.Count > 0)
        {
            dto.Tools = options.Tools.Select(tool =>
            {
                // Only AIFunction tools send a parameter schema; any other tool goes with its
                // name, an empty description and no schema.
                if (tool is AIFunction aiFunc)
                {
                    return new ToolDefinitionDto
                    {
                        Name = aiFunc.Name,
                        Description = aiFunc.Description,
                        ParametersSchema = aiFunc.JsonSchema.ToString()
                    };
                }
                return new ToolDefinitionDto
                {
                    Name = tool.Name,
                    Description = ""
                };
            }).ToList();
        }

        return dto;
    }

    private static ModelTier ParseModelTier(string? tierName)
    {
        if (string.IsNullOrEmpty(tierName))
            return ModelTier.Low;

        // Parsing ignores case, so any casing of a ModelTier member name matches; null, empty or
        // unrecognised names fall back to Low.
        return Enum.TryParse<ModelTier>(tierName, true, out var tier)
            ? tier
            : ModelTier.Low;
    }

    private static ChatFinishReason? ParseFinishReason(string? reason)
    {
        // Both the joined and underscored spellings are accepted, e.g. "Tool_Calls" becomes
        // ToolCalls; null or any other value yields null.
        return reason?.ToLowerInvariant() switch
        {
            "stop" => ChatFinishReason.Stop,
            "length" => ChatFinishReason.Length,
            "toolcalls" or "tool_calls" => ChatFinishReason.ToolCalls,
            "contentfilter" or "content_filter" => ChatFinishReason.ContentFilter,
            _ => null
        };
    }
}

/// <summary>
/// Event arguments for when a tool requests a question to be asked.
/// </summary>
public class QuestionAskedEventArgs : EventArgs
{
    /// <summary>
    /// The receiver answers through ResponseSource by completing it, which resumes any code
    /// awaiting its Task with the chosen string.
    /// </summary>
    public QuestionAskedEventArgs(string question, IReadOnlyList<string> options, TaskCompletionSource<string> responseSource)
    {
        Question = question;
        Options = options;
        ResponseSource = responseSource;
    }

    public string Question { get; }
    public IReadOnlyList<string> Options { get; }
    public TaskCompletionSource<string> ResponseSource { get; }
}
