namespace Proctor.Agent.Core;

using Proctor.Shared;

/// <summary>
/// Pure allowlist matching against a loaded config document, no platform code and no side
/// effects, so every matching case is measurable off-machine.
/// </summary>
public static class Allowlist
{
    /// <summary>Whether a URL is permitted under a config: scheme, host and port exact, leading path prefix of an enabled site.</summary>
    /// <param name="config">The current config document.</param>
    /// <param name="url">The URL to test.</param>
    public static bool IsAllowed(ConfigDocument config, string url)
    {
        // A URL is allowed exactly when some enabled site matches it; there is no separate rule
        // for allowing.
        return MatchedSite(config, url) is not null;
    }

    /// <summary>The enabled site a URL permits, null when none does.</summary>
    /// <param name="config">The current config document.</param>
    /// <param name="url">The URL to test.</param>
    public static SiteEntry? MatchedSite(ConfigDocument config, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var candidate))
        {
            return null;
        }
        // Only web schemes are permitted browsing at all. about:blank is synthesized locally
        // rather than navigated, so it never reaches this predicate.
        if (candidate.Scheme != Uri.UriSchemeHttp && candidate.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        foreach (var site in config.Sites)
        {
            if (!site.Enabled)
            {
                continue;
            }
            if (!Uri.TryCreate(site.Url, UriKind.Absolute, out var allowed))
            {
                continue; // a config entry that does not parse permits nothing
            }
            if (string.Equals(candidate.Scheme, allowed.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(candidate.Host, allowed.Host, StringComparison.OrdinalIgnoreCase)
                && candidate.Port == allowed.Port
                && IsPathUnder(candidate.AbsolutePath, allowed.AbsolutePath))
            {
                return site;
            }
        }
        return null;
    }

    /// <summary>Whether the candidate path falls under the permitted path as a segment-aligned leading prefix.</summary>
    /// <param name="candidate">The candidate URL's path.</param>
    /// <param name="allowed">The permitted URL's path.</param>
    private static bool IsPathUnder(string candidate, string allowed)
    {
        // An empty or root path permits every path on that origin.
        if (allowed is "/" or "")
        {
            return true;
        }
        // Trailing slashes are trimmed so that a site listed as "/work/" and one listed as "/work"
        // behave the same.
        var prefix = allowed.TrimEnd('/');
        // The path prefix is compared case-insensitively, so "/Work" falls under a permitted
        // "/work".
        if (!candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The boundary check: "/worksheet" must not ride under a permitted "/work" path.
        return candidate.Length == prefix.Length || candidate[prefix.Length] == '/';
    }
}
