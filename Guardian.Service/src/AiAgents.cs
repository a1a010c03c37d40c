using Guardian.Core;

namespace Guardian.Service;

/// <summary>Well-known AI chat and agent services, blocked while the guardian turns that on.</summary>
public static class AiAgents
{
    public static readonly IReadOnlyList<string> Domains = new[]
    {
        "chatgpt.com", "chat.openai.com", "claude.ai", "gemini.google.com", "copilot.microsoft.com",
        "perplexity.ai", "character.ai", "poe.com", "chat.deepseek.com", "grok.com",
    };

    // A path without a folder matches that executable's file name wherever it is installed.
    public static readonly IReadOnlyList<BlockedApp> Apps = new[]
    {
        new BlockedApp { Name = "ChatGPT", Path = "ChatGPT.exe" },
        new BlockedApp { Name = "Claude", Path = "claude.exe" },
        new BlockedApp { Name = "Perplexity", Path = "Perplexity.exe" },
    };
}
