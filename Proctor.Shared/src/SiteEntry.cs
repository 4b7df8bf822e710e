/*
 * Immutable record for one site, with an enabled flag, an optional unlock time and optional asset
 * hosts.
 */
using System;
using System.Collections.Generic;

namespace Proctor.Shared;

public sealed record SiteEntry(
    string Id,
    string Url,
    string Label,
    bool Enabled,
    DateTimeOffset? UnlockAt,
    IReadOnlyList<string>? AssetHosts = null);
