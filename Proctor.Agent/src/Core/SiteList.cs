using System.Collections.Generic;
using System.Linq;
using Proctor.Shared;

namespace Proctor.Agent.Core;

/// <summary>
/// Which links stay in the workbench, and which open sites the config no longer
/// allows.
/// </summary>
public static class SiteList
{
    /// <summary>
    /// Whether a link opens in the window it came from rather than in the
    /// student's own browser.
    ///
    /// Deliberately not <see cref="Allowlist.IsAllowed"/>. Only a link to the
    /// same host as the proctor server stays in the workbench.
    /// </summary>
    public static bool OpensInWorkbench(string url, string proctorBaseUrl)
    {
        // Only the host is compared, so scheme and port are ignored, and a subdomain of the
        // server's host does not count as the same. A relative or malformed URL, or a bad base
        // URL, opens outside.
        return System.Uri.TryCreate(url, System.UriKind.Absolute, out var target)
            && System.Uri.TryCreate(proctorBaseUrl, System.UriKind.Absolute, out var server)
            && string.Equals(target.Host, server.Host, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The open URLs that the config no longer allows. Empty is the normal
    /// answer.
    ///
    /// This does no I/O, so it is cheap to call each time the config changes.
    /// </summary>
    public static IReadOnlyList<string> NoLongerAllowed(
        ConfigDocument config,
        IEnumerable<string> openUrls)
    {
        System.ArgumentNullException.ThrowIfNull(config);
        System.ArgumentNullException.ThrowIfNull(openUrls);

        // ToList takes the result once, so a lazy openUrls is read a single time and later changes
        // to it do not alter the answer.
        return openUrls.Where(url => !Allowlist.IsAllowed(config, url)).ToList();
    }
}
