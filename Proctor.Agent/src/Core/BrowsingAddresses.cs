using Proctor.Shared;

namespace Proctor.Agent.Core;

// The host set the filter admits: the Proctor endpoint, every enabled site URL's host, and that
// site's asset hosts. Exactly that and nothing more - no search-engine host is assumed and none is
// added, and no known CDN list is guessed at on the student's behalf.
public static class BrowsingAddresses
{
    // Matching is done on the host the CONNECT names, compared case-insensitively.
    public static bool Allows(IReadOnlyList<string> hosts, string host)
    {
        ArgumentNullException.ThrowIfNull(hosts);
        ArgumentNullException.ThrowIfNull(host);
        
        foreach (var entry in hosts)
        {
            if (string.Equals(entry, host, StringComparison.OrdinalIgnoreCase)) return true;
            // "*.server-files.brightspace.com" admits only a longer name that ends with
            // ".server-files.brightspace.com"; the bare "server-files.brightspace.com" is NOT admitted
            // by it and has to be listed in its own right.
            if (entry.StartsWith("*.", StringComparison.Ordinal)
                && host.Length > entry.Length - 1
                && host.EndsWith(entry[1..], StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public static IReadOnlyList<string> Hosts(ConfigDocument config, string proctorHost)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentException.ThrowIfNullOrWhiteSpace(proctorHost);
        
        // The Proctor endpoint is always first and is added even when no site is enabled.
        var hosts = new List<string> { proctorHost };
        foreach (var site in config.Sites)
        {
            // A disabled site or a URL that does not parse as absolute adds nothing, not even its
            // asset hosts.
            if (!site.Enabled || !Uri.TryCreate(site.Url, UriKind.Absolute, out var uri)) continue;
            // Other schemes such as ftp or file are skipped, since the filter only tunnels web
            // traffic.
            if (uri.Scheme is not ("https" or "http")) continue;
            Add(uri.Host);
            foreach (var asset in site.AssetHosts ?? [])
                Add(asset);
        }
        return hosts;

        void Add(string host)
        {
            // Duplicates are dropped case-insensitively, so each host appears once in its
            // first-seen spelling.
            if (!hosts.Contains(host, StringComparer.OrdinalIgnoreCase)) hosts.Add(host);
        }
    }
}
