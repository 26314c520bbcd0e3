/*
 * Holds one immutable chat message with its role, text and local creation time; the role flags
 * match only the exact lowercase strings.
 */
using System;

namespace ObtaRix.AppCore.ViewModels;

public class ChatMessageViewModel
{
    public ChatMessageViewModel(string role, string content)
    {
        Role = role;
        Content = content;
        Timestamp = DateTime.Now;
    }

    public string Role { get; }
    public string Content { get; }
    public DateTime Timestamp { get; }
    public bool IsUser => Role == "user";
    public bool IsAssistant => Role == "assistant";
}
