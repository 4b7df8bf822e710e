namespace Proctor.Shared;

/// <summary>
/// Records compare by value, so entries with equal name, size and modification time are equal.
/// </summary>
public sealed record JournalEntry(string FileName, long Size, DateTimeOffset ModifiedUtc);

public sealed record JournalList(IReadOnlyList<JournalEntry> Files);
