/*
 * Describes one tool in a config document, with its Sha256 string, size and flags; like Order,
 * Titles is left out of the JSON when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Proctor.Shared;

public sealed record ToolEntry(
    string Id,
    string Label,
    string Chunk,
    string Sha256,
    long Size,
    string Exec,
    bool Enabled,
    bool Eager,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<PictureTitle>? Titles = null
);
