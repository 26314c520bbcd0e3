using ObtaRix.AppCore.Models;
using ObtaRix.AppCore.Services.Implementation;
using System.Threading;

namespace ObtaRix.AppCore.Services;

/// <summary>
/// Service for managing AI chat sessions and orchestrating multiple AI providers.
/// Handles message sending, session lifecycle management, and progress tracking.
/// </summary>
public interface IChatService
{
    /// <summary>
    /// Sends a user message and processes it through the selected AI provider.
    /// Handles full conversation lifecycle including tool execution and progress tracking.
    /// Supports FunctionCall streaming and automatic task continuation.
    /// </summary>
    /// <param name="session">The chat session containing conversation history.</param>
    /// <param name="userMessage">User's input message.</param>
    /// <param name="ct">Cancellation token to abort streaming.</param>
    Task SendMessageAsync(ChatSession session,
                          string userMessage,
                          CancellationToken ct = default);

    /// <summary>
    /// Raised when the model emits a plan update.
    /// </summary>
    event EventHandler<PlanChangedEventArgs>? PlanChanged;

    /// <summary>
    /// Raised when the model asks the user a question.
    /// </summary>
    event EventHandler<QuestionAskedEventArgs>? QuestionAsked;
}
