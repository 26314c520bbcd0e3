using ObtaRix.AppCore.Models;

namespace ObtaRix.AppCore.Services.Interfaces;

/// <summary>
/// Communicates with the ObtaRix Go server to ask questions.
/// </summary>
public interface IObtaRixService
{
    /// <summary>
    /// Asks a question about the given folder context and returns the answer.
    /// </summary>
    Task<string> AskAsync(string question, string folderPath, string instanceId);
}
