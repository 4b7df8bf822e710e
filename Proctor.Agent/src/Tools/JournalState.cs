using Proctor.Shared;

namespace Proctor.Agent.Tools;

public enum JournalStage
{
    None,
    Downloading,
    Ready,
    Missing,
    NoSpace,
    Failed
}

// Where the journal stands: its stage, how far it has got, the folder it
// works in and the files found there.
public sealed record JournalState(
    JournalStage Stage,
    double Progress,
    string Folder,
    IReadOnlyList<string> Files)
{
    /// <summary>
    /// The starting state: stage None, progress 0, no files, but the folder is already known.
    /// </summary>
    public static JournalState Nothing(string folder) =>
        new(JournalStage.None, 0, folder, []);
}
