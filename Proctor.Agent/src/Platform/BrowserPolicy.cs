/*
 * Refuses every URL not on the allowlist, and flags a refused absolute URL when its host is a
 * listed AI platform or one of its subdomains.
 */
using System;
using System.Linq;
using Proctor.Agent.Core;
using Proctor.Shared;

namespace Proctor.Agent.Platform;

public static class BrowserPolicy
{
    public static bool ShouldAllow(ConfigDocument config, string url, out bool isAiPlatform)
    {
        // Allowlisted and unparsable URLs report false.
        isAiPlatform = false;
        if (Allowlist.IsAllowed(config, url))
            return true;

        if (Uri.TryCreate(url, UriKind.Absolute, out var u))
        {
            var host = u.Host;
            // The dot before the suffix keeps lookalikes out: chat.openai.com matches openai.com,
            // while notopenai.com does not.
            isAiPlatform = AiHosts.Any(ai => host.Equals(ai, StringComparison.OrdinalIgnoreCase) ||
                                             host.EndsWith("." + ai, StringComparison.OrdinalIgnoreCase));
        }
        return false;
    }

    private static readonly string[] AiHosts =
    {
        "openai.com", "chatgpt.com", "claude.ai", "anthropic.com",
        "gemini.google.com", "bard.google.com", "copilot.microsoft.com",
        "perplexity.ai", "poe.com", "huggingface.co", "mistral.ai",
        "deepseek.com", "x.ai", "phind.com", "you.com"
    };
}
