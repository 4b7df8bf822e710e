/*
 * Holds one event's revision of the site and tool lists, plus an optional Order list that is left
 * out of the JSON when null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Proctor.Shared;

public sealed record ConfigDocument(
    Guid EventId,
    int Rev,
    IReadOnlyList<SiteEntry> Sites,
    IReadOnlyList<ToolEntry> Tools,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? Order = null
);
