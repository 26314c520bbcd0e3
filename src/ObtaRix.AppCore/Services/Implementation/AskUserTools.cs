using Microsoft.Extensions.Logging;

namespace ObtaRix.AppCore.Services.Implementation;

/// <summary>
/// Tools that allow the AI to interact with the user via Q&A prompts.
/// These tools are meant to be used with AI function calling (tool calling).
/// </summary>
/// <remarks>
/// This class serves dual purpose:
/// 1. For AI Tool Calling: AskUser can be registered with IChatClient
/// 2. For Direct Invocation: callers can directly call AskQuestionAsync and receive the user response
/// </remarks>
public class AskUserTools
{
    private readonly ILogger<AskUserTools> _logger;

    /// <summary>
    /// Cancellation token used to abort a pending <see cref="AskUser"/> prompt
    /// when the owning operation is cancelled.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// Event raised when a question is asked, containing the question, options,
    /// and a TaskCompletionSource that will be completed when the user responds.
    /// Subscribe to this event to show the Q&A UI.
    /// </summary>
    public event EventHandler<QuestionAskedEventArgs>? QuestionAsked;

    /// <summary>
    /// Event raised when the question is dismissed (either by answering or cancelling).
    /// </summary>
    public event EventHandler? QuestionDismissed;

    /// <summary>
    /// Initializes a new instance of the AskUserTools class.
    /// </summary>
    public AskUserTools(ILogger<AskUserTools> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Asks the user a specific question and waits for their response.
    /// This tool returns control to the AI only when the user has responded.
    /// </summary>
    /// <param name="question">The exact question to ask the user, e.g. "Do you want to apply this change?"</param>
    /// <param name="options">The response options the user can select from.</param>
    /// <returns>The exact text of the user's selected option.</returns>
    public async Task<string> AskUser(
        string question,
        string[] options)
    {
        _logger.LogInformation("AI asking user: {Question} with {OptionCount} options", question, options.Length);

        // With no QuestionAsked subscriber, this completes only when CancellationToken fires.
        var response = await AskInternalAsync(question, options);

        // Null comes from a stopped prompt or from CancellationToken firing; throwing ends the
        // tool call rather than passing the AI an empty answer.
        if (response == null)
        {
            _logger.LogInformation("User stopped the operation");
            throw new OperationCanceledException("User stopped the operation.");
        }

        _logger.LogInformation("User selected: {SelectedOption}", response);
        return response;
    }

    /// <summary>
    /// Asks the user a question and returns their response directly.
    /// </summary>
    /// <remarks>
    /// This method is suitable for direct C# use where you need to await a response.
    /// For AI tool calling, use the AskUser method instead.
    /// </remarks>
    /// <param name="question">The question to ask the user.</param>
    /// <param name="options">The response options the user can select from.</param>
    /// <returns>The text of the user's selected option.</returns>
    public async Task<string> AskQuestionAsync(string question, string[] options)
    {
        _logger.LogInformation("Service asking user: {Question} with {OptionCount} options", question, options.Length);

        var response = await AskInternalAsync(question, options);

        _logger.LogInformation("User responded: {Response}", response ?? "(stopped)");
        // Unlike AskUser, a stopped prompt returns null here rather than throwing, so callers must
        // check for null.
        return response;
    }

    /// <summary>
    /// Internal method that raises the event and waits for the completion source.
    /// </summary>
    private async Task<string> AskInternalAsync(string question, string[] options)
    {
        // Continuations run asynchronously, so awaiting code does not run inline inside the
        // handler or cancellation callback that completes the source. A null result means the
        // prompt was stopped. CancellationToken is read once below, so setting it later does not
        // affect a prompt already waiting.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        // If the operation wrapping this AI call is cancelled, abort the
        // pending prompt so the operation doesn't hang forever waiting for
        // an answer the user will never give.
        using var ctr = CancellationToken.Register(() => tcs.TrySetResult(null));

        // Raise event with the completion source
        QuestionAsked?.Invoke(this, new QuestionAskedEventArgs(question, options, tcs));

        // Wait for the user response
        var result = await tcs.Task;

        // Notify that question is dismissed (for cleanup)
        QuestionDismissed?.Invoke(this, EventArgs.Empty);

        // QuestionDismissed is raised after an answer and after cancellation alike; the token
        // registration is disposed only when this returns.
        return result;
    }
}
