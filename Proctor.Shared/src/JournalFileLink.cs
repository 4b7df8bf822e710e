/*
 * Declares an immutable record holding a file's name, URL, Sha256 and size.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Proctor.Shared;

/// <summary>
/// Record equality compares all four fields by value.
/// </summary>
public sealed record JournalFileLink(string Name, string Url, string Sha256, long Size);
